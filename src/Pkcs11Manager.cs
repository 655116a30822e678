/*
 * Shared gateway to the PKCS#11 module named in config.ini. It loads the library once, reads
 * certificates from every present token and signs hashes with token private keys. Each operation
 * opens a read-only session per slot, logs in as user, searches objects by attributes and logs
 * out. getSigningEPCertificate and signZEP build on getCertificates and signEP, so every call
 * reads the tokens afresh.
 */
using IniParser;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PkcsApp
{
    partial class Pkcs11Manager: IDisposable
    {
        /// <summary>
        /// Filled from the Module section's path key before the library is loaded.
        /// </summary>
        private static string pkcs11LibraryPath = "";
        private IPkcs11Library pkcs11;

        /// <summary>
        /// Created lazily by getInstance; nothing in this class resets it.
        /// </summary>
        private static Pkcs11Manager instance = null;

        private Pkcs11Manager()
        {
            FileIniDataParser parser = new FileIniDataParser();
            // Any exception while reading the path shows a message box and ends the process with
            // exit code -1.
            try{
            pkcs11LibraryPath = parser.ReadFile(Config.configFile)["Module"]["path"];
            } catch(Exception e)
            {
                MessageBox.Show("Could not load path to the Module");
                Environment.Exit(-1);

            }
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            pkcs11 = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11LibraryPath, AppType.SingleThreaded);
        }

        /// <summary>
        /// Synchronized on a static method locks the type, so concurrent first calls create only
        /// one instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Pkcs11Manager getInstance()
        {
            if(instance != null)
            {
                return instance;
            }
            else
            {
                instance = new Pkcs11Manager();
                return instance;
            }
            
        }

        /// <summary>
        /// Locks this instance, so signing and certificate reads never use the single-threaded
        /// library at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] signEP(byte[] toSign, byte[] key_id)
        {
            byte[] toReturn = null;
            // Every slot with a token is tried; the signature from the last token holding a
            // matching key is kept, and null is returned when no token has one.
            foreach(var slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent)){
                using(ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    byte[] pin = null;
                    // Login comes before the search because private objects are only visible to a
                    // logged-in user.
                    session.Login(CKU.CKU_USER, pin);
                    List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>();
                    objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
                    objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                    objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true));
                    // The key must be a token object allowed to sign whose CKA_ID equals the
                    // certificate's ID, which ties it to that certificate.
                    objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, key_id));
                    session.FindObjectsInit(objectAttributes);
                    // At most two handles are fetched, and only the first is used.
                    List<IObjectHandle> keyHandleList = session.FindObjects(2);
                    session.FindObjectsFinal();

                    if (keyHandleList.Count < 1) { 
                        session.Logout();
                        continue; 
                    }

                    
                    IObjectHandle handle = keyHandleList[0];

                    IMechanism mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);

                    //CKM_RSA_PKCS signs the bytes it is given: the SHA-256 hash goes in its DigestInfo
                    toReturn = session.Sign(mechanism, handle, HelperFunctions.HexStringToByte("3031300d060960864801650304020105000420").Concat(toSign).ToArray());

                    session.Logout();


                }
            }

            return toReturn;
        }

        /// <summary>
        /// Returns one certificate list per token label; tokens that share a label add to the same
        /// list.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Dictionary<String, List<Certificate>> getCertificates()
        {
            Dictionary<String, List<Certificate>> retVal = new Dictionary<string, List<Certificate>>();

            foreach (ISlot slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
            {
                String tokenLabel = slot.GetTokenInfo().Label;
                // The label is added even when the token holds no certificates, so every present
                // token gets a list, possibly empty.
                if (!retVal.ContainsKey(tokenLabel))
                {
                    retVal.Add(tokenLabel, new List<Certificate>());
                }
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    byte[] pin = null;
                    session.Login(CKU.CKU_USER, pin);

                    //Initializing a search for certificate
                    List<IObjectAttribute> objectAttributes = new List<IObjectAttribute>();
                    objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                    objectAttributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                    session.FindObjectsInit(objectAttributes);

                    //Searching for all certificates represented as a list of ObjectHandles
                    List<IObjectHandle> certHandleList = new List<IObjectHandle>();
                    // Fetches handles two at a time until an empty batch ends the search.
                    for (List<IObjectHandle> found = session.FindObjects(2); found.Count > 0; found = session.FindObjects(2))
                    {
                        certHandleList.AddRange(found);
                    }
                    session.FindObjectsFinal();

                    if (certHandleList.Count < 1) { 
                        session.Logout();
                        continue;
                    }
                    // The attribute order fixes the indexes read below: 0 is the value, 1 the
                    // label and 2 the ID.
                    var checkAttributes = new List<CKA> { CKA.CKA_VALUE, CKA.CKA_LABEL, CKA.CKA_ID };

                    //Retriving information for each each of the certificate
                    foreach (IObjectHandle certHandle in certHandleList)
                    {
                        objectAttributes = session.GetAttributeValue(certHandle, checkAttributes);
                        // Keeping the label and CKA_ID with the parsed value lets signEP find the
                        // matching private key later.
                        Certificate cert = new Certificate(objectAttributes[0].GetValueAsByteArray(), tokenLabel, objectAttributes[1].GetValueAsString(), objectAttributes[2].GetValueAsByteArray());

                        retVal[tokenLabel].Add(cert);
                    }
                    session.Logout();
                    
               }
            }

            return retVal;

        }

        /// <summary>
        /// Picks the first certificate on the SIG_EP token whose key usage allows digital
        /// signatures; First throws when there is none.
        /// </summary>
        public Certificate getSigningEPCertificate()
        {
            return getCertificates()[CertificateType.SIG_EP].Where(x => x.sign).First();
        }

        /// <summary>
        /// Signs with the key whose CKA_ID matches the first certificate on the SIG_ZEP token.
        /// </summary>
        public byte[] signZEP(byte[] hash)
        {
            return signEP(hash, getCertificates()[CertificateType.SIG_ZEP].First().ID);
        }
        

        /// <summary>
        /// Releases the loaded PKCS#11 module.
        /// </summary>
        public void Dispose()
        {
            if (pkcs11 != null)
            {
                pkcs11.Dispose();
            }
        }
    }

}

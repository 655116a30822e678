using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PkcsApp
{
    /// <summary>
    /// Holds one X.509 certificate with the label of the token it came from and the signing
    /// permissions read from its key usage extensions.
    /// </summary>
    class Certificate
    {
        public String tokenLabel { get; private set; }
        /// <summary>
        /// Stays false unless a key usage extension sets DigitalSignature. GetCertController picks
        /// certificates by this flag.
        /// </summary>
        public bool sign { get; private set; }
        public bool nonRepudiation { get; private set; }
        public byte[] ID { get; private set; }
        public String label { get; private set; }
        public X509Certificate2 cert { get; private set; }

        /// <summary>
        /// Both callers pass bytes already decoded from base64. tokenLabel is empty for
        /// certificates that were not read from a token.
        /// </summary>
        public Certificate(byte[] pem, string tokenLabel, string label = null, byte[] ID = null)
        {
            this.tokenLabel = tokenLabel;
            this.label = label;
            this.ID = ID;


            //Parsing the certificate from PEM format
            this.cert = new X509Certificate2(pem);

            //Acquiring permissions that is stored in certificate extentions
            foreach (X509KeyUsageExtension ext in this.cert.Extensions.OfType<X509KeyUsageExtension>())
            {
                //if digitalSignature is on, can be used to sign data
                if ((ext.KeyUsages & X509KeyUsageFlags.DigitalSignature) == X509KeyUsageFlags.DigitalSignature)
                {
                    this.sign = true;
                }
                //if NonRepudiation is on, can be used for long term signing
                if ((ext.KeyUsages & X509KeyUsageFlags.NonRepudiation) == X509KeyUsageFlags.NonRepudiation)
                {
                    this.nonRepudiation = true;
                }
            }

        }

        //Hash parameter is hash value (does not work with byte)
        //hashAlgorithm is a type of hashfunction to be used (example: SHA256)
        //Return false if signature is not valid
        public bool verifyHash(byte[] signature, byte[] hashedData, string hashAlgorithm)
        {
            // The key must be RSA, because any other key type fails this cast. hashedData must
            // already be the digest, e.g. 32 bytes for SHA256.
            return ((RSACryptoServiceProvider)this.cert.PublicKey.Key).VerifyHash(hashedData, CryptoConfig.MapNameToOID(hashAlgorithm), signature);
        }

        //Data parameter is data value
        //hashAlgorithm is a type of hashfunction to be used (example: SHA256)
        //Return false if signature is not valid
        public bool verifyData(byte[] signature, byte[] data, string hashAlgorithm)
        {
            // This hashes data with hashAlgorithm itself, so pass the raw data and not a digest.
            return ((RSACryptoServiceProvider)this.cert.PublicKey.Key).VerifyData(data, CryptoConfig.MapNameToOID(hashAlgorithm), signature);
        }

        public String getPem()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("-----BEGIN CERTIFICATE-----");
            // Export gives DER bytes, and InsertLineBreaks wraps the base64 every 76 characters as
            // PEM readers expect.
            sb.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            sb.AppendLine("-----END CERTIFICATE-----");
            return sb.ToString();
        }
    }

    
}

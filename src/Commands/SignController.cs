/*
 * Web API controller that signs a client-supplied hash with a token private key and returns the
 * signature as Base64.
 */
using System;
using System.Net.Http;
using System.Web.Http;

namespace PkcsApp.Commands
{
    public class SignController : ApiController
    {

        //Call with http://localhost:9001/api/Sign
        // GET api/<controller>
        public String Get()
        {
            return "SignCommand";
        }

        // POST api/<controller>
        public String Post([FromBody]SignCommand value)
        {
            string signature = null;

            Pkcs11Manager pkcs = Pkcs11Manager.getInstance();
            byte[] hash = HelperFunctions.HexStringToByte(value.hash);

            // Only SIG_EP takes this branch; every other signatureType, null included, signs with
            // the key of the first certificate on the SIG_ZEP token.
            if (value.signatureType == CertificateType.SIG_EP)
            {
                Certificate certificate = pkcs.getSigningEPCertificate();
                signature = System.Convert.ToBase64String(pkcs.signEP(hash, certificate.ID));
            }
            else
            {
                // This branch breaks the Base64 into lines every 76 characters, while SIG_EP
                // returns a single line.
                signature = System.Convert.ToBase64String(pkcs.signZEP(hash), Base64FormattingOptions.InsertLineBreaks);
            }
            return signature;
        }
    }
}

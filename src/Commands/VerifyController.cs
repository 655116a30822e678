/*
 * Web API controller that checks a signature over a client-supplied SHA-256 hash against a PEM
 * certificate and returns "True" or "False".
 */
using System;
using System.Net.Http;
using System.Web.Http;

namespace PkcsApp.Commands
{
    public class VerifyController : ApiController
    {
        //Call with http://localhost:9001/api/Verify
        // GET api/<controller>
        public String Get()
        {
            return "VerifyCommand";
        }

        // POST api/<controller>
        public String Post([FromBody]VerifyCommand value)
        {
            byte[] hash = HelperFunctions.HexStringToByte(value.hash);
            // Removing the PEM markers leaves only Base64 and line breaks, and FromBase64String
            // skips the line breaks as whitespace.
            byte[] cert = Convert.FromBase64String(HelperFunctions.RemoveBeginEndCert(value.certificate));
            // The certificate comes from the request rather than a token, so it gets an empty
            // token label.
            Certificate certificate = new Certificate(cert, "");
            byte[] signature = Convert.FromBase64String(value.signature);

            return certificate.verifyHash(signature, hash, "SHA256").ToString();
        }
    }
}

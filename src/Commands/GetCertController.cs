/*
 * Web API controller that returns one PEM certificate, chosen by type, from the tokens
 * Pkcs11Manager reads. Post reads every token's certificates and then picks one by the requested
 * type, while GET only echoes the command name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace PkcsApp.Commands
{
    public class GetCertController : ApiController
    {

        //Call with http://localhost:9001/api/GetCert
        // GET api/<controller>
        public String Get()
        {
            return "GetCertCommand";
        }

        // POST api/<controller>
        // Example of json request that needs to be sent {"type":"SIG_EP"}
        // Available types are in CertificateType.cs
        public String Post([FromBody]GetCertCommand value)
        {
            // The dictionary is keyed by token label, so each lookup below selects the token whose
            // label equals the type name; a missing label throws KeyNotFoundException.
            Dictionary<string, List<Certificate>> certDict = Pkcs11Manager.getInstance().getCertificates();

            if (value.type == CertificateType.AUTH)
            {
                // AUTH takes the first certificate on the SIG_EP token that lacks the
                // digitalSignature key usage; First throws if there is none.
                Certificate cert = certDict[CertificateType.SIG_EP].Where(x => !x.sign).First();
                return cert.getPem();
            }

            if (value.type == CertificateType.SIG_EP)
            {
                Certificate cert = certDict[CertificateType.SIG_EP].Where(x => x.sign).First();
                return cert.getPem();
            }

            if (value.type == CertificateType.SIG_ZEP)
            {
                Certificate cert = certDict[CertificateType.SIG_ZEP].First();
                return cert.getPem();
            }

            // Any type other than the three handled above gets this plain string instead of a PEM.
            return "Not Found!!!!!!!!!";
        }
    }
}

/*
 * Sign request body: hash is a hex string and signatureType a CertificateType name.
 */
namespace PkcsApp.Commands
{
    public class SignCommand
    {
        public string hash { get; set; }
        public string signatureType { get; set; }
    }
}

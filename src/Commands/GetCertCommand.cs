/*
 * Request body for GetCert, bound from JSON; type holds a CertificateType name.
 */
namespace PkcsApp.Commands
{
    public class GetCertCommand
    {
        public string type { get; set; }
    }
}

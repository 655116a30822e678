/*
 * Verify request body: a hex-encoded hash, a Base64 signature and a PEM certificate.
 */
namespace PkcsApp.Commands
{
    public class VerifyCommand
    {
        public string hash { get; set; }
        public string signature { get; set; }
        public string certificate { get; set; }
    }
}

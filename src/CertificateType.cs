/*
 * Certificate type names that request fields carry and that certificate lookups use as token-label
 * keys.
 */
namespace PkcsApp
{
    public static class CertificateType
    {
        public const string SIG_EP = "SIG_EP";

        public const string SIG_ZEP = "SIG_ZEP";

        public const string AUTH = "AUTH";

        //Nepoznat sertifikat
        public const string UNKNOWN = "UNKNOWN";
    }
}

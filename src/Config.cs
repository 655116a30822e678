/*
 * Fixed settings: the address the web host listens on and the INI file name.
 */
namespace PkcsApp
{
    public static class Config
    {
        public const string baseAddress = "http://localhost:9001/";
        public const string configFile = "config.ini";
    }
}

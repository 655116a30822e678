/*
 * Conversion helpers for request strings: hex text to bytes, and stripping PEM markers.
 */
using System;
using System.Linq;

namespace PkcsApp
{
    public static class HelperFunctions
    {
        public static byte[] HexStringToByte(string value)
        {
            // Parses two hex digits at each even index, so "0aFF" gives {10, 255}; odd-length
            // input throws on the last Substring.
            return Enumerable.Range(0, value.Length)
                 .Where(x => x % 2 == 0)
                 .Select(x => Convert.ToByte(value.Substring(x, 2), 16))
                 .ToArray();
        }

        public static String RemoveBeginEndCert(String cert)
        {
            return cert.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Talvenix.Agent
{
    /// <summary>Reads the certificates inside a Java KeyStore — just enough to name who issued the key.</summary>
    public static class Jks
    {
        /// <summary>All certificates of a JKS file: magic 0xFEEDFEED, version 1 or 2, private-key entries (with their chains) and certificate entries.</summary>
        public static List<byte[]> Certificates(byte[] data)
        {
            var certificates = new List<byte[]>();
            // Shorter than the magic, version and entry count (4 bytes each) is not a keystore.
            // That, null and a wrong magic all give an empty list rather than an error.
            if (data == null || data.Length < 12 || data[0] != 0xFE || data[1] != 0xED || data[2] != 0xFE || data[3] != 0xED)
                return certificates;
            var p = 4;
            // These are big-endian readers that advance p. Any read past the end throws
            // FormatException, which stops parsing but keeps the certificates already collected.
            Func<int> u32 = () => { if (p + 4 > data.Length) throw new FormatException(); var v = ((data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3]); p += 4; return v; };
            Func<int> u16 = () => { if (p + 2 > data.Length) throw new FormatException(); var v = (data[p] << 8) | data[p + 1]; p += 2; return v; };
            Action<int> skip = (n) => { if (n < 0 || p + n > data.Length) throw new FormatException(); p += n; };
            // A certificate is a u16-length type string (version 2 only), which is skipped, then a
            // u32-length DER body. Zero or negative lengths are rejected.
            var version = 0;
            Func<byte[]> blob = () => { if (version == 2) skip(u16()); var n = u32(); if (n <= 0 || p + n > data.Length) throw new FormatException(); var b = new byte[n]; Buffer.BlockCopy(data, p, b, 0, n); p += n; return b; };
            try
            {
                version = u32();
                if (version != 1 && version != 2) return certificates;
                var count = u32();
                // The caps of 64 entries and 16 chain certificates limit the work a bogus count
                // can cause.
                for (int i = 0; i < count && i < 64; i++)
                {
                    var tag = u32();
                    skip(u16()); skip(8); // alias, creation time
                    if (tag == 1)
                    {
                        skip(u32()); // wrapped key
                        var chain = u32();
                        for (int j = 0; j < chain && j < 16; j++) certificates.Add(blob());
                    }
                    else if (tag == 2)
                    {
                        certificates.Add(blob());
                    }
                    else break;
                }
            }
            catch (FormatException) { }
            return certificates;
        }

        /// <summary>The issuer's CN of the first certificate that has one.</summary>
        public static string IssuerCN(byte[] data)
        {
            foreach (var der in Certificates(data))
            {
                try
                {
                    var cert = new X509Certificate2(der);
                    var cn = cert.GetNameInfo(X509NameType.SimpleName, true);
                    if (!string.IsNullOrEmpty(cn)) return cn;
                }
                catch { /* next certificate */ }
            }
            return null;
        }
    }
}

/*
 * Holds the two fixed recipients of a signed package, picks one from a report code, and serves
 * each recipient's encryption certificate from the assembly's embedded resources only when its
 * SHA-256 digest matches the stored value.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Talvenix.Agent
{
    // Одержувач пакета КЕП: шлюз ДПС або приймальний шлюз Держстату.
    public sealed class Recipient
    {
        public static readonly Recipient Dps = new Recipient
        {
            Name = "ДПС, «Єдине вікно»", To = "до ДПС", Of = "ДПС",
            Address = "zvit@sta.gov.ua",
            ReceiptSigner = "43005393",
            Senders = new[] { "sta.gov.ua", "tax.gov.ua" },
            resource = "dps-encrypt.cer",
            sha256 = "4cd6ae4902cbd97d93caf646894c87e8999b5e5f228c192434d021efe0ec14f2",
        };

        public static readonly Recipient Stat = new Recipient
        {
            Name = "Держстат, приймальний шлюз", To = "до Держстату", Of = "Держстату",
            Address = "elzvit@mail.sez.ukrstat.gov.ua",
            ReceiptSigner = "37507880",
            Senders = new[] { "ukrstat.gov.ua", "stat.gov.ua" },
            resource = "stat-encrypt.cer",
            sha256 = "945e0b80d0d9de7b8293189dc780101b429315a194e3bcdd8dcafa4524d581e1",
        };

        public static readonly Recipient[] All = { Dps, Stat };

        public string Name;
        public string To;          // «… до …»
        public string Of;          // «… щодо …»
        public string Address;
        public string ReceiptSigner;
        public string[] Senders;
        /// <summary>
        /// Embedded resource name and expected lowercase hex SHA-256 of that resource; these are
        /// private, so only the two initializers above set them.
        /// </summary>
        private string resource, sha256;
        public static Recipient For(string code)
        {
            // Null, fewer than three characters, not starting with 'S', or starting with "S01" all
            // go to Dps, and any other code starting with 'S' goes to Stat, so "S04035" gives Stat
            // while "S01..." and "J12010" give Dps.
            if (code == null || code.Length < 3 || code[0] != 'S' || code.StartsWith("S01", StringComparison.Ordinal)) return Dps;
            return Stat;
        }

        // Сертифікат шифрування одержувача з ресурсів збірки; віддається лише після звірки SHA-256.
        public byte[] EncryptCert()
        {
            using (var s = typeof(Recipient).Assembly.GetManifestResourceStream(resource))
            using (var ms = new MemoryStream())
            {
                // A missing resource throws before anything is read, and the message uses the
                // recipient's Of text to name which certificate is absent.
                if (s == null) throw new KepException("sign", "У збірці агента немає сертифіката " + Of, 0);
                s.CopyTo(ms);
                var b = ms.ToArray();
                // The digest is written as lowercase hex without dashes so it compares with the
                // stored string by exact equality, and a mismatch throws instead of returning the
                // bytes.
                string h; using (var sha = SHA256.Create()) h = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
                if (h != sha256) throw new KepException("sign", "Сертифікат " + Of + " у збірці агента пошкоджено", 0);
                return b;
            }
        }
    }
}

// Заміна бібліотеки підпису ІІТ (Crypt.NET через IIT.Bridge) там, де її немає.
// Лише те, що викликає Talvenix.Agent.Iit; ключі — файли PKCS#12, підпис і шифрування —
// CMS (SignedData, EnvelopedData) через BouncyCastle. Справжня бібліотека працює з ключами
// ЦСК (ДСТУ 4145), ця — з RSA/EC-ключами, які робить openssl.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace IIT.Bridge
{
    /// <summary>Помилка бібліотеки з її кодом.</summary>
    public class BridgeException : Exception
    {
        public const uint BadKeyFile = 1, BadPassword = 2, SignFailed = 3, NotForThisKey = 4, BadData = 5;
        public uint Code;
        public BridgeException(uint code, string message) : base(message) { Code = code; }
    }

    public static class Library
    {
        /// <summary>Ініціалізація: перевіряє, що криптографія відповідає на пробних даних.</summary>
        public static void Initialize()
        {
            var d = new Sha256Digest();
            var b = new byte[d.GetDigestSize()];
            d.BlockUpdate(new byte[] { 1 }, 0, 1);
            d.DoFinal(b, 0);
        }
    }

    /// <summary>Поля сертифіката, як їх називає кваліфікований сертифікат.</summary>
    public class CertInfo
    {
        public string CommonName, Organization, Title, Drfo, Edrpou, IssuerCN, Serial;
        public DateTime NotBefore, NotAfter;

        static readonly DerObjectIdentifier OrganizationIdentifier = new DerObjectIdentifier("2.5.4.97");

        public static CertInfo Of(X509Certificate cert)
        {
            Func<X509Name, DerObjectIdentifier, string> one = (n, oid) => n.GetValueList(oid).FirstOrDefault();
            Func<string, string, string> after = (v, prefix) => v != null && v.StartsWith(prefix, StringComparison.Ordinal) ? v.Substring(prefix.Length) : null;
            return new CertInfo
            {
                CommonName = one(cert.SubjectDN, X509Name.CN),
                Organization = one(cert.SubjectDN, X509Name.O),
                Title = one(cert.SubjectDN, X509Name.T),
                Drfo = after(one(cert.SubjectDN, X509Name.SerialNumber), "TINUA-"),
                Edrpou = after(one(cert.SubjectDN, OrganizationIdentifier), "NTRUA-"),
                IssuerCN = one(cert.IssuerDN, X509Name.CN),
                Serial = cert.SerialNumber.ToString(16).ToUpperInvariant(),
                NotBefore = cert.NotBefore.ToUniversalTime(),
                NotAfter = cert.NotAfter.ToUniversalTime(),
            };
        }
    }

    /// <summary>Відкритий особистий ключ із його сертифікатом.</summary>
    public sealed class PrivateKey : IDisposable
    {
        AsymmetricKeyParameter key;
        readonly X509Certificate cert;
        public readonly CertInfo Info;

        PrivateKey(AsymmetricKeyParameter key, X509Certificate cert) { this.key = key; this.cert = cert; Info = CertInfo.Of(cert); }

        public static PrivateKey Open(byte[] file, string password)
        {
            var store = new Pkcs12StoreBuilder().Build();
            try { store.Load(new MemoryStream(file), (password ?? "").ToCharArray()); }
            catch (IOException e) when (e.Message.IndexOf("MAC", StringComparison.Ordinal) >= 0)
            { throw new BridgeException(BridgeException.BadPassword, "Невірний пароль ключа"); }
            catch (Exception e) { throw new BridgeException(BridgeException.BadKeyFile, "Файл ключа не прочитано: " + e.Message); }
            var alias = store.Aliases.FirstOrDefault(store.IsKeyEntry);
            if (alias == null || store.GetCertificate(alias) == null)
                throw new BridgeException(BridgeException.BadKeyFile, "У файлі немає ключа з сертифікатом");
            return new PrivateKey(store.GetKey(alias).Key, store.GetCertificate(alias).Certificate);
        }

        internal static byte[] Content(CmsSignedData sd)
        {
            var ms = new MemoryStream();
            sd.SignedContent.Write(ms);
            return ms.ToArray();
        }

        void Alive() { if (key == null) throw new ObjectDisposedException("PrivateKey"); }

        /// <summary>Підпис даних. signedData — уже підписані дані: новий підпис додається до наявних.</summary>
        public byte[] Sign(byte[] data, byte[] signedData)
        {
            Alive();
            try
            {
                var gen = new CmsSignedDataGenerator();
                var certs = new List<X509Certificate> { cert };
                if (signedData != null)
                {
                    var before = new CmsSignedData(signedData);
                    data = Content(before);
                    gen.AddSigners(before.GetSignerInfos());
                    certs.AddRange(before.GetCertificates().EnumerateMatches(null).Where(c => !c.Equals(cert)));
                }
                gen.AddSigner(key, cert, CmsSignedGenerator.DigestSha256);
                gen.AddCertificates(CollectionUtilities.CreateStore(certs));
                return gen.Generate(new CmsProcessableByteArray(data), true).GetEncoded();
            }
            catch (Exception e) when (!(e is BridgeException))
            { throw new BridgeException(BridgeException.SignFailed, "Підпис не накладено: " + e.Message); }
        }

        /// <summary>
        /// Шифрування для сертифіката одержувача. Справжня бібліотека виводить ключ шифрування
        /// з ключа відправника; тут — RSA key transport, ключ відправника лише має бути відкритим.
        /// </summary>
        public byte[] Envelop(byte[] data, byte[] recipientCert)
        {
            Alive();
            try
            {
                var gen = new CmsEnvelopedDataGenerator();
                gen.AddKeyTransRecipient(new X509CertificateParser().ReadCertificate(recipientCert));
                return gen.Generate(new CmsProcessableByteArray(data), NistObjectIdentifiers.IdAes256Cbc).GetEncoded();
            }
            catch (Exception e)
            { throw new BridgeException(BridgeException.SignFailed, "Дані не зашифровано: " + e.Message); }
        }

        /// <summary>Розшифрувати дані, зашифровані для сертифіката цього ключа.</summary>
        public byte[] Decrypt(byte[] enveloped)
        {
            Alive();
            CmsEnvelopedData ed;
            try { ed = new CmsEnvelopedData(enveloped); }
            catch (Exception e) { throw new BridgeException(BridgeException.BadData, "Зашифровані дані не прочитано: " + e.Message); }
            var mine = ed.GetRecipientInfos().GetRecipients().FirstOrDefault(r => r.RecipientID.Match(cert));
            if (mine == null) throw new BridgeException(BridgeException.NotForThisKey, "Дані зашифровано не для цього ключа");
            try { return mine.GetContent(key); }
            catch (Exception e) { throw new BridgeException(BridgeException.NotForThisKey, "Дані не розшифровано: " + e.Message); }
        }

        public void Dispose() { key = null; }
    }

    public static class Signed
    {
        /// <summary>Перевірити підписані дані: вміст і сертифікати тих, чий підпис правильний.</summary>
        public static List<CertInfo> Verify(byte[] signedData, out byte[] content)
        {
            try
            {
                var sd = new CmsSignedData(signedData);
                content = PrivateKey.Content(sd);
                var certs = sd.GetCertificates();
                var valid = new List<CertInfo>();
                foreach (var si in sd.GetSignerInfos().GetSigners())
                {
                    var c = certs.EnumerateMatches(si.SignerID).FirstOrDefault();
                    if (c != null && si.Verify(c)) valid.Add(CertInfo.Of(c));
                }
                return valid;
            }
            catch (Exception e) { throw new BridgeException(BridgeException.BadData, "Підписані дані не прочитано: " + e.Message); }
        }
    }
}

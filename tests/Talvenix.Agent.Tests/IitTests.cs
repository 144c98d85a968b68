/*
 * Exercises the `Iit` wrapper from IIT.Bridge against keys and certificates read from stubs/out.
 * The tests cover reading key details, rejecting bad input and expired certificates, signing and
 * encrypting a file for a recipient and opening it again, refusing another payer's key, and
 * keeping a remembered key per scope. Every key is built by Stubs.Key or Stubs.RoleKey, which
 * share one password. Signing only happens on a session from Iit.Session.Open, which checks each
 * role key's certificate against the payer code it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IIT.Bridge;
using Xunit;

namespace Talvenix.Agent.Tests
{
    public class IitTests
    {
        // Вікно ключів: відомості ключа, перевірка підписом, невірний пароль, прострочений сертифікат.
        [Fact]
        public void KeysJob()
        {
            Assert.Equal("ok", Iit.Status());
            // The last argument is the strict flag. With false, Inspect still reads a key whose
            // certificate has expired, as the expired case below relies on.
            var info = Iit.Inspect(Stubs.Key("director"), Stubs.Password, false);
            Assert.Equal("Іваненко Олена Петрівна", info.Owner);
            Assert.Equal("Директор", info.Title);
            Assert.Equal("ТОВ «Ромашка»", info.Org);
            Assert.Equal("12345678", info.Edrpou);
            Assert.Equal("2345678901", info.Drfo);
            Assert.Equal("Тестовий ЦСК (замінник)", info.IssuerCN);
            // ValidTo is a string. RoundtripKind keeps its UTC or offset marker, so comparing it
            // with UtcNow is not shifted by the local time zone.
            Assert.True(DateTime.Parse(info.ValidTo, null, System.Globalization.DateTimeStyles.RoundtripKind) > DateTime.UtcNow);
            // SelfTest with the same key and password must report the serial that Inspect read.
            Assert.Equal(info.Serial, Iit.SelfTest(Stubs.Key("director"), Stubs.Password, false).Serial);

            // A wrong password and bytes that are not a key both come out as Kind "key". This
            // keeps them apart from the "cert" and "format" kinds checked further down.
            var e = Assert.Throws<KepException>(() => Iit.Inspect(Stubs.Key("director"), "wrong", false));
            Assert.Equal("key", e.Kind);
            Assert.Equal("key", Assert.Throws<KepException>(() => Iit.Inspect(Encoding.ASCII.GetBytes("not a key"), "x", false)).Kind);

            // Прострочений ключ видно в списку, але строгий режим і подання його відкидають.
            var old = Iit.Inspect(Stubs.Key("expired"), Stubs.Password, false);
            Assert.True(DateTime.Parse(old.ValidTo, null, System.Globalization.DateTimeStyles.RoundtripKind) < DateTime.UtcNow);
            // Only strict mode turns expiry into Kind "cert". Session.Open applies the same rule
            // without being given a flag.
            Assert.Equal("cert", Assert.Throws<KepException>(() => Iit.Inspect(Stubs.Key("expired"), Stubs.Password, true)).Kind);
            Assert.Equal("cert", Assert.Throws<KepException>(() =>
                Iit.Session.Open(new List<Iit.RoleKey> { Stubs.RoleKey("director", "expired") }, "12345678")).Kind);
        }

        // Protect: підписи в порядку SignOrder, шифрування для одержувача, транспортний заголовок.
        [Fact]
        public void ProtectedFileOpensForRecipient()
        {
            // The report body is in code page 1251, and the transport header below is decoded with
            // the same page.
            var data = Encoding.GetEncoding(1251).GetBytes("<DECLAR>звіт</DECLAR>");
            byte[] p;
            // The keys are listed as seal, director, accountant, but the signatures come out as
            // accountant, director, seal. Signer order therefore comes from the roles, not from
            // the list order.
            var keys = new List<Iit.RoleKey> { Stubs.RoleKey("seal"), Stubs.RoleKey("director"), Stubs.RoleKey("accountant") };
            // The payer code passed here must match each key's certificate;
            // SessionRefusesKeyOfAnotherPayer shows the failing case.
            using (var s = Iit.Session.Open(keys, "12345678"))
                p = s.Protect(data, "F.XML", "12345678", "buh@romashka.test", Stubs.Cert("dps"));

            // Only the first 120 bytes are decoded, which is enough for the marker and the three
            // header fields with this short name and address.
            var header = Encoding.GetEncoding(1251).GetString(p, 0, 120);
            Assert.StartsWith("TRANSPORTABLE\0", header);
            Assert.Contains("FILENAME=F.XML\r\nEDRPOU=12345678\r\nRCV_EMAIL=buh@romashka.test\r\n", header);

            // Одержувач (ключ шлюзу-замінника) знімає все; підписи компанії — не підпис шлюзу.
            var r = Iit.Unprotect(p, Stubs.RoleKey("seal", "dps", "dps"));
            Assert.True(r.Decrypted);
            Assert.False(r.FromAuthority);
            Assert.Equal(data, r.Data);

            // Усередині — один SignedData з трьома підписами в порядку бухгалтер, керівник, печатка.
            int at = 14 + 4 + BitConverter.ToInt32(p, 14) + 10;
            byte[] inner;
            using (var dps = PrivateKey.Open(Stubs.Key("dps"), Stubs.Password))
                inner = dps.Decrypt(p.Skip(at + 4).ToArray());
            // A fixed 13 bytes (9 + 4) are dropped before Signed.Verify, which returns the signers
            // and puts the signed content in `content`.
            var signers = Signed.Verify(inner.Skip(9 + 4).ToArray(), out byte[] content);
            Assert.Equal(new[] { "Коваль Ірина Миколаївна", "Іваненко Олена Петрівна", "ТОВ «Ромашка»" }, signers.Select(x => x.CommonName));
            Assert.Equal(data, content);

            // Не той ключ — помилка даних, а не ключа.
            Assert.Equal("format", Assert.Throws<KepException>(() => Iit.Unprotect(p, Stubs.RoleKey("director"))).Kind);
        }

        // Подання відкидає ключ іншого платника.
        [Fact]
        public void SessionRefusesKeyOfAnotherPayer()
        {
            // The requested payer code differs from the one in the director's certificate. Open
            // fails with Kind "cert", and the message names the requested code.
            var e = Assert.Throws<KepException>(() => Iit.Session.Open(new List<Iit.RoleKey> { Stubs.RoleKey("director") }, "87654321"));
            Assert.Equal("cert", e.Kind);
            Assert.Contains("87654321", e.Message);
        }

        // Запамʼятаний ключ: до 8 год без пароля в межах своєї компанії; ForgetHeld закриває його.
        [Fact]
        public void RememberedKeyIsHeldPerScope()
        {
            // Scope "held|1" keeps this hold apart from the default "test|1" scope that the other
            // tests use.
            var k = Stubs.RoleKey("director", scope: "held|1");
            k.Remember = true;
            // With Remember set, Open stores the key under its scope, and disposing the session
            // does not drop it.
            Iit.Session.Open(new List<Iit.RoleKey> { k }, "12345678").Dispose();
            var until = Iit.HeldUntil("held|1", k.Key);
            Assert.NotNull(until);
            // The hold ends 8 hours after Open. The lower bound leaves 0.1 h for time spent
            // between Open and this check.
            Assert.InRange(until.Value, DateTime.Now.AddHours(7.9), DateTime.Now.AddHours(8));
            Assert.Null(Iit.HeldUntil("held|2", k.Key));

            // This RoleKey has no password, so Open can only succeed through the held entry for
            // "held|1".
            var again = new Iit.RoleKey { Role = "director", Key = k.Key, Scope = "held|1" };
            Iit.Session.Open(new List<Iit.RoleKey> { again }, "12345678").Dispose();
            Iit.ForgetHeld("held|1", k.Key);
            Assert.Null(Iit.HeldUntil("held|1", k.Key));
            // After ForgetHeld, the same passwordless key fails with Kind "key".
            Assert.Equal("key", Assert.Throws<KepException>(() => Iit.Session.Open(new List<Iit.RoleKey> { again }, "12345678")).Kind);
        }
    }
}

/*
 * Runs the mail side against real postfix and dovecot, plus the gateway and platform stubs.
 * MailCheck is tried over SMTP ports 465 and 587. Receipts are fetched over IMAP, decrypted with
 * the seal key, posted to the platform and marked seen. A protected report is sent by SMTP and
 * read back from the recipient's mailbox. Delivery is asynchronous, so every wait for a letter
 * polls through Stubs.Until.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Talvenix.Agent.Tests
{
    // Справжні postfix і dovecot (stubs/setup.sh), замінники шлюзу й платформи.
    public class MailTests
    {
        [Fact]
        public void MailCheckOverBothPortsAndWrongPassword()
        {
            foreach (var port in new[] { 465, 587 })
            {
                // Stubs.Mail picks "ssl" for 465 and "starttls" for 587, so both transport modes
                // are checked. The port is put into the assert message to show which one failed.
                var r = MailCheck.Run(Stubs.Mail(smtpPort: port), "ТОВ «Ромашка»");
                Assert.True(r.Ok, port + ": " + r.Error);
                Assert.True(r.Messages > 0);
            }
            var bad = Stubs.Mail();
            bad.Password = "wrong";
            // A wrong password fails the SMTP login, and the failure is classed as Kind "auth".
            // The company name may be null here.
            var e = MailCheck.Run(bad, null);
            Assert.False(e.SmtpOk);
            Assert.Equal("auth", e.Kind);
        }

        /// <summary>
        /// Letter ids already in `seen` are passed so that only new letters are returned. The two
        /// numbers are passed through unchanged.
        /// </summary>
        static List<FetchedMail> Fetch(HashSet<string> seen) => ReceiptMail.FetchReceipts(Stubs.Mail(), seen, 60, 100);

        // Квитанції, як їх бере ReceiptsForm: з пошти, розшифровані ключем печатки, на платформу, прочитані.
        [Fact]
        public void ReceiptsJob()
        {
            const string file = "26550012345678J1201016100000000211120262655.XML";
            // Ids already in the mailbox are recorded first, so letters left from earlier runs do
            // not count towards the three.
            var seen = new HashSet<string>(Fetch(new HashSet<string>()).Select(m => m.Id));
            // Three letters are sent for the same file. One is genuine with receipt number 2. The
            // other two have senders that only imitate the gateway's, one in the domain and one in
            // the display name.
            Stubs.Gateway(file + " --number 2");
            Stubs.Gateway(file + " --sender cabinet@tax.gov.ua.example.com");
            Stubs.Gateway(file + " --sender \"\\\"cabinet@tax.gov.ua\\\" <cabinet@example.com>\"");
            List<FetchedMail> mails = null;
            // The assignment inside the lambda keeps the last fetch, so `mails` holds exactly the
            // three new letters when the wait ends.
            Stubs.Until(() => (mails = Fetch(seen)).Count == 3);

            // The imitation letters are found by their real address. FetchReceipts returns them
            // with no attachments, so only the genuine sender's receipt is usable.
            var aliens = mails.Where(m => m.From.Contains("example.com")).ToList();
            Assert.Equal(2, aliens.Count);
            Assert.All(aliens, m => Assert.Empty(m.Attachments));
            var mail = mails.Single(m => !aliens.Contains(m));
            var at = mail.Attachments.Single();
            // The receipt is named like the report, with .KV2 in place of .XML.
            Assert.Equal(file.Replace(".XML", ".KV2"), at.Name);

            var seal = Stubs.RoleKey("seal");
            // The company's seal key decrypts the receipt. FromAuthority is true because the
            // gateway signed it, and Number carries the value given by --number.
            var rr = Iit.Unprotect(at.Data, seal);
            Assert.True(rr.Decrypted);
            Assert.True(rr.FromAuthority);
            Assert.Equal("2", rr.Number);
            // TinOf reads the payer code from the decrypted receipt, and SameTin compares it with
            // the company's code.
            Assert.True(ReceiptMail.SameTin(ReceiptMail.TinOf(rr.Data), "12345678"));

            using (var platform = new PlatformStub())
            {
                var token = platform.Token(1);
                // Each receipt goes to the platform as name, decrypted data, raw protected bytes
                // (both base64) and number. Receipt 2 for document 102 then turns its state to
                // "accepted".
                var r = Platform.PostReceipts(platform.Origin, token, new List<Dictionary<string, object>> { new Dictionary<string, object>
                {
                    { "name", at.Name }, { "data", Convert.ToBase64String(rr.Data) }, { "raw", Convert.ToBase64String(at.Data) }, { "number", rr.Number },
                } }).GetAwaiter().GetResult();
                Assert.True(Json.Bool(Json.List(r, "results").Single(), "matched"));
                Assert.Equal("accepted", Platform.ReportFile(platform.Origin, token, "TaxInvoice", 102, null).GetAwaiter().GetResult().State);
            }

            // MarkSeen returns how many letters it flagged: one for one id.
            Assert.Equal(1, ReceiptMail.MarkSeen(Stubs.Mail(), new[] { mail.Id }));
            using (var imap = Imap.Login(Stubs.Mail()))
            {
                // EXAMINE opens the inbox read-only, so this check itself changes no flags.
                imap.ExamineInbox();
                // The part after ':' in a fetched id is the IMAP UID that UidSearch returns.
                Assert.Contains(uint.Parse(mail.Id.Split(':')[1]), imap.UidSearch("SEEN"));
            }
        }

        // Подання після EncryptCert: захищений файл листом на адресу ДПС під імʼям документа.
        [Fact]
        public void SubmitSignsEncryptsAndMails()
        {
            // Опублікованого сертифіката ДПС у збірці немає — подання зупиняється тут.
            Assert.Equal("sign", Assert.Throws<KepException>(() => Recipient.Dps.EncryptCert()).Kind);

            const string file = "26550012345678J1201016100000000111120262655.XML";
            var data = Encoding.GetEncoding(1251).GetBytes("<DECLAR>" + Guid.NewGuid() + "</DECLAR>");
            byte[] p;
            // This time only director and seal sign; there is no accountant key.
            using (var s = Iit.Session.Open(new List<Iit.RoleKey> { Stubs.RoleKey("director"), Stubs.RoleKey("seal") }, "12345678"))
                p = s.Protect(data, file, "12345678", "buh@romashka.test", Stubs.Cert("dps"));
            var msg = new MailMessageData { From = "buh@romashka.test", To = Recipient.Dps.Address, Subject = file, Text = "Звітність" };
            msg.Attachments.Add(new KeyValuePair<string, byte[]>(file, p));
            // Port 587 means STARTTLS, according to Stubs.Mail.
            using (var smtp = Smtp.Session.Open(Stubs.Mail(smtpPort: 587))) smtp.Send(msg);

            byte[] raw = null;
            Stubs.Until(() =>
            {
                using (var imap = Imap.Login(Stubs.Mail(Recipient.Dps.Address)))
                {
                    imap.ExamineInbox();
                    // The letter is found by msg.MessageId, which is read after Send. Returning
                    // false keeps Stubs.Until polling until the letter arrives or 15 s pass.
                    var uid = imap.UidSearch("HEADER Message-ID \"" + msg.MessageId + "\"");
                    if (uid.Count == 0) return false;
                    raw = imap.UidFetchRaw(uid[0]);
                    return true;
                }
            });
            var got = MimeParse.Parse(raw).Attachments.Single();
            Assert.Equal(file, got.Name);
            // The attachment must match the protected bytes exactly, so neither MIME encoding nor
            // delivery may change them.
            Assert.Equal(p, got.Data);
            var opened = Iit.Unprotect(got.Data, Stubs.RoleKey("seal", "dps", "dps"));
            Assert.Equal(data, opened.Data);
        }
    }
}

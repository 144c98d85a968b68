// Поштові налаштування та перевірка. .NET 4.8, UTF-8 БЕЗ BOM.
//
// Для чого: агент сам надсилатиме на пошту податкові накладні, звіти й
// забиратиме квитанції з ДПС. Тут — розмовляємо з поштою своєю мовою:
// SMTP для надсилання (465 SSL або 587 STARTTLS, AUTH PLAIN/LOGIN) і
// IMAP для читання квитанцій (993 SSL).
// Без бібліотек поза стандартною.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvenix.Agent
{
    /// <summary>Поштові налаштування: як під'єднатися до надсилання й читання.</summary>
    public class MailSettings
    {
        public string Address;       // реквізит «від кого»
        public string Provider;      // довідник MailProvider; "other" — вручну
        public string SmtpHost;
        public int SmtpPort;         // 465 або 587
        public string SmtpSecurity;  // "ssl" | "starttls"
        public string ImapHost;
        public int ImapPort;
        public string Login;         // порожньо — входимо адресою
        public string Password;      // пароль застосунку; звичайний пароль Gmail не підійде
        public string CheckedAt;     // коли пройшло повну перевірку
        public string LastError;     // що вийшло в останній перевірці

        /// <summary>
        /// This is a shallow copy; every field is a string or an int, so the copy does not share
        /// mutable state with the original.
        /// </summary>
        public MailSettings Copy() { return (MailSettings)MemberwiseClone(); }

        /// <summary>Імʼя для входу: поле «Логін», а якщо порожньо — сама адреса.</summary>
        public string LoginOrAddress()
        {
            return string.IsNullOrEmpty(Login) ? Address : Login;
        }
    }

    /// <summary>
    /// Поштовий сервіс із довідника: сервери, порти й підказка щодо пароля.
    /// </summary>
    public class MailProvider
    {
        public string Code;          // gmail | ukrnet | iua | metaua | other
        public string Name;
        public string SmtpHost;      // "" — вручну
        public string ImapHost;
        public string Help;          // підказка біля поля пароля: де взяти пароль
        public int SmtpPort;
        public int ImapPort;
        public string[] Domains;                 // за адресою сервер підберемо самі

        /// <summary>За довідником. Порожній код або невідомий — «Інша (вручну)».</summary>
        public static MailProvider ByCode(string code)
        {
            // A code that is null, empty or unknown falls back to All.Last(), which relies on
            // "other" being the last entry.
            return All.FirstOrDefault(p => p.Code == code) ?? All.Last();
        }

        /// <summary>За адресою; для невідомого домену повертає null — тоді лишаємо «Інша».</summary>
        public static MailProvider ByAddress(string address)
        {
            int at = (address ?? "").LastIndexOf('@');
            if (at < 0) { return null; }
            // The domain comes from after the last "@", trimmed and lower-cased. "other" has no
            // domains, so it is never matched here.
            string domain = address.Substring(at + 1).Trim().ToLowerInvariant();
            return All.FirstOrDefault(p => p.Domains.Contains(domain));
        }

        public static readonly MailProvider[] All = new[] {
            new MailProvider { Code = "gmail", Name = "Gmail", SmtpHost = "smtp.gmail.com",
                SmtpPort = 465, ImapHost = "imap.gmail.com", ImapPort = 993,
                Domains = new[] { "gmail.com", "googlemail.com" },
                Help = "Потрібен пароль застосунку, звичайний пароль Gmail не підійде: Google-акаунт → «Безпека» → увімкніть «Двоетапну перевірку» → «Паролі застосунків» → створіть пароль і вставте його сюди." },
            new MailProvider { Code = "ukrnet", Name = "Ukr.net", SmtpHost = "smtp.ukr.net",
                SmtpPort = 465, ImapHost = "imap.ukr.net", ImapPort = 993,
                Domains = new[] { "ukr.net" },
                Help = "Потрібен окремий пароль для поштових програм: у налаштуваннях скриньки ukr.net створіть пароль для зовнішніх програм (IMAP/SMTP) і вставте його сюди." },
            new MailProvider { Code = "iua", Name = "I.UA", SmtpHost = "smtp.i.ua",
                SmtpPort = 465, ImapHost = "imap.i.ua", ImapPort = 993,
                Domains = new[] { "i.ua" },
                Help = "Якщо пароль від скриньки не підійде — у налаштуваннях i.ua дозвольте доступ поштовим програмам (IMAP/SMTP)." },
            new MailProvider { Code = "metaua", Name = "Meta.ua", SmtpHost = "smtp.meta.ua",
                SmtpPort = 465, ImapHost = "imap.meta.ua", ImapPort = 993,
                Domains = new[] { "meta.ua" },
                Help = "Якщо пароль від скриньки не підійде — у налаштуваннях meta.ua дозвольте доступ поштовим програмам або створіть пароль застосунку." },
            new MailProvider { Code = "other", Name = "Інша (вручну)", SmtpHost = "", SmtpPort = 465,
                ImapHost = "", ImapPort = 993, Domains = new string[0],
                Help = "Сервери SMTP (надсилання) та IMAP (читання) — у довідці вашої поштової служби або в адміністратора пошти." }
        };
    }

    /// <summary>Помилка листування: вид (Kind) і людське пояснення.</summary>
    public class MailException : Exception
    {
        public string Kind;
        public MailException(string kind, string message) : base(message) { Kind = kind; }
    }

    // ====================================================================
    // Низький рівень: лінійний текстовий протокол (SMTP і IMAP)
    // ====================================================================

    /// <summary>
    /// Текстове зʼєднання; Dispose закриває потік і tcp. Рядки — UTF-8 з CRLF.
    /// </summary>
    internal class LineConn : IDisposable
    {
        private readonly TcpClient tcp;
        private Stream stream;
        public readonly string Host;

        /// <summary>
        /// Зафіксований відбиток сертифіката сервера, який приймаємо й тоді,
        /// коли .NET йому не довіряє. null — діє звичайна CA-довіра .NET.
        /// </summary>
        public static string TrustThumbprint;

        private LineConn(TcpClient tcp, string host) { this.tcp = tcp; Host = host; stream = tcp.GetStream(); }

        public static LineConn Open(string host, int port, bool ssl, int timeoutMs)
        {
            var tcp = new TcpClient();
            try
            {
                // Wait returns false on timeout, and a failed connect surfaces as
                // AggregateException. The MailException thrown here is caught below only to close
                // the socket before rethrowing.
                if (!tcp.ConnectAsync(host, port).Wait(timeoutMs))
                    throw new MailException("timeout", "Сервер " + host + ":" + port + " не відповідає");
            }
            catch (AggregateException ex)
            {
                tcp.Close();
                var inner = ex.InnerException;
                string code = inner is SocketException
                    ? ((SocketException)inner).SocketErrorCode.ToString() : (inner ?? ex).Message;
                throw new MailException("connect", "Не вдалося зʼєднатися з " + host + ":" + port + " (" + code + ")");
            }
            catch (MailException) { tcp.Close(); throw; }
            // These timeouts make a stalled read or write throw IOException, which ReadLine,
            // ReadBytes and WriteBytes turn into "timeout" or "connect".
            tcp.ReceiveTimeout = timeoutMs;
            tcp.SendTimeout = timeoutMs;
            var c = new LineConn(tcp, host);
            if (ssl) try { c.StartTls(); } catch { c.Dispose(); throw; }
            return c;
        }

        private static bool TestTrust(object sender, X509Certificate cert,
            X509Chain chain, SslPolicyErrors errors)
        {
            // A chain that is valid by normal .NET rules is still accepted. The pinned thumbprint
            // only adds one certificate on top of that.
            if (errors == SslPolicyErrors.None) return true;
            // Інакше — лише сертифікат із зафіксованим відбитком.
            return cert != null && string.Equals(
                new X509Certificate2(cert).Thumbprint, TrustThumbprint,
                StringComparison.OrdinalIgnoreCase);
        }

        public void StartTls()
        {
            // TrustThumbprint is static, so one pinned certificate applies to every SMTP and IMAP
            // connection in the process.
            var ssl = TrustThumbprint != null
                ? new SslStream(stream, false, TestTrust) : new SslStream(stream, false);
            try { ssl.AuthenticateAsClient(Host); }
            catch (Exception ex)
            { throw new MailException("tls", "Захищене зʼєднання з " + Host + " не встановлено: " + ex.Message); }
            // The stream is swapped only after a successful handshake. On failure the field still
            // holds the plain stream for Dispose.
            stream = ssl;
        }

        /// <summary>
        /// Reads byte by byte with no buffering, so ReadBytes called right after gets exactly the
        /// bytes that follow the line. This is what IMAP literals depend on.
        /// </summary>
        public string ReadLine()
        {
            var buf = new List<byte>();
            while (true)
            {
                int b;
                try { b = stream.ReadByte(); }
                catch (IOException) { throw new MailException("timeout", "Сервер " + Host + " перестав відповідати"); }
                if (b < 0) throw new MailException("connect", "Сервер " + Host + " розірвав зʼєднання");
                if (b == 10) break;
                // A line longer than 65536 bytes without LF ends the connection attempt instead of
                // growing without bound.
                if (buf.Count > 65536) throw new MailException("connect", "Сервер " + Host + " надіслав надто довгий рядок");
                buf.Add((byte)b);
            }
            // Only a CR right before the LF is dropped; a bare LF also ends the line.
            if (buf.Count > 0 && buf[buf.Count - 1] == 13) buf.RemoveAt(buf.Count - 1);
            return Encoding.UTF8.GetString(buf.ToArray());
        }

        public byte[] ReadBytes(int n)
        {
            var b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r;
                try { r = stream.Read(b, got, n - got); }
                catch (IOException) { throw new MailException("timeout", "Сервер " + Host + " перестав відповідати"); }
                if (r <= 0) throw new MailException("connect", "Сервер " + Host + " розірвав зʼєднання");
                got += r;
            }
            return b;
        }

        public void Write(string s)
        {
            WriteBytes(Encoding.UTF8.GetBytes(s));
        }

        public void WriteBytes(byte[] b)
        {
            try { stream.Write(b, 0, b.Length); stream.Flush(); }
            catch (IOException) { throw new MailException("connect", "Сервер " + Host + " розірвав зʼєднання"); }
        }

        public void Dispose()
        {
            try { stream.Dispose(); } catch { }
            try { tcp.Close(); } catch { }
        }
    }

    /// <summary>Лист для надсилання: адреси, тема, текст і вкладення (імʼя файлу → байти).</summary>
    public class MailMessageData
    {
        public string From;
        public string To;
        public string Subject;
        public string Text;
        public string MessageId;     // заповнює Mime.Build
        public List<KeyValuePair<string, byte[]>> Attachments = new List<KeyValuePair<string, byte[]>>();
    }

    // ====================================================================
    // SMTP — надсилання
    // ====================================================================

    public static class Smtp
    {
        /// <summary>Таймаут зʼєднання, мс. Статичний, щоб тести могли звузити.</summary>
        public static int TimeoutMs = 20000;

        private class Reply
        {
            public int Code;
            public List<string> Lines = new List<string>();
        }

        private static Reply Read(LineConn c)
        {
            var r = new Reply();
            string line;
            do
            {
                line = c.ReadLine();
                if (line.Length < 3 || !char.IsDigit(line[0]))
                    throw new MailException("send", "Незрозуміла відповідь сервера: " + Short(line));
                r.Code = int.Parse(line.Substring(0, 3), CultureInfo.InvariantCulture);
                r.Lines.Add(line.Length > 4 ? line.Substring(4) : "");
            } while (line.Length != 3 && line[3] == '-');
            return r;
        }

        private static Reply Cmd(LineConn c, string cmd, string kind, params int[] ok)
        {
            c.Write(cmd + "\r\n");
            var r = Read(c);
            if (!ok.Contains(r.Code)) throw new MailException(kind, Explain(r, kind));
            return r;
        }

        private static string Explain(Reply r, string kind)
        {
            string text = Short(string.Join(" ", r.Lines));
            if (kind == "auth")
                return "Пошта не прийняла логін або пароль (" + r.Code + " " + text + ")";
            return "Сервер відповів " + r.Code + ": " + text;
        }

        internal static string Short(string s)
        {
            // Null becomes empty. Past 200 characters, the text is cut and "…" is appended.
            s = (s ?? "").Trim();
            return s.Length <= 200 ? s : s.Substring(0, 200) + "…";
        }

        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// Надіслати одного листа. Повертає нічого; MailException зі стислим
        /// поясненням — для перевірки пошти й для помилки звітності.
        /// Для пакета листів відкривайте Session один раз: кожен Open —
        /// нове зʼєднання й новий вхід.
        /// </summary>
        public static void Send(MailSettings m, MailMessageData msg)
        {
            using (var s = Session.Open(m)) { s.Send(msg); }
        }

        /// <summary>
        /// Привітання, EHLO, для «starttls» — підняти шифрування й повторити
        /// EHLO, далі вхід AUTH PLAIN або AUTH LOGIN — що пропонує сервер.
        /// </summary>
        private static void Login(LineConn c, MailSettings m, bool implicitSsl)
        {
            var greet = Read(c);
            if (greet.Code != 220) throw new MailException("send", Explain(greet, "send"));
            var ehlo = Cmd(c, "EHLO " + HeloName(), "send", 250);
            // Under STARTTLS the password is never sent until encryption is up. A server that does
            // not offer STARTTLS is refused.
            if (!implicitSsl)
            {
                if (!ehlo.Lines.Any(l => l.Trim().ToUpperInvariant() == "STARTTLS"))
                    throw new MailException("tls", "Сервер " + m.SmtpHost + ":" + m.SmtpPort +
                        " не пропонує шифрування (STARTTLS) — пароль відкритим текстом не надсилаємо. Спробуйте порт 465 і «SSL одразу».");
                Cmd(c, "STARTTLS", "tls", 220);
                c.StartTls();
                // EHLO is repeated after the handshake because the capabilities listed before TLS,
                // including the AUTH methods, may differ from those listed after.
                ehlo = Cmd(c, "EHLO " + HeloName(), "send", 250);
            }
            var authLine = ehlo.Lines.Select(l => l.Trim().ToUpperInvariant())
                .FirstOrDefault(l => l.StartsWith("AUTH ") || l.StartsWith("AUTH="));
            // Substring(5) drops both "AUTH " and the older "AUTH=" prefix. "AUTH=LOGIN PLAIN"
            // gives ["LOGIN", "PLAIN"].
            var offered = authLine == null ? new string[0]
                : authLine.Substring(5).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string login = m.LoginOrAddress();
            // PLAIN is tried first because it takes one round trip. LOGIN needs three.
            if (offered.Contains("PLAIN"))
            {
                // The format is empty authorization id, NUL, login, NUL, password, all
                // base64-encoded as one string.
                Cmd(c, "AUTH PLAIN " + B64("\0" + login + "\0" + (m.Password ?? "")), "auth", 235);
                return;
            }
            if (offered.Contains("LOGIN"))
            {
                Cmd(c, "AUTH LOGIN", "auth", 334);
                Cmd(c, B64(login), "auth", 334);
                Cmd(c, B64(m.Password ?? ""), "auth", 235);
                return;
            }
            throw new MailException("auth", "Сервер " + m.SmtpHost +
                " не пропонує входу з паролем (AUTH PLAIN/LOGIN)");
        }

        /// <summary>Імʼя для EHLO: імʼя компʼютера лише з латиниці, цифр і дефісів.</summary>
        private static string HeloName()
        {
            // Non-ASCII letters are stripped: a machine name "БУХ-1" becomes "-1". A name with
            // nothing left falls back to "talvenix-agent".
            string name = Regex.Replace(Environment.MachineName ?? "", "[^A-Za-z0-9-]", "");
            return name.Length > 0 ? name : "talvenix-agent";
        }

        /// <summary>Рядок, що починається з крапки, отримує ще одну (RFC 5321).</summary>
        private static string DotStuff(string s)
        {
            // Only CRLF is treated as a line break here. Build produces CRLF throughout.
            var lines = s.Split(new[] { "\r\n" }, StringSplitOptions.None);
            return string.Join("\r\n", lines.Select(l => l.StartsWith(".") ? "." + l : l));
        }

        public sealed class Session : IDisposable
        {
            private readonly LineConn c;
            private Session(LineConn c) { this.c = c; }

            public static Session Open(MailSettings m)
            {
                // «ssl» — шифрування одразу; «starttls» — підняти його після EHLO.
                bool implicitSsl = m.SmtpSecurity != "starttls";
                // Any SmtpSecurity value other than "starttls", including null, means TLS right
                // after connecting.
                var c = LineConn.Open(m.SmtpHost, m.SmtpPort, implicitSsl, TimeoutMs);
                // If login fails, the open connection is closed before the exception leaves.
                try { Login(c, m, implicitSsl); return new Session(c); }
                catch { c.Dispose(); throw; }
            }

            public void Send(MailMessageData msg)
            {
                Cmd(c, "MAIL FROM:<" + msg.From + ">", "send", 250);
                Cmd(c, "RCPT TO:<" + msg.To + ">", "send", 250, 251);
                Cmd(c, "DATA", "send", 354);
                // Build's output never ends in CRLF, so this appends exactly one CRLF, then the
                // lone "." line that ends DATA.
                c.Write(DotStuff(Mime.Build(msg)) + "\r\n.\r\n");
                var r = Read(c);
                if (r.Code != 250) throw new MailException("send", Explain(r, "send"));
            }

            public void Dispose()
            {
                // QUIT is best-effort. A dead connection must not stop the socket from closing.
                try { c.Write("QUIT\r\n"); Read(c); } catch { }
                c.Dispose();
            }
        }
    }

    // ====================================================================
    // MIME — збирає лист
    // ====================================================================

    public static class Mime
    {
        /// <summary>
        /// Заголовок: ASCII-рядок лишаємо як є, інакше — Encoded Word RFC 2047
        /// у формі =?UTF-8?B?…?=, яку розуміють усі клієнти.
        /// </summary>
        public static string EncodeHeader(string s)
        {
            // Only characters 32–126 count as plain; a tab or any non-ASCII character encodes the
            // whole value as one encoded word.
            bool ascii = s.All(ch => ch >= 32 && ch < 127);
            if (ascii) return s;
            return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
        }

        private static string Wrap(string b64)
        {
            var sb = new StringBuilder();
            // Base64 is cut into 76-character lines, each ending in CRLF: 200 characters become
            // lines of 76, 76 and 48. An empty input gives an empty string.
            for (int i = 0; i < b64.Length; i += 76)
                sb.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Заголовок Date: «Mon, 16 May 2026 12:00:00 +0300» — C# не вміє часову зону одним зрізом форматом.</summary>
        public static string Date(DateTimeOffset d)
        {
            // Duration makes the offset absolute, so −05:30 prints as "-0530" and +03:00 as
            // "+0300".
            var off = d.Offset < TimeSpan.Zero ? "-" : "+";
            var o = d.Offset.Duration();
            return d.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)
                 + off + o.Hours.ToString("00") + o.Minutes.ToString("00");
        }

        /// <summary>
        /// Лист цілком: заголовки, текст у base64 і, якщо є, вкладення
        /// частинами multipart/mixed. Заповнює msg.MessageId.
        /// </summary>
        public static string Build(MailMessageData msg)
        {
            var sb = new StringBuilder();
            sb.Append("From: ").Append(msg.From).Append("\r\n");
            sb.Append("To: ").Append(msg.To).Append("\r\n");
            sb.Append("Subject: ").Append(EncodeHeader(msg.Subject ?? "")).Append("\r\n");
            sb.Append("Date: ").Append(Date(DateTimeOffset.Now)).Append("\r\n");
            // A new id is made on every call, so sending the same message object twice gives two
            // different Message-IDs.
            msg.MessageId = "<" + Guid.NewGuid().ToString("N") + "@talvenix-agent>";
            sb.Append("Message-ID: ").Append(msg.MessageId).Append("\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("X-Mailer: Talvenix-Agent/").Append("1.1.0").Append("\r\n");

            string textB64 = Wrap(Convert.ToBase64String(Encoding.UTF8.GetBytes(msg.Text ?? "")));
            if (msg.Attachments == null || msg.Attachments.Count == 0)
            {
                sb.Append("Content-Type: text/plain; charset=utf-8\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
                sb.Append(textB64);
                // The trailing CRLF is trimmed because Session.Send appends the CRLF before the
                // terminating dot.
                return sb.ToString().TrimEnd('\r', '\n');
            }

            // A fresh GUID in the boundary keeps it from matching any base64 line, whose alphabet
            // has no "_".
            string b = "----p144_" + Guid.NewGuid().ToString("N");
            sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(b).Append("\"\r\n\r\n");
            sb.Append("--").Append(b).Append("\r\n");
            sb.Append("Content-Type: text/plain; charset=utf-8\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            sb.Append(textB64);
            foreach (var att in msg.Attachments)
            {
                string name = EncodeHeader(SafeName(att.Key));
                sb.Append("--").Append(b).Append("\r\n");
                sb.Append("Content-Type: application/octet-stream; name=\"").Append(name).Append("\"\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n");
                sb.Append("Content-Disposition: attachment; filename=\"").Append(name).Append("\"\r\n\r\n");
                sb.Append(Wrap(Convert.ToBase64String(att.Value)));
            }
            // The closing boundary has no CRLF after it, for the same reason as the trimmed
            // single-part body.
            sb.Append("--").Append(b).Append("--");
            return sb.ToString();
        }

        private static string SafeName(string s)
        {
            // Лише імʼя файлу, без керівних і заборонених символів, не довше 120.
            string n = Path.GetFileName(s ?? "file") ?? "file";
            // Quotes and backslashes are replaced so the name cannot end the quoted name= or
            // filename= value early.
            n = Regex.Replace(n, @"[\p{C}""\\/:*?<>|]", "_");
            // The last 120 characters are kept so the extension survives: a 150-character name
            // loses its first 30.
            return n.Length == 0 ? "file" : (n.Length <= 120 ? n : n.Substring(n.Length - 120));
        }
    }

    // ====================================================================
    // IMAP — читає листи
    // ====================================================================

    /// <summary>
    /// Читання «Вхідних» по IMAP: вхід, SELECT у режимі лише-читання, пошук
    /// непрочитаних (UID SEARCH), вилучення листа (UID FETCH) і окреме
    /// проставлення «читаний» (UID STORE +FLAGS.SILENT).
    /// </summary>
    public class Imap : IDisposable
    {
        private readonly LineConn c;
        private int seq;
        /// <summary>UIDVALIDITY папки з останнього EXAMINE / SELECT.</summary>
        public uint UidValidity;

        private Imap(LineConn c) { this.c = c; }

        /// <summary>Таймаут зʼєднання, мс. Статичний, щоб тести могли звузити.</summary>
        public static int TimeoutMs = 20000;

        /// <summary>Вхід: SSL одразу, привітання сервера й LOGIN.</summary>
        public static Imap Login(MailSettings m)
        {
            var c = LineConn.Open(m.ImapHost, m.ImapPort, true, TimeoutMs);
            var im = new Imap(c);
            try
            {
                var hi = c.ReadLine();
                // Anything other than OK or PREAUTH in the greeting stops the login before the
                // password is sent.
                if (!hi.StartsWith("* OK") && !hi.StartsWith("* PREAUTH"))
                    throw new MailException("imap", "Незрозуміле привітання сервера: " + Smtp.Short(hi));
                // hideInErrors keeps the server's continuation text out of the message for the
                // command that carries the password.
                var r = im.Command("LOGIN " + Arg(m.LoginOrAddress()) + " " + Arg(m.Password ?? ""), true);
                if (r.Status != "OK")
                    throw new MailException("imap-auth", "Пошта не прийняла логін або пароль для читання (IMAP: " + Smtp.Short(r.Text) + ")");
                return im;
            }
            catch { im.Dispose(); throw; }
        }

        /// <summary>Рядок як безпечний аргумент команди: ASCII — в лапках, решта — літералом (RFC 3501).</summary>
        private static string Arg(string s)
        {
            bool ascii = s.All(ch => ch >= 32 && ch < 127);
            return ascii ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : "\u0001" + s + "\u0001";
        }

        /// <summary>Відповідь на команду: підсумок OK/NO/BAD, untagged-рядки (без «*») і літерали.</summary>
        public class Response
        {
            public string Status;
            public string Text;
            public List<string> Untagged = new List<string>();
            public List<byte[]> Literals = new List<byte[]>();
        }

        /// <summary>
        /// Надіслати команду. Перед кожним {N}-літералом чекаємо від сервера
        /// «+», потім шлемо байти; далі читаємо до рядка зі своїм тегом.
        /// </summary>
        public Response Command(string cmd, bool hideInErrors)
        {
            // Tags are p1, p2, … per connection. The loop below waits for the line with this exact
            // tag and prefix.
            string tag = "p" + (++seq).ToString(CultureInfo.InvariantCulture);
            var parts = cmd.Split('\u0001');
            string pending = tag + " " + parts[0];
            for (int i = 1; i < parts.Length; i += 2)
            {
                var bytes = Encoding.UTF8.GetBytes(parts[i]);
                c.Write(pending + "{" + bytes.Length + "}\r\n");
                var cont = c.ReadLine();
                // The {N} count is the literal's UTF-8 byte length, not its character count: a
                // six-letter Cyrillic password gives {12}. The server reads exactly N bytes after
                // its "+" reply.
                if (!cont.StartsWith("+"))
                    throw new MailException("imap", "Сервер не прийняв команду" + (hideInErrors ? "" : ": " + Smtp.Short(cont)));
                c.WriteBytes(bytes);
                // The text after a literal continues on the same logical line. An empty tail still
                // gets the closing CRLF below.
                pending = i + 1 < parts.Length ? parts[i + 1] : "";
            }
            c.Write(pending + "\r\n");

            var r = new Response();
            // Стеля байтів на всю відповідь: завелика — обрив.
            long budget = MaxResponseBytes;
            while (true)
            {
                string line = ReadWithLiterals(ref budget, r.Literals);
                // Untagged lines are stored without "* ". Other lines, such as stray "+"
                // continuations, are skipped.
                if (line.StartsWith(tag + " "))
                {
                    var rest = line.Substring(tag.Length + 1);
                    int space = rest.IndexOf(' ');
                    // The status is upper-cased so "ok" and "OK" compare alike. A tagged line with
                    // no text leaves Text empty.
                    r.Status = (space < 0 ? rest : rest.Substring(0, space)).ToUpperInvariant();
                    r.Text = space < 0 ? "" : rest.Substring(space + 1);
                    return r;
                }
                if (line.StartsWith("* "))
                    r.Untagged.Add(line.Substring(2));
            }
        }

        /// <summary>Стеля байтів у відповіді сервера на одну команду.</summary>
        public static long MaxResponseBytes = 52428800; // 50 MiB

        private static void Spend(ref long budget, long n)
        {
            budget -= n;
            if (budget < 0) throw new MailException("imap", "Завелика відповідь поштового сервера");
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// Рядок відповіді разом із його літералами: коли рядок закінчується
        /// на {N}, дочитуємо рівно N байтів і далі продовжуємо читати рядки.
        /// </summary>
        private string ReadWithLiterals(ref long budget, List<byte[]> literals)
        {
            string line = c.ReadLine();
            // The budget counts each line's characters plus 2 for the CRLF, and every literal's
            // byte count. The whole tagged exchange shares one budget of MaxResponseBytes.
            Spend(ref budget, line.Length + 2);
            var sb = new StringBuilder(line);
            // A line ending in {N} announces N raw bytes followed by more of the same response.
            // The limit of 10 digits keeps the value within long.
            var m = Regex.Match(line, @"\{(\d{1,10})\}$");
            while (m.Success)
            {
                long n = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // Each literal is capped at 20 MiB before any bytes are read, so the (int) cast
                // below cannot overflow.
                if (n > 20 * 1024 * 1024) throw new MailException("imap", "Завеликий лист");
                Spend(ref budget, n);
                var bytes = c.ReadBytes((int)n);
                if (literals != null) literals.Add(bytes);
                // Latin-1 maps every byte to exactly one char, so the joined text keeps the
                // literal's bytes one for one. The raw bytes also go into the literals list.
                sb.Append("\r\n").Append(Latin1.GetString(bytes));
                line = c.ReadLine();
                Spend(ref budget, line.Length + 2);
                sb.Append(line);
                // After a literal, the next line may announce another literal, as in a FETCH with
                // several parts. The loop ends only on a line without a trailing {N}.
                m = Regex.Match(line, @"\{(\d{1,10})\}$");
            }
            return sb.ToString();
        }

        /// <summary>EXAMINE INBOX: кількість листів (EXISTS) і UIDVALIDITY папки — режим лишечитання.</summary>
        public int ExamineInbox()
        {
            var r = Command("EXAMINE INBOX", false);
            if (r.Status != "OK") throw new MailException("imap", "Не вдалося відкрити «Вхідні»: " + Smtp.Short(r.Text));
            int exists = 0;
            foreach (var line in r.Untagged)
            {
                var uv = Regex.Match(line, @"UIDVALIDITY (\d+)", RegexOptions.IgnoreCase);
                // uint.TryParse sets UidValidity to 0 when the number does not fit.
                if (uv.Success) uint.TryParse(uv.Groups[1].Value, out UidValidity);
                // Only a line that starts with the count counts as EXISTS, e.g. "42 EXISTS". No
                // such line gives 0.
                var ex = Regex.Match(line, @"^(\d+) EXISTS", RegexOptions.IgnoreCase);
                if (ex.Success) exists = int.Parse(ex.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            return exists;
        }

        /// <summary>SELECT INBOX — для UID STORE ... +FLAGS.SILENT (\Seen): після EXAMINE прапорці не змінити.</summary>
        public void SelectInbox()
        {
            var r = Command("SELECT INBOX", false);
            if (r.Status != "OK") throw new MailException("imap", "Не вдалося відкрити «Вхідні»: " + Smtp.Short(r.Text));
            foreach (var line in r.Untagged)
            {
                var uv = Regex.Match(line, @"UIDVALIDITY (\d+)", RegexOptions.IgnoreCase);
                if (uv.Success) uint.TryParse(uv.Groups[1].Value, out UidValidity);
            }
        }

        /// <summary>
        /// UID STORE ... +FLAGS.SILENT (\Seen) пачками по 200 листів;
        /// SILENT прибирає untagged-відповіді FETCH у відповіді сервера.
        /// </summary>
        public void UidMarkSeen(IList<uint> uids)
        {
            // Batches of 200: 450 UIDs become three commands (200, 200, 50). An empty list sends
            // nothing. The folder must have been opened with SelectInbox.
            for (int off = 0; off < uids.Count; off += 200)
            {
                var set = string.Join(",", uids.Skip(off).Take(200).Select(x => x.ToString(CultureInfo.InvariantCulture)));
                var r = Command("UID STORE " + set + " +FLAGS.SILENT (\\Seen)", false);
                if (r.Status != "OK") throw new MailException("imap", "Пошта не позначила листи прочитаними: " + Smtp.Short(r.Text));
            }
        }

        /// <summary>
        /// UID SEARCH за критерієм: повертає UID знайдених листів.
        /// </summary>
        public List<uint> UidSearch(string criteria)
        {
            var r = Command("UID SEARCH " + criteria, false);
            if (r.Status != "OK") throw new MailException("imap", "Пошук листів не вдався: " + Smtp.Short(r.Text));
            var uids = new List<uint>();
            foreach (var line in r.Untagged)
            {
                // Only "SEARCH …" lines are read. A bare "SEARCH" gives an empty list, and tokens
                // that are not numbers are skipped.
                if (!line.StartsWith("SEARCH", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var w in line.Substring(6).Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries))
                {
                    uint u;
                    if (uint.TryParse(w, out u)) uids.Add(u);
                }
            }
            return uids;
        }

        /// <summary>Лист ціликом без прапорця «прочитаний» (BODY.PEEK).</summary>
        public byte[] UidFetchRaw(uint uid)
        {
            var r = Command("UID FETCH " + uid.ToString(CultureInfo.InvariantCulture) + " (BODY.PEEK[])", false);
            if (r.Status != "OK") throw new MailException("imap", "Лист не отримано: " + Smtp.Short(r.Text));
            // The largest literal is taken as the message body. The result is null when the
            // response held no literal.
            return r.Literals.OrderByDescending(x => x.Length).FirstOrDefault();
        }

        public void Dispose()
        {
            // LOGOUT errors are ignored, so Dispose always closes the socket.
            try { Command("LOGOUT", true); } catch { }
            c.Dispose();
        }
    }

    /// <summary>
    /// Перевірка пошти: чи можна зі своїми даними надіслати й прочитати листи.
    /// </summary>
    public static class MailCheck
    {
        public class Result
        {
            public bool Ok;
            public bool SmtpOk;
            public bool ImapOk;
            public int Messages;
            public string Kind;   // empty | input | auth | tls | connect | timeout | send | imap | imap-auth
            public string Error;  // людське пояснення
        }

        /// <summary>Перевірка полів без мережі: адреса, пароль і сервери/порти пошти.</summary>
        public static string Validate(MailSettings m)
        {
            // The address needs one "@" and a dot after it, with no spaces, quotes or angle
            // brackets. The first failed rule is the one reported.
            if (m == null || !Regex.IsMatch(m.Address ?? "", @"^[^@\s<>""]+@[^@\s<>""]+\.[^@\s<>""]+$"))
                return "Вкажіть адресу пошти, наприклад buh@ukr.net";
            if (string.IsNullOrEmpty(m.Password))
                return "Вкажіть пароль (для Gmail і ukr.net — пароль застосунку)";
            // Назви серверів — лише латиниця, цифри, крапки й дефіси.
            if (!HostOk(m.SmtpHost) || m.SmtpPort <= 0 || m.SmtpPort > 65535)
                return "Вкажіть сервер і порт надсилання (SMTP)";
            if (!HostOk(m.ImapHost) || m.ImapPort <= 0 || m.ImapPort > 65535)
                return "Вкажіть сервер і порт читання (IMAP)";
            if (m.SmtpSecurity != "ssl" && m.SmtpSecurity != "starttls")
                return "Оберіть шифрування надсилання";
            return null;
        }

        private static bool HostOk(string h)
        {
            return !string.IsNullOrEmpty(h) && Regex.IsMatch(h, @"^[A-Za-z0-9.-]+$");
        }

        /// <summary>
        /// Реальна перевірка: тестовий лист собі ж через SMTP, потім вхід
        /// по IMAP і відкриття «Вхідних».
        /// </summary>
        public static Result Run(MailSettings m, string company)
        {
            var r = new Result();
            string invalid = Validate(m);
            // Bad input returns before any network call and gets Kind "input".
            if (invalid != null) { r.Kind = "input"; r.Error = invalid; return r; }
            try
            {
                Smtp.Send(m, new MailMessageData
                {
                    From = m.Address,
                    To = m.Address,
                    Subject = "Talvenix Агент: перевірка пошти",
                    Text = "Це тестовий лист від Talvenix Агента на компʼютері " + Environment.MachineName + ".\r\n\r\n"
                        + "Пошту " + m.Address + " налаштовано для звітності"
                        + (string.IsNullOrEmpty(company) ? "" : " компанії «" + company + "»")
                        + ": з неї агент надсилатиме звіти й податкові накладні до ДПС і забиратиме квитанції.\r\n\r\n"
                        + "Лист можна видалити."
                });
                // SmtpOk stays true if the IMAP step fails afterwards, so the result shows which
                // half worked.
                r.SmtpOk = true;
                using (var im = Imap.Login(m)) { r.Messages = im.ExamineInbox(); }
                r.ImapOk = true;
                r.Ok = true;
            }
            catch (MailException ex) { r.Kind = ex.Kind; r.Error = ex.Message; }
            catch (Exception ex) { r.Kind = "connect"; r.Error = ex.Message; }
            // Any exception that is not a MailException is reported with Kind "connect".
            return r;
        }

        /// <summary>Одне людське речення з результату перевірки.</summary>
        public static string Human(Result r, MailSettings m)
        {
            if (r.Ok) return "✓ Пошта працює: тестовий лист надіслано на " + m.Address + ", «Вхідні» читаються (листів: " + r.Messages + ").";
            // ByCode never returns null, so p.Help is always available.
            var p = MailProvider.ByCode(m.Provider);
            switch (r.Kind)
            {
                case "auth":
                case "imap-auth": return "✗ " + r.Error + ".\n" + p.Help;
                case "tls": return "✗ " + r.Error;
                case "connect":
                case "timeout": return "✗ " + r.Error + ". Перевірте інтернет, адресу й порт сервера; антивірус чи мережа організації можуть блокувати поштові порти.";
                default: return "✗ " + r.Error;
            }
        }
    }
}

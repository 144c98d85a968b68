// Розбір листів, прочитаних з пошти (IMAP): відправник і вкладення. .NET 4.8, UTF-8 БЕЗ BOM.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvenix.Agent
{
    /// <summary>Вкладення листа: імʼя файлу й байти.</summary>
    public class MailAttachment
    {
        public string Name;
        public byte[] Data;
    }

    /// <summary>Прочитаний лист: ідентифікатор (UidValidity:UID), відправник і вкладення.</summary>
    public class FetchedMail
    {
        public string Id;
        public string From;
        public List<MailAttachment> Attachments = new List<MailAttachment>();
    }

    // ====================================================================
    // MIME — розбирає лист
    // ====================================================================

    public static class MimeParse
    {
        /// <summary>Latin-1: кожен байт — один символ, тож текст тримає байти листа без змін.</summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public static FetchedMail Parse(byte[] raw)
        {
            var mail = new FetchedMail();
            // Decoding as Latin-1 maps byte n to character n, so Latin1.GetBytes later restores
            // the exact original bytes. Null input parses as an empty mail.
            string text = Latin1.GetString(raw ?? new byte[0]);
            Dictionary<string, string> h;
            string body;
            Split(text, out h, out body);
            string from;
            // From is null when the header is absent. Otherwise encoded words are decoded.
            mail.From = h.TryGetValue("from", out from) ? DecodeWords(from) : null;
            // A single-part mail with a file name yields exactly one attachment made from its
            // whole body.
            Walk(h, body, mail.Attachments, 0);
            return mail;
        }

        /// <summary>Заголовки (розгорнуті, ключ — малими літерами) і тіло частини.</summary>
        private static void Split(string part, out Dictionary<string, string> headers, out string body)
        {
            headers = new Dictionary<string, string>();
            var m = Regex.Match(part, @"\r?\n\r?\n");
            // Частина без порожнього рядка — самі заголовки; частина, що з нього починається, — саме тіло.
            string head = part.StartsWith("\r\n") || part.StartsWith("\n") ? "" : (m.Success ? part.Substring(0, m.Index) : part);
            body = head.Length == 0 ? Regex.Replace(part, @"^\r?\n", "") : (m.Success ? part.Substring(m.Index + m.Length) : "");
            // Рядок, що починається пробілом чи табуляцією, продовжує попередній заголовок (RFC 5322).
            string unfolded = Regex.Replace(head, @"\r?\n(?=[ \t])", "");
            foreach (var line in unfolded.Split('\n'))
            {
                int colon = line.IndexOf(':');
                // Lines with no colon, or starting with one, are ignored.
                if (colon <= 0) continue;
                // Names are lowercased so Walk can look up "content-type" and the others
                // regardless of their case in the mail.
                string name = line.Substring(0, colon).Trim().ToLowerInvariant();
                // Повторений заголовок лишає перше значення.
                if (!headers.ContainsKey(name)) headers[name] = line.Substring(colon + 1).Trim();
            }
        }

        private static void Walk(Dictionary<string, string> h, string body, List<MailAttachment> into, int depth)
        {
            string type, disposition, cte;
            h.TryGetValue("content-type", out type);
            h.TryGetValue("content-disposition", out disposition);
            h.TryGetValue("content-transfer-encoding", out cte);
            // A part without Content-Type is treated as text/plain and can still be an attachment
            // if it carries a file name.
            type = type ?? "text/plain";
            string boundary = Param(type, "boundary");
            // A multipart type without a boundary is not split and falls through to the attachment
            // check.
            if (type.TrimStart().StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(boundary))
            {
                // Глибина обмежена, щоб лист зі зламаною структурою не зациклив розбір.
                if (depth > 16) return;
                foreach (var part in Parts(body, boundary))
                {
                    Dictionary<string, string> ph;
                    string pb;
                    Split(part, out ph, out pb);
                    Walk(ph, pb, into, depth + 1);
                }
                return;
            }
            // The Content-Disposition filename wins over the Content-Type name. Parts with
            // neither, such as message text, are not collected.
            string name = Param(disposition ?? "", "filename") ?? Param(type, "name");
            if (string.IsNullOrEmpty(name)) return;
            into.Add(new MailAttachment { Name = name, Data = Decode(body, cte) });
        }

        /// <summary>Частини multipart між рядками «--boundary»; «--boundary--» закриває список.</summary>
        private static List<string> Parts(string body, string boundary)
        {
            var parts = new List<string>();
            string delim = "--" + boundary;
            // Matches whole delimiter lines such as "--b" or "--b--", allowing trailing spaces or
            // tabs. A match that captures "--" is the closing line. Text before the first
            // delimiter is never included.
            var lines = Regex.Matches(body, "(?m)^" + Regex.Escape(delim) + "(--)?[ \t]*\r?$");
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Groups[1].Success) break;
                int start = lines[i].Index + lines[i].Length;
                // The match stops before the LF, so that LF is stepped over to start the part at
                // its first header.
                if (start < body.Length && body[start] == '\n') start++;
                // Незакрита остання частина йде до кінця тіла.
                int end = i + 1 < lines.Count ? lines[i + 1].Index : body.Length;
                // Рядок розділювача забирає й CRLF перед собою.
                string part = body.Substring(start, Math.Max(0, end - start));
                // Only parts followed by another delimiter lose their final line break. The
                // unterminated last part is kept as is.
                if (i + 1 < lines.Count) part = Regex.Replace(part, @"\r?\n$", "");
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>Тіло за Content-Transfer-Encoding: base64, quoted-printable або байти як є.</summary>
        private static byte[] Decode(string body, string cte)
        {
            string enc = (cte ?? "").Trim().ToLowerInvariant();
            if (enc == "base64")
            {
                // Line breaks and any other non-Base64 characters are removed before decoding.
                string b64 = Regex.Replace(body, @"[^A-Za-z0-9+/=]", "");
                // Обірваний хвіст (не кратний 4) відкидається замість винятку.
                return Convert.FromBase64String(b64.Substring(0, b64.Length - b64.Length % 4));
            }
            if (enc == "quoted-printable") return QuotedPrintable(body, false);
            // 7bit, 8bit, binary and unknown encodings return the original bytes via Latin-1.
            return Latin1.GetBytes(body);
        }

        private static byte[] QuotedPrintable(string s, bool underscoreIsSpace)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '=')
                {
                    // «=» у кінці рядка — мʼякий перенос, його немає в даних.
                    var soft = Regex.Match(s.Substring(i + 1, Math.Min(s.Length - i - 1, 80)), @"^[ \t]*\r?\n");
                    if (soft.Success) { i += soft.Length; continue; }
                    int b;
                    // "=" followed by two hex digits becomes one byte, e.g. "=D0" gives 0xD0.
                    // Otherwise, including "=ZZ" or "=" near the end, the "=" is kept literally.
                    if (i + 2 < s.Length && int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                    { bytes.Add((byte)b); i += 2; continue; }
                }
                // underscoreIsSpace is true only for Q-encoded words, where "_" stands for a
                // space.
                bytes.Add(underscoreIsSpace && ch == '_' ? (byte)' ' : (byte)ch);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Параметр заголовка: name="v", name=v або за RFC 2231 — name*=charset'lang'%XX
        /// і частинами name*0, name*1*, …
        /// </summary>
        private static string Param(string header, string name)
        {
            string plain = null, charset = null;
            var pieces = new SortedDictionary<int, string>();
            var encoded = new HashSet<int>();
            // Each match is one ";name=value" pair, with the value either quoted (backslash
            // escapes allowed) or running to the next semicolon. The leading media type has no ";"
            // and is never matched.
            foreach (Match m in Regex.Matches(header, @";\s*([^=;\s]+)\s*=\s*(""(?:[^""\\]|\\.)*""|[^;]*)"))
            {
                string key = m.Groups[1].Value.ToLowerInvariant();
                string val = m.Groups[2].Value.Trim();
                if (val.StartsWith("\"")) val = Regex.Replace(val.Substring(1, val.Length - 2), @"\\(.)", "$1");
                // If the plain form appears twice, the later value wins.
                if (key == name) { plain = val; continue; }
                var k = Regex.Match(key, "^" + Regex.Escape(name) + @"\*(?:(\d+)(\*)?)?$");
                if (!k.Success) continue;
                // A bare "name*" counts as piece 0, and it is always percent-encoded.
                int n = k.Groups[1].Success ? int.Parse(k.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                bool ext = !k.Groups[1].Success || k.Groups[2].Success;
                if (ext && n == 0)
                {
                    // Перша закодована частина несе кодування: utf-8'uk'…
                    var cs = Regex.Match(val, "^([^']*)'[^']*'");
                    // The charset comes only from the first encoded piece. The language between
                    // the quotes is discarded.
                    if (cs.Success) { charset = cs.Groups[1].Value; val = val.Substring(cs.Length); }
                }
                if (ext) encoded.Add(n);
                pieces[n] = val;
            }
            // Without RFC 2231 pieces, the plain value is decoded as encoded words. It is null
            // when the parameter is absent.
            if (pieces.Count == 0) return DecodeWords(plain);
            var bytes = new List<byte>();
            // SortedDictionary orders pieces by number, so name*10 follows name*2. For example,
            // filename*0*=utf-8''%D0%97 plus filename*1=.pdf gives bytes D0 97 followed by ".pdf",
            // which decode to one Cyrillic letter and ".pdf".
            foreach (var p in pieces)
                bytes.AddRange(encoded.Contains(p.Key)
                    ? Regex.Replace(p.Value, "%([0-9A-Fa-f]{2})", x => ((char)int.Parse(x.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString()).Select(c => (byte)c)
                    : Latin1.GetBytes(p.Value));
            // When any pieces exist, a plain name= value is ignored.
            return Charset(charset).GetString(bytes.ToArray());
        }

        private static Encoding Charset(string name)
        {
            // An empty or unknown charset name falls back to UTF-8 rather than failing.
            try { return string.IsNullOrEmpty(name) ? Encoding.UTF8 : Encoding.GetEncoding(name); }
            catch (ArgumentException) { return Encoding.UTF8; }
        }

        /// <summary>
        /// Encoded Words RFC 2047 (=?charset?B|Q?…?=) — у текст; пробіли між сусідніми словами
        /// відкидаються. Решта байтів — UTF-8, якщо це він, інакше як є.
        /// </summary>
        public static string DecodeWords(string s)
        {
            if (s == null) return null;
            // Removes whitespace between two adjacent encoded words, so a name split across
            // several words joins without spaces.
            s = Regex.Replace(s, @"(\?=)\s+(=\?)", "$1$2");
            var words = new Regex(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=");
            var sb = new StringBuilder();
            int at = 0;
            foreach (Match m in words.Matches(s))
            {
                sb.Append(Plain(s.Substring(at, m.Index - at)));
                byte[] b;
                try
                {
                    b = m.Groups[2].Value.ToUpperInvariant() == "B"
                        ? Convert.FromBase64String(m.Groups[3].Value)
                        : QuotedPrintable(m.Groups[3].Value, true);
                }
                catch (FormatException) { sb.Append(m.Value); at = m.Index + m.Length; continue; }
                // Мітка мови RFC 2231 (utf-8*uk) не є частиною назви кодування.
                sb.Append(Charset(m.Groups[1].Value.Split('*')[0]).GetString(b));
                at = m.Index + m.Length;
            }
            sb.Append(Plain(s.Substring(at)));
            return sb.ToString();
        }

        private static string Plain(string latin1)
        {
            var b = Latin1.GetBytes(latin1);
            // A strict UTF-8 decoder throws on invalid bytes. Raw UTF-8 header bytes therefore
            // become proper text, while other 8-bit text comes back as Latin-1 characters.
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (ArgumentException) { return latin1; }
        }
    }
}

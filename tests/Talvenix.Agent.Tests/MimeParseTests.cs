/*
 * Checks MimeParse.Parse twice: on a letter written by Mime.Build, and on a hand-written letter
 * with nested multiparts, quoted-printable, RFC 2231 names and an encoded sender. Both letters are
 * turned into bytes through Latin-1, which maps each char 0–255 to the same byte, so the bytes
 * equal the letter's text.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Talvenix.Agent.Tests
{
    public class MimeParseTests
    {
        /// <summary>
        /// Code page 28591 is ISO-8859-1.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // Лист, як його пише Mime.Build, з кириличним імʼям файла.
        [Fact]
        public void BuiltLetterParsesBack()
        {
            // The values are (byte)(i * 7), which wraps past 255 and, because 7 and 256 share no
            // factor, covers every byte value. For example, i = 37 gives 259, stored as 3. The
            // attachment must therefore survive as binary, not text.
            var bytes = Enumerable.Range(0, 700).Select(i => (byte)(i * 7)).ToArray();
            var msg = new MailMessageData { From = "buh@romashka.test", To = "zvit@sta.gov.ua", Subject = "Звіт", Text = "Текст" };
            // The Cyrillic name and "№" must be encoded in the headers by Build and decoded back
            // by Parse.
            msg.Attachments.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>("Квитанція №1.txt", bytes));
            var m = MimeParse.Parse(Latin1.GetBytes(Mime.Build(msg)));
            Assert.Equal("buh@romashka.test", m.From);
            Assert.Single(m.Attachments);
            Assert.Equal("Квитанція №1.txt", m.Attachments[0].Name);
            Assert.Equal(bytes, m.Attachments[0].Data);
        }

        // Вкладений multipart, quoted-printable, RFC 2231 і закодований відправник.
        [Fact]
        public void NestedMultipartQuotedPrintableAndRfc2231()
        {
            // The sender's display name is a base64 encoded word and the From header is folded
            // onto a second line. The boundary parameter is also folded.
            var raw = "From: =?windows-1251?B?xM/R?=\r\n <cabinet@tax.gov.ua>\r\n" +
                      "Content-Type: multipart/mixed;\r\n boundary=\"outer\"\r\n\r\n" +
                      "preamble\r\n--outer\r\nContent-Type: multipart/alternative; boundary=inner\r\n\r\n" +
                      "--inner\r\nContent-Type: text/plain\r\n\r\nтекст без імені\r\n" +
                      "--inner\r\nContent-Type: application/octet-stream; name=\"a.kvt\"\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n" +
                      "a=3Db=\r\nc=00\r\n--inner--\r\n" +
                      "--outer\r\nContent-Type: application/xml\r\nContent-Disposition: attachment;\r\n filename*0*=utf-8''%D0%97%D0%B2;\r\n filename*1=\".xml\"\r\n" +
                      "Content-Transfer-Encoding: base64\r\n\r\nPEQ+\r\n--outer--\r\n";
            var m = MimeParse.Parse(Latin1.GetBytes(raw));
            Assert.Equal("ДПС <cabinet@tax.gov.ua>", m.From);
            // The unnamed text/plain part is not an attachment. The second name is joined from
            // filename*0* (percent-encoded UTF-8 with a charset prefix) and filename*1.
            Assert.Equal(new[] { "a.kvt", "Зв.xml" }, m.Attachments.Select(a => a.Name));
            // "=3D" becomes '=', a trailing '=' is a soft line break that joins "b" and "c", and
            // "=00" becomes a zero byte. The CRLF before the boundary is not part of the data.
            Assert.Equal(new byte[] { (byte)'a', (byte)'=', (byte)'b', (byte)'c', 0 }, m.Attachments[0].Data);
            // The four base64 characters decode to these three bytes.
            Assert.Equal(Encoding.ASCII.GetBytes("<D>"), m.Attachments[1].Data);
        }
    }
}

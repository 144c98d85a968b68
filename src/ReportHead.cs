/*
 * Reads a declaration XML into a flat header of strings: taxpayer number, form code, number, name,
 * fill date, buyer, formatted sum and a readable period. Parse loads the document with DTDs and
 * external resolution off, then pulls each value by a fixed path under /DECLAR/DECLARHEAD or
 * /DECLAR/DECLARBODY, trying fallback tags where several may hold it. ShortName and FormName turn
 * the first six characters of the code into a display name, falling back to Recipient.For to tell
 * statistical reports from others. Date reformats an eight-digit date string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Talvenix.Agent
{
    // Шапка XML-декларації: чиї дані, яка форма, який період, дата заповнення.
    public class ReportHead
    {
        static readonly Dictionary<string, string> Forms = new Dictionary<string, string>
        {
            { "J12010", "Податкова накладна" },
            { "J12012", "Розрахунок коригування" },
            { "J02001", "Декларація з ПДВ" },
            { "J01001", "Декларація з податку на прибуток" },
            { "J01035", "Декларація платника єдиного податку (юрособа)" },
            { "F01033", "Декларація платника єдиного податку (ФОП)" },
            { "J09001", "Фінансова звітність" },
            { "J09002", "Фінансова звітність" },
            { "S04035", "Звіт 1П-НПП (виробництво та реалізація промислової продукції)" },
        };

        /// <summary>
        /// Index 0 is empty so a month number from 1 to 12 indexes the array directly.
        /// </summary>
        static readonly string[] Months = { "", "січень", "лютий", "березень", "квітень", "травень", "червень",
                                            "липень", "серпень", "вересень", "жовтень", "листопад", "грудень" };

        // Суми — з комою і пробілом між розрядами, як у декларації.
        static readonly NumberFormatInfo SumFormat = new NumberFormatInfo
        {
            NumberGroupSeparator = " ", NumberDecimalSeparator = ",", NumberGroupSizes = new[] { 3 },
        };

        public string Tin, Code, Number, Name, Period, Filled, FileName, Buyer, Sum;

        public string ShortName()
        {
            // Only the six-character prefix is compared, so the version digits after it don't
            // change the short name.
            var c = Code != null && Code.Length >= 6 ? Code.Substring(0, 6) : null;
            if (c == "J12010") return "ПН";
            if (c == "J12012") return "РК";
            return FormName();
        }

        public string FormName()
        {
            string s;
            if (Code != null && Code.Length >= 6 && Forms.TryGetValue(Code.Substring(0, 6), out s)) return s;
            // Unknown, short or null codes fall to the recipient rule: a code routed to Stat reads
            // as a statistical report, anything else as a generic report.
            return Recipient.For(Code) == Recipient.Stat ? "Статистичний звіт" : "Звіт";
        }

        public static ReportHead Parse(byte[] xml, string fileName)
        {
            // DTDs are prohibited and both resolvers are null, so loading fetches no external
            // entities, and the character cap bounds document size.
            var s = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 52428800
            };
            var doc = new XmlDocument
            {
                XmlResolver = null
            };
            using (var reader = XmlReader.Create(new MemoryStream(xml), s))
                doc.Load(reader);

            // Both lookups return the trimmed text of the first matching element or null, and a
            // whitespace-only element yields empty text.
            Func<string, string> hd = (tag) =>
            {
                var n = doc.SelectSingleNode("/DECLAR/DECLARHEAD/" + tag);
                return n == null ? null : n.InnerText.Trim();
            };
            Func<string, string> bd = (tag) =>
            {
                var n = doc.SelectSingleNode("/DECLAR/DECLARBODY/" + tag);
                return n == null ? null : n.InnerText.Trim();
            };

            var h = new ReportHead { FileName = fileName };
            h.Tin = hd("TIN");
            var cDoc = hd("C_DOC");
            var cDocSub = hd("C_DOC_SUB");
            var cDocVer = hd("C_DOC_VER");
            // Code is built only when all three parts exist, and a one-digit version is
            // zero-padded, so "J12", "010" and "1" give "J1201001".
            if (cDoc != null && cDocSub != null && cDocVer != null)
                h.Code = cDoc + cDocSub + (cDocVer.Length == 1 ? "0" + cDocVer : cDocVer);
            // Nz turns empty text into null, so each ?? chain also skips tags that are present but
            // blank.
            h.Name = Nz(bd("HNAME")) ?? Nz(bd("HNAMESEL")) ?? Nz(bd("FIRM_NAME"));
            h.Number = Nz(bd("HNUM")) ?? Nz(hd("C_DOC_CNT"));
            h.Filled = Nz(bd("HFILL")) ?? Nz(hd("D_FILL"));
            h.Buyer = Nz(bd("HNAMEBUY"));
            var sum = Nz(bd("R04G11"));
            decimal total;
            // The sum is parsed with invariant culture, so it must use a dot as decimal separator,
            // and an unparsable value leaves Sum null instead of throwing.
            if (sum != null && decimal.TryParse(sum, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out total))
                h.Sum = total.ToString("#,0.00", SumFormat);

            // Період: з полів періоду в шапці.
            int m, type, y;
            // TryParse leaves 0 for missing or bad values, and a zero year skips the period
            // entirely.
            int.TryParse(hd("PERIOD_MONTH"), out m);
            int.TryParse(hd("PERIOD_TYPE"), out type);
            int.TryParse(hd("PERIOD_YEAR"), out y);
            if (y > 0)
            {
                // Type 1 needs a month from 1 to 12; type 2 needs a positive multiple of 3, so
                // month 6 selects "II"; types 3 to 5 ignore the month; any other case prints the
                // year alone.
                if (type == 1 && m >= 1 && m <= 12) h.Period = Months[m] + " " + y;
                else if (type == 2 && m % 3 == 0 && m > 0) h.Period = new[] { "I", "II", "III", "IV" }[m / 3 - 1] + " квартал " + y;
                else if (type == 3) h.Period = "півріччя " + y;
                else if (type == 4) h.Period = "9 місяців " + y;
                else if (type == 5) h.Period = y + " рік";
                else h.Period = y.ToString(CultureInfo.InvariantCulture);
            }
            return h;
        }

        static string Nz(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        // ддммрррр → дд.мм.рррр; інше повертається як є.
        public static string Date(string ddmmyyyy)
        {
            // Only exactly eight digits are reformatted, so "12345678" becomes "12.34.5678", and
            // null or anything else comes back unchanged.
            if (ddmmyyyy == null || !Regex.IsMatch(ddmmyyyy, "^\\d{8}$")) return ddmmyyyy;
            return ddmmyyyy.Substring(0, 2) + "." + ddmmyyyy.Substring(2, 2) + "." + ddmmyyyy.Substring(4);
        }
    }
}

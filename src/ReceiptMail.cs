using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Talvenix.Agent {

  public static class ReceiptMail {
    public static readonly string[] Senders = Recipient.All.SelectMany(r => r.Senders).ToArray();

    /// <summary>
    /// 2 &lt;&lt; 20 is 2 MiB per inner XML; the total cap is 20 MiB.
    /// </summary>
    const long MaxInner = 2 << 20;
    const long MaxInnerTotal = 20L << 20; // cap across all inner XML entries

    /// <summary>Fetch up to max inbox receipt messages from the known senders
    /// not yet recorded, newest first, and parse them.</summary>
    public static List<FetchedMail> FetchReceipts(MailSettings m, ICollection<string> seen, int days, int max) {
      var results = new List<FetchedMail>();
      using (Imap imap = Imap.Login(m)) {
        // EXAMINE opens read-only, so fetching never sets \Seen; MarkSeen needs SELECT to store
        // flags.
        imap.ExamineInbox();
        string since = DateTime.Today.AddDays(-days).ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var uids = new SortedSet<uint>();
        foreach (string sender in Senders)
          foreach (uint uid in imap.UidSearch("SINCE " + since + " FROM \"" + sender + "\""))
            uids.Add(uid);
        // UIDs ascend with arrival, so reversing gives newest first; the set also merges UIDs
        // found under several senders.
        foreach (uint uid in uids.Reverse()) {
          // Prefixing UidValidity keeps ids from a renumbered mailbox apart from recorded ones.
          string id = imap.UidValidity.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + uid.ToString(System.Globalization.CultureInfo.InvariantCulture);
          // Recorded messages are skipped before the max check, so they never use up the quota.
          if (seen.Contains(id)) continue;
          if (results.Count >= max) break;
          byte[] raw = imap.UidFetchRaw(uid);
          if (raw == null) continue;
          FetchedMail mail = MimeParse.Parse(raw);
          mail.Id = id;

          // Only messages from the senders' own addresses keep their attachments.
          string from = (mail.From ?? "").ToLowerInvariant();
          // Only the address in the last <...> counts, not a display name before it.
          int lt = from.LastIndexOf('<');
          if (lt >= 0) from = from.Substring(lt + 1);
          // The sender must end the domain, followed by '>', whitespace, a quote, a comma or the
          // end, so a longer domain that merely starts with it does not match.
          if (!Senders.Any(d => Regex.IsMatch(from, "@(?:[\\w-]+\\.)*" + Regex.Escape(d) + "(?=>|\\s|\"|,|$)")))
            mail.Attachments.Clear();
          results.Add(mail);
        }
      }
      return results;
    }

    /// <summary>Mark the given UidValidity:UID messages \Seen.</summary>
    public static int MarkSeen(MailSettings m, ICollection<string> ids) {
      if (ids == null || ids.Count == 0) return 0;
      using (Imap imap = Imap.Login(m)) {
        imap.SelectInbox();
        string prefix = imap.UidValidity.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":";
        var uids = new List<uint>();
        foreach (string id in ids) {
          // Ids from another UidValidity are ignored and not counted in the result.
          if (!id.StartsWith(prefix, StringComparison.Ordinal)) continue;
          uint uid;
          if (uint.TryParse(id.Substring(prefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uid))
            uids.Add(uid);
        }
        if (uids.Count > 0) imap.UidMarkSeen(uids);
        return uids.Count;
      }
    }

    /// <summary>TIN of a declaration: the DECLARHEAD TIN, otherwise taken from a declaration file name
    /// found in the Windows-1251 text.</summary>
    public static string TinOf(byte[] data) {
      string raw = System.Text.Encoding.GetEncoding(1251).GetString(data);
      if (raw.IndexOf("<DECLAR", StringComparison.Ordinal) >= 0) {
        try {
          var doc = new XmlDocument(); doc.XmlResolver = null;
          using (var xr = XmlReader.Create(new System.IO.MemoryStream(data), new XmlReaderSettings {
              DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) doc.Load(xr);
          var tin = doc.SelectSingleNode("/DECLAR/DECLARHEAD/TIN");
          if (tin != null && tin.InnerText.Trim().Length > 2) return tin.InnerText.Trim();
        } catch { /* fall through to file name */ }
      }
      // Fallback: a 10-digit TIN embedded in a declaration file name; the second pattern covers
      // the S-form name.
      var match = Regex.Match(raw, @"\d{4}(\d{10})[A-Z]\d{7}\d{17,}\.XML", RegexOptions.IgnoreCase);
      if (match.Success) return match.Groups[1].Value;
      match = Regex.Match(raw, @"(?<!\d)\d{5}(\d{10})S\d{7}\d{14}\.XML", RegexOptions.IgnoreCase);
      return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>Buyer TIN on a declaration: HTINBUY, read only when C_DOC is J12.</summary>
    public static string BuyerTinOf(byte[] data) {
      try {
        var doc = new XmlDocument(); doc.XmlResolver = null;
        using (var xr = XmlReader.Create(new System.IO.MemoryStream(data), new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) doc.Load(xr);
        var cdoc = doc.SelectSingleNode("/DECLAR/DECLARHEAD/C_DOC");
        if (cdoc == null || cdoc.InnerText.Trim() != "J12") return null;
        var htin = doc.SelectSingleNode("/DECLAR/DECLARBODY/HTINBUY");
        return htin != null && htin.InnerText.Trim().Length > 2 ? htin.InnerText.Trim() : null;
      } catch { return null; }
    }

    public static bool SameTin(string a, string b) {
      // Leading zeros are ignored, so "0012345678" matches "12345678"; null or empty never
      // matches.
      return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && a.TrimStart('0') == b.TrimStart('0');
    }

    /// <summary>The cleaned declaration XML(s) carried by one receipt message: the zip's XML entries, or the embedded one.</summary>
    public static List<byte[]> InnerXml(byte[] data) {
      var result = new List<byte[]>();
      if (data == null || data.Length < 4) return result;
      if (data[0] == 0x50 && data[1] == 0x4B && data[2] == 0x03 && data[3] == 0x04) {
        try {
          using (var zip = new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(data), System.IO.Compression.ZipArchiveMode.Read)) {
            int count = 0; long total = 0;
            foreach (var entry in zip.Entries) {
              if (++count > 200) break; // guard against archives with too many entries
              // Entry.Length comes from the archive header, so the read loop below enforces
              // MaxInner again on the actual bytes.
              if (!entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || entry.Length > MaxInner) continue; // declared size can lie
              // The total uses declared lengths; once it is exceeded, no later entries are read.
              total += entry.Length; if (total > MaxInnerTotal) break;
              using (var es = entry.Open()) using (var ms = new System.IO.MemoryStream()) {
                byte[] eb = new byte[81920]; int er; long got = 0;
                while ((er = es.Read(eb, 0, eb.Length)) > 0) { got += er; if (got > MaxInner) break; ms.Write(eb, 0, er); }
                // An entry that runs past MaxInner is dropped whole, never kept truncated.
                if (got > MaxInner) continue;
                byte[] xml = Embedded(ms.ToArray());
                if (xml != null) result.Add(xml);
              }
            }
          }
        } catch (System.IO.InvalidDataException) { /* not a zip after all; fall through */ }
        return result;
      }
      byte[] embedded = Embedded(data);
      if (embedded != null) result.Add(embedded);
      return result;
    }

    static byte[] Embedded(byte[] b) {
      // Latin-1 maps each byte to exactly one char, so string indices here equal byte offsets and
      // can be used directly in the Array.Copy below.
      string t = System.Text.Encoding.GetEncoding(28591).GetString(b);
      int start = t.IndexOf("<?xml", StringComparison.Ordinal);
      int decl = t.IndexOf("<DECLAR", StringComparison.Ordinal);
      // Starts at whichever of "<?xml" or "<DECLAR" comes first.
      if (start < 0 || (decl >= 0 && decl < start)) start = decl;
      int end = t.LastIndexOf("</DECLAR>", StringComparison.Ordinal);
      if (start < 0 || end < start) return null;
      int len = end + "</DECLAR>".Length - start;
      // A slice containing a NUL byte is rejected.
      if (Array.IndexOf(b, (byte)0, start, len) >= 0) return null;
      var x = new byte[len];
      Array.Copy(b, start, x, 0, len);
      return x;
    }

    /// <summary>Does a receipt message concern a company we hold? Looked at inside the message, not at its From header.</summary>
    public static bool InnerIsMine(byte[] data, string edrpou, string drfo) {
      foreach (byte[] x in InnerXml(data)) {
        string tin = TinOf(x), buyer = BuyerTinOf(x);
        if (SameTin(tin, edrpou) || SameTin(tin, drfo) || SameTin(buyer, edrpou) || SameTin(buyer, drfo)) return true;
      }
      return false;
    }
  }
}

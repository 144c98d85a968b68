/*
 * A modal dialog that fetches one or several record files from the server in the background and
 * parses their headers. It settles one payer and one recipient for all of them, then lists the
 * documents with their states and offers the stored keys that belong to that payer. The
 * constructor builds the controls and triggers LoadFiles on Shown; LoadFiles fills docs and hands
 * off to Fill on the UI thread, and Fill derives the payer, recipient, rows, key rows and status.
 * Ready recomputes whether sending is allowed after every check or password change. Send signs,
 * encrypts and mails each file in a background task, reporting progress through Ui, and stops at
 * the first failure; Finish then updates the rows and status. The flags busy, done and filling are
 * shared by the event handlers and guard the list and buttons during these phases.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Talvenix.Agent {
  // Подання документів: агент отримує файли записів із сервера, показує платника, період і адресата,
  // підписує їх ключами КЕП із локального сховища й надсилає через пошту компанії.
  public class SubmitForm : Form {
    /// <summary>
    /// Source of keys and mail settings, both looked up by server and workspace ID; Ready and Send
    /// re-read the mail settings each time instead of keeping the copy read in Fill.
    /// </summary>
    readonly Store store;
    readonly Connection conn;
    readonly SubmitRequest request;
    /// <summary>
    /// Callback invoked from Finish only when at least one document was sent, including after a
    /// partial failure; may be null.
    /// </summary>
    readonly Action changed;
    /// <summary>
    /// Shows loading progress first, then the summary built in Fill.
    /// </summary>
    readonly TextBox info = new TextBox {
      Multiline = true, ReadOnly = true, Dock = DockStyle.Top, Height = 118,
      ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
    readonly ListView list = new ListView {
      Dock = DockStyle.Top, Height = 190, View = View.Details, FullRowSelect = true,
      HideSelection = false, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    readonly TableLayoutPanel keysPanel = new TableLayoutPanel {
      Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 8, 0, 0) };
    readonly Label status = new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(740, 0),
      Padding = new Padding(0, 8, 0, 0) };
    readonly Button send = new Button { Text = "Підписати й надіслати", AutoSize = true, Enabled = false };
    readonly Button cancel = new Button { Text = "Скасувати", AutoSize = true, DialogResult = DialogResult.Cancel };
    /// <summary>
    /// One KeyRow per role from Iit.SignOrder that has a stored key, in that order; filled once by
    /// Fill.
    /// </summary>
    readonly List<KeyRow> rows = new List<KeyRow>();
    /// <summary>
    /// Added to the panel only when some payer-owned key still needs a password; Send applies it
    /// only to rows that are not already held open.
    /// </summary>
    readonly CheckBox remember = new CheckBox {
      AutoSize = true, Margin = new Padding(0, 6, 0, 0),
      Text = "Запамʼятати ключі до блокування Windows (не довше " + Iit.HoldHours + " год) — далі без паролів" };
    /// <summary>
    /// Null until LoadFiles finishes; Shown uses that to load only once, and Selected returns an
    /// empty list meanwhile.
    /// </summary>
    List<Doc> docs;         // файли всіх вибраних записів
    string payerTin;        // платник з файлів — КЕП мають належати йому
    Recipient recipient = Recipient.Dps; // адресат усіх документів
    /// <summary>
    /// done keeps Send disabled after a successful send; busy blocks closing and check changes
    /// while sending; filling silences the list handlers while code itself sets Checked.
    /// </summary>
    bool done, busy, filling;

    /// <summary>
    /// One downloaded file with its parsed header; Head is filled only after the name check passes,
    /// otherwise the files are cleared.
    /// </summary>
    class DocFile {
      public Platform.FileResponse Resp;
      public ReportHead Head;
    }
    /// <summary>
    /// One record ID: a package record has several files, otherwise one; Head and Resp are those of
    /// the first file and feed the row text and the journal call.
    /// </summary>
    class Doc {
      public long Id;
      public List<DocFile> Files = new List<DocFile>();
      public string Error;        // помилка завантаження — рядок не підписується, але рахується
      public string Alien;        // файл іншого платника
      public string Note;         // стан «✓ надіслано» / «✗ причина» поки триває надсилання
      public bool Sent;
      public ReportHead Head { get { return Files.Count > 0 ? Files[0].Head : null; } }
      public Platform.FileResponse Resp { get { return Files.Count > 0 ? Files[0].Resp : null; } }
      /// <summary>
      /// A locked document is never selected; Selected, DefaultChecked and the ItemCheck veto all
      /// rely on this.
      /// </summary>
      public bool Locked { get { return Error != null || Alien != null || Sent; } }
      public ListViewItem Item;
    }
    class KeyRow {
      public KepKey Key;
      public CheckBox Box;
      public TextBox Pass;
      public bool Mine;       // ключ платника з файла
      /// <summary>
      /// When set, no password is asked and Send passes a null password for this key.
      /// </summary>
      public DateTime? HeldUntil; // ключ уже відкрито — паролів не потрібно
    }

    /// <summary>
    /// Server states mapped to display text; "rejected" is shown but is not in Repeat, so such a
    /// document is still checked by default.
    /// </summary>
    static readonly Dictionary<string, string> StateNames = new Dictionary<string, string> {
      { "sent", "уже відправлено" }, { "delivered", "уже доставлено" }, { "accepted", "уже прийнято" },
      { "rejected", "відмовлено — можна подати знову" } };
    /// <summary>
    /// States treated as already submitted: DefaultChecked leaves them unchecked and the single
    /// dialog warns about them.
    /// </summary>
    static readonly string[] Repeat = { "sent", "delivered", "accepted" };

    public SubmitForm(Store store, Connection conn, SubmitRequest request, Action changed) {
      this.store = store; this.conn = conn; this.request = request; this.changed = changed;
      // Provisional title; Fill replaces it once the recipient is known.
      Text = (request.Batch ? "Надіслати пачкою — " : "Надіслати звіт — ")
        + (conn.WorkspaceName ?? "Компанія #" + conn.WorkspaceId);
      Font = SystemFonts.MessageBoxFont;
      AutoScaleMode = AutoScaleMode.Font;
      StartPosition = FormStartPosition.CenterScreen;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false; TopMost = true;
      ClientSize = new Size(780, 580);
      Padding = new Padding(12);

      // Checkboxes exist only in batch mode; in single mode Selected ignores Checked.
      list.CheckBoxes = request.Batch;
      list.Columns.Add("Документ", 170);
      list.Columns.Add("Дата", 85);
      list.Columns.Add("Покупець", 205);
      list.Columns.Add("Сума з ПДВ", 95, HorizontalAlignment.Right);
      list.Columns.Add("Стан", 180);
      // ItemCheck fires before the change, so setting NewValue back to CurrentValue cancels the
      // click; filling skips the veto so Fill and Finish can set locked rows themselves.
      list.ItemCheck += delegate(object s, ItemCheckEventArgs e) {
        if (filling) return;
        Doc d = list.Items[e.Index].Tag as Doc;
        if (busy || done || d == null || d.Locked) e.NewValue = e.CurrentValue; // готове й надіслане не знімають
      };
      // ItemChecked fires after the change, so Ready recounts the selection with the new value.
      list.ItemChecked += delegate { if (!filling) Ready(); };

      keysPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 480));
      keysPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
      FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
      buttons.Controls.Add(cancel);
      buttons.Controls.Add(send);
      Label signLabel = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 10, 0, 0),
        Text = "Підписи (пароль ключа агент не зберігає):" };
      // Top-docked controls added later are laid out nearer the top, so info ends up highest and
      // status lowest, with buttons at the bottom.
      Controls.Add(status);
      Controls.Add(keysPanel);
      Controls.Add(signLabel);
      Controls.Add(list);
      Controls.Add(info);
      Controls.Add(buttons);
      CancelButton = cancel;
      send.Click += delegate { Send(); };
      cancel.Click += delegate { Close(); };
      // Closing is refused while the background send runs, so its progress posts still find a live
      // form.
      FormClosing += delegate(object s, FormClosingEventArgs e) {
        if (busy) { e.Cancel = true; ShowStatus("Зачекайте — відправка ще триває.", true); }
      };
      info.Text = "Отримуємо " + (request.Batch ? "файли документів" : "файл звіту") + " з " + LocalServer.HostOf(conn.Server) + "…";
      // The docs check keeps a repeated Shown from starting a second load.
      Shown += delegate { if (docs == null) LoadFiles(); };
    }

    // Виклики приходять з фонових потоків; якщо форму вже закрито — мовчки пропускаємо.
    void Ui(Action a) {
      if (IsDisposed || !IsHandleCreated) return;
      try { BeginInvoke((Action)delegate { if (!IsDisposed) a(); }); } catch (InvalidOperationException) { }
    }

    void ShowStatus(string text, bool ok) {
      status.Text = text;
      // Green for success, red otherwise.
      status.ForeColor = ok ? Color.FromArgb(0x1B, 0x6E, 0x3A) : Color.FromArgb(0xB0, 0x20, 0x20);
    }

    // Файли документів отримуємо у фоні: пачка — кілька HTTP-викликів до сервера.
    void LoadFiles() {
      List<long> ids = request.Ids;
      string host = LocalServer.HostOf(conn.Server);
      Task.Run(async delegate {
        List<Doc> result = new List<Doc>();
        for (int k = 0; k < ids.Count; k++) {
          Doc doc = new Doc { Id = ids[k] };
          result.Add(doc);
          // Copied into a local so the posted delegate shows this iteration's number, not a later
          // k.
          int number = k + 1;
          if (ids.Count > 1) Ui(delegate { info.Text = "Отримуємо файли документів з " + host + "… " + number + " з " + ids.Count; });
          try {
            // Пакет — кілька файлів одного запису.
            if (request.Package) {
              List<string> names = await Platform.PackageFiles(conn.Server, conn.Token, request.ModelName, doc.Id).ConfigureAwait(false);
              // A package must list between 1 and 20 files; anything else turns the whole record
              // into a load error.
              if (names.Count == 0 || names.Count > 20)
                throw new PlatformException(400, "Незрозумілий склад пакета");
              for (int i = 0; i < names.Count; i++) {
                DocFile f = new DocFile();
                // Files are fetched by index 0..n-1; the returned names serve only to give the
                // count.
                f.Resp = await Platform.ReportFile(conn.Server, conn.Token, request.ModelName, doc.Id, i).ConfigureAwait(false);
                doc.Files.Add(f);
              }
            } else {
              DocFile f = new DocFile();
              // A null index requests the record's single file.
              f.Resp = await Platform.ReportFile(conn.Server, conn.Token, request.ModelName, doc.Id, null).ConfigureAwait(false);
              doc.Files.Add(f);
            }
            foreach (DocFile f in doc.Files) {
              // The name must be 1–64 word characters, dots or hyphens; it is later used as the
              // mail subject and attachment name.
              if (string.IsNullOrEmpty(f.Resp.FileName) || !System.Text.RegularExpressions.Regex.IsMatch(f.Resp.FileName, @"^[\w.-]{1,64}$"))
                throw new PlatformException(400, "Незрозуміле імʼя файла звіту");
              f.Head = ReportHead.Parse(f.Resp.Data, f.Resp.FileName);
            }
          } catch (Exception e) {
            // Clearing the files leaves Head and Resp null, so Row shows only "Документ #id" and
            // Fill leaves the record out of its ok list.
            doc.Files.Clear();
            // Only platform and XML messages are shown as they are; any other exception is shown
            // by its type name.
            doc.Error = e is PlatformException || e is System.Xml.XmlException ? e.Message : "помилка " + e.GetType().Name;
          }
        }
        return result;
      }).ContinueWith(delegate(Task<List<Doc>> t) {
        Ui(delegate {
          if (t.IsFaulted) {
            // Unwraps the AggregateException that the faulted task carries.
            Exception ex = t.Exception.InnerException ?? t.Exception;
            info.Text = "Файли не отримано: помилка " + ex.GetType().Name;
            ShowStatus("Подачу скасовано.", false);
            return;
          }
          docs = t.Result;
          Fill();
        });
      });
    }

    /// <summary>
    /// Drops null and empty values, groups equal ones and returns the largest group, with ties
    /// going to the value seen first because OrderByDescending is stable. Example: ["A","B","A",""]
    /// gives "A"; an empty input gives null.
    /// </summary>
    static string MostCommon(IEnumerable<string> values) {
      return values.Where(delegate(string x) { return !string.IsNullOrEmpty(x); })
        .GroupBy(delegate(string x) { return x; }).OrderByDescending(delegate(IGrouping<string, string> g) { return g.Count(); })
        .Select(delegate(IGrouping<string, string> g) { return g.Key; }).FirstOrDefault();
    }

    /// <summary>
    /// Locked is checked first, so d.Resp is read only for documents that still have files.
    /// </summary>
    bool DefaultChecked(Doc d) {  // галочка ставиться готовому до відправки і ще не відправленому; інше — на вибір
      return !d.Locked && d.Files.All(delegate(DocFile f) { return f.Resp.Problems == 0; }) && !Repeat.Contains(d.Resp.State);
    }

    /// <summary>
    /// Precedence: a sending note overrides everything, then load error, other payer, schema
    /// problems summed over all files, a known server state, and finally "ready".
    /// </summary>
    string StateText(Doc d) {
      if (d.Note != null) return d.Note;
      if (d.Error != null) return "✗ " + d.Error;
      if (d.Alien != null) return "✗ " + d.Alien + " — не підписуємо";
      int problems = d.Files.Sum(delegate(DocFile f) { return f.Resp.Problems; });
      if (problems > 0) return "помилки за схемою: " + problems;
      string state;
      if (d.Resp.State != null && StateNames.TryGetValue(d.Resp.State, out state)) return state;
      return "готово до відправки";
    }

    /// <summary>
    /// Rewrites all five columns from the document; it runs again whenever Note or Sent changes.
    /// </summary>
    void Row(Doc d) {
      ReportHead h = d.Head;
      ListViewItem it = d.Item;
      it.SubItems[0].Text = h == null ? "Документ #" + d.Id : h.ShortName() + (h.Number != null ? " № " + h.Number : "");
      it.SubItems[1].Text = h == null ? "" : ReportHead.Date(h.Filled) ?? "";
      it.SubItems[2].Text = h == null ? "" : h.Buyer ?? "—";
      it.SubItems[3].Text = h == null ? "" : h.Sum ?? "";
      it.SubItems[4].Text = StateText(d);
      // Red for errors and other payers, green once sent.
      it.ForeColor = d.Error != null || d.Alien != null ? Color.FromArgb(0xB0, 0x20, 0x20)
        : d.Sent ? Color.FromArgb(0x1B, 0x6E, 0x3A) : SystemColors.WindowText;
    }

    /// <summary>
    /// Order matters here: pick the payer, mark other-payer documents, take the recipient, mark
    /// other-recipient documents, then recompute ok so the summary uses only documents that can
    /// still go.
    /// </summary>
    void Fill() {
      List<KepKey> keys = store.GetKeys(conn.Server, conn.WorkspaceId);
      MailSettings mail = store.GetMail(conn.Server, conn.WorkspaceId);
      List<Doc> ok = docs.Where(delegate(Doc d) { return d.Error == null; }).ToList();
      // Платник пачки — той, чиї КЕП є у сховищі; між ними обирає більшість.
      payerTin = MostCommon(ok.Select(delegate(Doc d) { return d.Head.Tin; }).Where(delegate(string t) {
                   return keys.Any(delegate(KepKey k) { return k.Edrpou == t || k.Drfo == t; }); }))
              ?? MostCommon(ok.Select(delegate(Doc d) { return d.Head.Tin; }));
      foreach (Doc d in ok) {
        // A file with an empty TIN also counts as belonging to another payer.
        List<DocFile> alien = d.Files.Where(delegate(DocFile f) { return string.IsNullOrEmpty(f.Head.Tin) || f.Head.Tin != payerTin; }).ToList();
        if (alien.Count > 0) d.Alien = (request.Package ? "у пакеті файл іншого платника: " : "інший платник: ")
          + string.Join(", ", alien.Select(delegate(DocFile f) { return (request.Package ? f.Resp.FileName + " " : "") + "(" + (f.Head.Tin ?? "—") + ")"; }));
      }
      // Taken from the first loaded document, even one already marked as other payer.
      if (ok.Count > 0) recipient = Recipient.For(ok[0].Head.Code); // адресат — за першим документом
      foreach (Doc d in ok)
        if (d.Alien == null) {
          // Other-recipient documents get Error rather than Alien, so they drop out of ok on the
          // next line.
          List<DocFile> alien = d.Files.Where(delegate(DocFile f) { return Recipient.For(f.Head.Code) != recipient; }).ToList();
          if (alien.Count > 0) d.Error = "інший адресат (" + Recipient.For(alien[0].Head.Code).Of + "): "
            + string.Join(", ", alien.Select(delegate(DocFile f) { return f.Resp.FileName; }));
        }
      ok = ok.Where(delegate(Doc d) { return d.Error == null; }).ToList();
      Text = (request.Batch ? "Надіслати пачкою " : "Надіслати ") + recipient.To + " — "
        + (conn.WorkspaceName ?? "Компанія #" + conn.WorkspaceId);
      if (!request.Batch) send.Text = "Підписати й надіслати " + recipient.To;
      ReportHead head = ok.Count > 0 ? ok[0].Head : null;
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      if (head == null) sb.Append("Жоден файл не отримано.");
      else if (request.Batch) {
        // The count is docs.Count, which includes failed records, while the form list covers only
        // the remaining ok documents.
        sb.Append("Документи: ").Append(docs.Count).Append(" — ")
          .Append(string.Join(", ", ok.Select(delegate(Doc d) { return d.Head.FormName() + " (" + (d.Head.Code ?? "—") + ")"; }).Distinct().ToArray()));
        sb.Append("\r\nПеріод: ").Append(string.Join(", ", ok.Select(delegate(Doc d) { return d.Head.Period ?? "—"; }).Distinct().ToArray()));
        Doc companyDoc = ok.FirstOrDefault(delegate(Doc d) { return d.Head.Tin == payerTin; });
        sb.Append("\r\nПлатник у файлах: ").Append(companyDoc == null ? "—" : (companyDoc.Head.Name ?? "—"))
          .Append(", ЄДРПОУ/РНОКПП ").Append(payerTin ?? "—");
        sb.Append("\r\nКожен документ — окремим листом; паролі ключів — один раз на всю пачку.");
      } else {
        sb.Append("Документ: ").Append(head.FormName()).Append(" (").Append(head.Code ?? "—").Append(")");
        if (head.Number != null) sb.Append(" № ").Append(head.Number);
        if (head.Filled != null) sb.Append(" від ").Append(ReportHead.Date(head.Filled));
        sb.Append("\r\nПеріод: ").Append(head.Period ?? "—");
        sb.Append("\r\nПлатник у файлі: ").Append(head.Name ?? "—").Append(", ЄДРПОУ/РНОКПП ").Append(head.Tin ?? "—");
        // Safe to index because head being non-null means ok has at least one element.
        Doc d = ok[0];
        sb.Append("\r\nФайли: ").Append(string.Join(", ", d.Files.Select(delegate(DocFile f) { return f.Resp.FileName; }).ToArray()));
        if (d.Files.Count > 1) sb.Append(" (кожен — окремим листом)");
      }
      sb.Append("\r\nЗ пошти: ").Append(mail != null ? mail.Address : "— не налаштовано —");
      sb.Append("\r\nКому: ").Append(recipient.Name).Append(" ").Append(recipient.Address);
      sb.Append("\r\nДокументи взято з: ").Append(LocalServer.HostOf(conn.Server)).Append(" — підпис і відправка на цьому компʼютері");
      info.Text = sb.ToString();

      // Set while items are added and pre-checked, so the ItemCheck veto does not block locked
      // rows and Ready is not run for each item.
      filling = true;
      foreach (Doc d in docs) {
        ListViewItem it = new ListViewItem(new[] { "", "", "", "", "" });
        it.Tag = d;
        d.Item = it;
        Row(d);
        list.Items.Add(d.Item);
        if (request.Batch) d.Item.Checked = DefaultChecked(d);
      }
      filling = false;

      // Only the first stored key of each role gets a row.
      foreach (string role in Iit.SignOrder) {
        KepKey key = keys.FirstOrDefault(delegate(KepKey x) { return x.Role == role; });
        if (key == null) continue;
        // Only keys whose Edrpou or Drfo equals the payer can be checked; the others are shown
        // disabled with their own Edrpou.
        bool mine = payerTin != null && (key.Edrpou == payerTin || key.Drfo == payerTin);
        // The held-open time is queried only for the payer's keys, scoped by server and workspace.
        DateTime? until = mine ? Iit.HeldUntil(Iit.ScopeOf(conn.Server, conn.WorkspaceId), key.Key) : null;
        CheckBox box = new CheckBox { AutoSize = true, Checked = mine, Enabled = mine, Margin = new Padding(0, 6, 0, 0),
          Text = KeysForm.RoleName(role) + " — " + (key.Owner ?? "—") + (mine ? "" : " (інший ЄДРПОУ: " + (key.Edrpou ?? "—") + ")")
            + (until.HasValue ? " — ключ відкрито до " + until.Value.ToString("HH:mm") : "") };
        TextBox pass = new TextBox { UseSystemPasswordChar = true, Width = 220, Enabled = mine && until == null };
        // The password box stays usable only when its key is checked, enabled and not already held
        // open.
        box.CheckedChanged += delegate { pass.Enabled = box.Checked && box.Enabled && until == null; Ready(); };
        pass.TextChanged += delegate { Ready(); };
        keysPanel.Controls.Add(box);
        keysPanel.Controls.Add(pass);
        rows.Add(new KeyRow { Key = key, Box = box, Pass = pass, Mine = mine, HeldUntil = until });
      }
      if (rows.Any(delegate(KeyRow r) { return r.Mine && r.HeldUntil == null; })) {
        keysPanel.Controls.Add(remember);
        keysPanel.SetColumnSpan(remember, 2);
      }

      Doc single = request.Batch ? null : docs[0]; // на поодинокому діалозі стани привертають увагу, у списку пачки — ні
      if (head == null) ShowStatus("Подачу скасовано: файл не отримано.", false);
      else if (single != null && single.Locked) {
        foreach (KeyRow r in rows) { r.Box.Enabled = false; r.Box.Checked = false; r.Pass.Enabled = false; }
        ShowStatus("Звіт не підписано: " + (single.Alien ?? single.Error) + ".", false);
      }
      else if (mail == null || string.IsNullOrEmpty(mail.Password)) ShowStatus("Спершу налаштуйте пошту для звітності цієї компанії (меню агента).", false);
      else if (rows.Count == 0) ShowStatus("Спершу додайте ключі КЕП цієї компанії (меню агента).", false);
      else if (!rows.Any(delegate(KeyRow r) { return r.Mine; })) ShowStatus("Жоден ключ не належить платнику з файла (" + (payerTin ?? "—") +
        ") — звіт іншої компанії агент не підписує.", false);
      else if (request.Batch) {
        // Counts every unchecked row: failed, other payer, already-submitted states and documents
        // with schema errors.
        int skip = docs.Count(delegate(Doc d) { return !d.Item.Checked; });
        ShowStatus("Перевірте позначені документи" + PassHint() + (skip > 0
          ? " Не позначено: " + skip + " (уже відправлені, з помилками чи іншого платника — стан у списку)." : ""), true);
      }
      else {
        System.Text.StringBuilder w = new System.Text.StringBuilder();
        string state;
        // Warns only for states in Repeat; a rejected document gets no warning.
        if (single.Resp.State != null && Repeat.Contains(single.Resp.State) && StateNames.TryGetValue(single.Resp.State, out state))
          w.Append(" Увага: документ ").Append(state).Append(".");
        int problems = single.Files.Sum(delegate(DocFile f) { return f.Resp.Problems; });
        if (problems > 0) w.Append(" Увага: у файлі помилок за схемою: ").Append(problems).Append(" — так його не приймуть.");
        // The status is green only when no warning was added.
        ShowStatus("Перевірте документ" + PassHint() + w, w.Length == 0);
      }
      Ready();
    }

    /// <summary>
    /// Asks for passwords only if some payer key is not already held open.
    /// </summary>
    string PassHint() {
      return rows.Any(delegate(KeyRow r) { return r.Mine && r.HeldUntil == null; }) ? " і введіть паролі ключів." : " — ключі відкриті до блокування Windows, паролі не потрібні.";
    }

    // Подаються лише свої документи без помилок: чужий платник, помилка, надіслане — не підписуються.
    List<Doc> Selected() {
      if (docs == null) return new List<Doc>();
      return docs.Where(delegate(Doc d) { return !d.Locked && (!request.Batch || d.Item.Checked); }).ToList();
    }

    /// <summary>
    /// Send is enabled only when not done or busy, at least one document is selected, mail has a
    /// password, some active key has role director or seal, and every active key is held open or
    /// has a password typed. Example: a held director key plus a checked accountant key with an
    /// empty password keeps it disabled.
    /// </summary>
    void Ready() {
      List<KeyRow> on = rows.Where(delegate(KeyRow r) { return r.Box.Checked && r.Box.Enabled; }).ToList();
      MailSettings mail = store.GetMail(conn.Server, conn.WorkspaceId);
      List<Doc> sel = Selected();
      if (request.Batch) send.Text = "Підписати й надіслати (" + sel.Count + ")";
      send.Enabled = !done && !busy && sel.Count > 0 && mail != null && !string.IsNullOrEmpty(mail.Password)
        && on.Any(delegate(KeyRow r) { return r.Key.Role == "director" || r.Key.Role == "seal"; })
        && on.All(delegate(KeyRow r) { return r.HeldUntil != null || r.Pass.Text.Length > 0; });
    }

    void Busy(bool on) {
      busy = on;
      UseWaitCursor = on;
      cancel.Enabled = !on;
      // Re-derives key control states from Mine and HeldUntil, so keys of other payers stay
      // disabled after sending ends.
      foreach (KeyRow r in rows) { r.Box.Enabled = !on && r.Mine; r.Pass.Enabled = !on && r.Mine && r.Box.Checked && r.HeldUntil == null; }
      remember.Enabled = !on;
      Ready();
    }

    // Підпис, шифрування й відправка йдуть у фоні, форма лишається живою. Кожен файл — окремим листом.
    void Send() {
      List<Doc> sel = Selected();
      MailSettings mail = store.GetMail(conn.Server, conn.WorkspaceId);
      // Held keys get a null password; Remember is requested only for keys not yet held.
      List<Iit.RoleKey> chosen = rows.Where(delegate(KeyRow r) { return r.Box.Checked && r.Box.Enabled; })
        .Select(delegate(KeyRow r) { return new Iit.RoleKey { Role = r.Key.Role, Key = r.Key.Key,
          Password = r.HeldUntil != null ? null : r.Pass.Text, Scope = Iit.ScopeOf(conn.Server, conn.WorkspaceId),
          Remember = remember.Checked && r.HeldUntil == null }; }).ToList();
      // The typed passwords are cleared from the boxes as soon as they are copied.
      foreach (KeyRow r in rows) r.Pass.Text = "";
      Busy(true);
      // Finish clears these placeholder notes on documents that were not sent.
      foreach (Doc d in sel) { d.Note = "чекає…"; Row(d); }
      ShowStatus("Зчитуємо ключі…", true);
      string tin = payerTin;
      bool batch = request.Batch;
      Recipient to = recipient;
      Task.Run(delegate {
        // The recipient certificate is obtained once for the whole batch.
        byte[] cert = to.EncryptCert();
        Iit.Session session;
        // Passwords are dropped from the RoleKey objects whether Open succeeds or throws; a throw
        // faults the task and Finish reports that nothing was sent.
        try { session = Iit.Session.Open(chosen, tin); }
        finally { foreach (Iit.RoleKey rk in chosen) rk.Password = null; }
        int logErrors = 0;
        using (session) {
          Ui(delegate { ShowStatus("Підписуємо, шифруємо й надсилаємо…", true); });
          // One mail session serves every document and file.
          using (Smtp.Session mailSession = Smtp.Session.Open(mail)) {
            foreach (Doc d in sel) {
              // Copied so each posted delegate refers to this document.
              Doc doc = d;
              Ui(delegate { doc.Note = "підписуємо й надсилаємо…"; Row(doc); });
              try {
                foreach (DocFile f in doc.Files) {
                  // The recipient is checked again per file before anything is signed.
                  if (Recipient.For(f.Head.Code) != to) throw new KepException("sign", "Файл " + f.Resp.FileName + " — для іншого адресата", 0);
                  byte[] p7s = session.Protect(f.Resp.Data, f.Resp.FileName, f.Head.Tin, mail.Address, cert);
                  MailMessageData msg = new MailMessageData {
                    From = mail.Address, To = to.Address, Subject = f.Resp.FileName,
                    Text = "Звітність " + (f.Head.Name ?? "") + " (" + f.Head.Tin + "): " + f.Resp.FileName + ". Надіслано Talvenix Агентом." };
                  msg.Attachments.Add(new KeyValuePair<string, byte[]>(f.Resp.FileName, p7s));
                  mailSession.Send(msg);
                }
              } catch (Exception e) {
                string why = e is KepException || e is MailException ? e.Message : "помилка: " + e.Message;
                Ui(delegate { doc.Note = "✗ " + why; Row(doc); });
                // Rethrowing ends the loop and faults the task; documents already sent keep Sent,
                // and this document keeps its failure note.
                throw;  // решту пачки не надсилаємо
              }
              // Set only after all files of the document went out, so a package that fails midway
              // stays unsent.
              doc.Sent = true;
              string journal = null;
              // The journal entry uses the first file's name and code; the call is waited on
              // synchronously because this runs on a pool thread.
              try {
                // Any failure is absorbed here: this document's mail has already gone, so the batch
                // goes on.
                Platform.ReportSent(conn.Server, conn.Token, request.ModelName, doc.Id, doc.Resp.FileName, doc.Head.Code, mail.Address, to.Address).GetAwaiter().GetResult();
              } catch (Exception e) {
                // Лист уже пішов — помилку журналу лише показуємо в рядку.
                journal = e.Message;
                logErrors++;
              }
              Ui(delegate { doc.Note = journal == null ? "✓ надіслано" : "✓ надіслано; журнал не оновлено: " + journal; Row(doc); });
            }
          }
        }
        // The number of journal failures becomes the task result read by Finish.
        return logErrors;
      }).ContinueWith(delegate(Task<int> t) { Ui(delegate { Finish(t, sel, mail, batch); }); });
    }

    /// <summary>
    /// Runs on the UI thread; the sent list comes from the Sent flags set during the background
    /// send.
    /// </summary>
    void Finish(Task<int> t, List<Doc> sel, MailSettings mail, bool batch) {
      List<Doc> sent = sel.Where(delegate(Doc d) { return d.Sent; }).ToList();
      foreach (Doc d in sel.Where(delegate(Doc x) { return !x.Sent; })) { // НЕ надіслані — зняти маркер «чекає/надсилаємо»
        // Only the placeholder notes are cleared; a "✗" failure note stays visible.
        if (d.Note == "чекає…" || d.Note == "підписуємо й надсилаємо…") d.Note = null;
        Row(d);
      }
      filling = true;
      // Sent rows are locked, so filling is needed to get past the ItemCheck veto when unchecking
      // them.
      foreach (Doc d in sent) if (batch) d.Item.Checked = false;
      filling = false;
      if (sent.Count > 0 && changed != null) changed();
      if (t.IsFaulted) {
        Exception e = t.Exception.InnerException ?? t.Exception;
        string why = e is KepException || e is MailException || e is PlatformException ? e.Message : "Помилка: " + e.Message;
        ShowStatus("✗ " + why + "\n" + (sent.Count == 0
          ? "Нічого не надіслано" + (e is MailException ? " (або надіслано не все — перевірте «Надіслані» в пошті)" : "") + "."
          : "Надіслано " + sent.Count + " з " + sel.Count + ", решту — ні (стан у списку). Виправте причину й надішліть решту ще раз."), false);
        // done stays false so the rest can be retried; sent documents are now locked and drop out
        // of the selection.
        Busy(false);
        return;
      }
      // done keeps Send disabled, and the cancel button turns into a close button.
      done = true;
      Busy(false);
      cancel.Text = "Закрити";
      int logErrors = t.Result;
      // A batch reports a document count, a single send lists the file names.
      ShowStatus("✓ Надіслано " + recipient.To + " з " + mail.Address + ": "
        + (batch ? sent.Count + " док." : string.Join(", ", sent.SelectMany(delegate(Doc d) { return d.Files; }).Select(delegate(DocFile f) { return f.Resp.FileName; }).ToArray())) + ".\n"
        + (logErrors == 0 ? "У журналі відправлень — «Відправлено». Квитанції " + recipient.Of + " прийдуть на цю пошту."
          : "⚠ Журнал на сервері не оновлено для " + logErrors + " док. — причина у списку."), true);
    }
  }
}

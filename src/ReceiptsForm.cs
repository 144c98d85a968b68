/*
 * Fetches tax-authority and statistics-office mail from the last 60 days, decrypts each attachment
 * with a chosen seal or director key, keeps those signed by the authority that concern this
 * company, and posts them to the platform in size-limited batches. The constructor builds the
 * layout and disables the run button when no suitable key or mail password exists. Run takes the
 * key, password and options on the UI thread, then does the mail, decryption and posting work in a
 * background task. Results come back through BeginInvoke, where rows are shown and processed
 * message ids are recorded. ShowHeld switches between asking for a password and showing that the
 * selected key is already open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Talvenix.Agent
{
    /// <summary>
    /// Отримати квитанції ДПС і Держстату з пошти за останні 60 днів.
    /// Квитанція ДПС зашифрована на ключ, яким шифрували звіт, — тому вікно бере саме його
    /// (печатку чи керівника) й пароль; він не зберігається.
    /// </summary>
    public class ReceiptsForm : Form
    {
        private readonly Store store;
        private readonly Connection conn;
        /// <summary>
        /// Callback invoked after a successful run; may be null.
        /// </summary>
        private readonly Action changed;

        /// <summary>
        /// Holds only seal and director keys, in the same order as the keyBox items, so
        /// keyBox.SelectedIndex indexes this list directly.
        /// </summary>
        private List<KepKey> keys;
        private readonly ComboBox keyBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        private readonly TextBox pass = new TextBox { UseSystemPasswordChar = true, Width = 300 };
        private readonly CheckBox remember = new CheckBox
        {
            AutoSize = true,
            Text = "Запамʼятати ключ до блокування Windows (не довше " + Iit.HoldHours + " год)",
        };
        private readonly CheckBox again = new CheckBox { AutoSize = true, Text = "Перечитати й уже оброблені листи (за 60 днів)" };
        private readonly CheckBox markRead = new CheckBox { AutoSize = true, Text = "Позначати оброблені листи ДПС і Держстату прочитаними" };
        private readonly Label heldNote = new Label { AutoSize = true, ForeColor = Color.FromArgb(27, 110, 58), Margin = new Padding(0, 4, 0, 0) };
        private readonly Button run = new Button { Text = "Отримати", AutoSize = true };
        private readonly Button close = new Button { Text = "Закрити", AutoSize = true, DialogResult = DialogResult.Cancel };
        private readonly Label status = new Label
        {
            Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(620, 0),
            Padding = new Padding(0, 8, 0, 0),
        };
        private readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

        public ReceiptsForm(Store store, Connection conn, Action changed)
        {
            this.store = store;
            this.conn = conn;
            this.changed = changed;

            // Falls back to the workspace id when no name is known.
            var title = conn.WorkspaceName ?? ("Компанія #" + conn.WorkspaceId);
            Text = "Отримати з ДПС і Держстату — " + title;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(660, 440);
            Padding = new Padding(12);

            // May be null; the note shows a dash then, and the run button is disabled further
            // down.
            var mail = store.GetMail(conn.Server, conn.WorkspaceId);
            var note = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(630, 0),
                Padding = new Padding(0, 0, 0, 8),
                Text = "Агент перевірить пошту " + (mail != null ? mail.Address : "—")
                     + " за останні 60 днів: листи «Єдиного вікна» ДПС — квитанції, витяги з ЄРПН і податкові накладні постачальників (на запит до ЄРПН), а також квитанції Держстату. "
                     + "Квитанції ДПС зашифровані на ключ, яким шифрували звіт, — потрібен його пароль (агент пароль не зберігає; ключ можна лишити відкритим до блокування Windows). "
                     + "Лише файли з підписом ДПС чи Держстату і для цієї компанії (накладні — де вона покупець) підуть на " + LocalServer.HostOf(conn.Server) + ".",
            };

            // Seal keys sort before director keys, so the default selection at index 0 is a seal
            // whenever one exists.
            keys = store.GetKeys(conn.Server, conn.WorkspaceId)
                .Where(k => k.Role == "seal" || k.Role == "director")
                .OrderBy(k => k.Role == "seal" ? 0 : 1).ToList();
            foreach (var k in keys) keyBox.Items.Add(KeysForm.RoleName(k.Role) + " — " + (k.Owner ?? "—"));
            if (keyBox.Items.Count > 0) keyBox.SelectedIndex = 0;

            var keyRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            keyRow.Controls.Add(new Label { Text = "Ключ шифрування:", AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            keyRow.Controls.Add(keyBox);
            keyRow.Controls.Add(new Label { Text = "Пароль ключа:", AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            keyRow.Controls.Add(pass);
            // Empty label fills the first column of the two-column table, so the option panel
            // lands under the password box.
            keyRow.Controls.Add(new Label { AutoSize = true });
            var optBox = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
            optBox.Controls.Add(remember);
            optBox.Controls.Add(heldNote);
            optBox.Controls.Add(again);
            optBox.Controls.Add(markRead);
            markRead.Checked = store.MarkReceiptsRead;
            // The mark-as-read choice is written to the store as soon as it changes, not when a
            // run starts.
            markRead.CheckedChanged += (s, e) => store.MarkReceiptsRead = markRead.Checked;
            keyRow.Controls.Add(optBox);

            list.Columns.Add("Квитанція", 260);
            list.Columns.Add("Документ", 160);
            list.Columns.Add("Стан", 200);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
            };
            buttons.Controls.Add(close);
            buttons.Controls.Add(run);

            // The fill list is added first so the top- and bottom-docked controls added after it
            // take their edges before it gets the remaining space.
            Controls.Add(list);
            Controls.Add(status);
            Controls.Add(keyRow);
            Controls.Add(note);
            Controls.Add(buttons);
            CancelButton = close;
            AcceptButton = run;

            close.Click += (s, e) => Close();
            run.Click += (s, e) => Run();
            keyBox.SelectedIndexChanged += (s, e) => ShowHeld();

            // Sets the initial password and remember state for the key preselected above.
            ShowHeld();
            if (keys.Count == 0)
            {
                // Besides blocking the action, this keeps Run from indexing an empty keys list.
                run.Enabled = false;
                ShowStatus("Немає ключа печатки чи керівника — додайте його у вікні «КЕП для звітності».", false);
            }
            else if (mail == null || string.IsNullOrEmpty(mail.Password))
            {
                run.Enabled = false;
                ShowStatus("Спершу налаштуйте пошту для звітності.", false);
            }
        }

        private void ShowStatus(string text, bool ok)
        {
            status.Text = text;
            // Green for progress or success, red for problems.
            status.ForeColor = ok ? Color.FromArgb(27, 110, 58) : Color.FromArgb(176, 32, 32);
        }

        /// <summary>Якщо ключ вибраної ролі вже відкритий до блокування Windows, пароль не потрібен.</summary>
        private void ShowHeld()
        {
            // Held is a nullable time; it stays null when there are no keys or nothing is
            // selected, which enables the password box.
            var held = keys.Count > 0 && keyBox.SelectedIndex >= 0
                ? Iit.HeldUntil(Iit.ScopeOf(conn.Server, conn.WorkspaceId), keys[keyBox.SelectedIndex].Key)
                : null;
            pass.Enabled = held == null;
            // Remember is hidden for a held key because no password is entered to keep.
            remember.Visible = held == null;
            heldNote.Visible = held != null;
            heldNote.Text = held != null
                ? "Ключ відкрито до " + held.Value.ToString("HH:mm") + " — пароль не потрібен."
                : "";
        }

        private void Row(string name, string doc, string state)
        {
            list.Items.Add(new ListViewItem(new[] { name, doc, state }));
        }

        private void Run()
        {
            // Relies on run being disabled when keys is empty and on index 0 being selected in the
            // constructor.
            var key = keys[keyBox.SelectedIndex];
            var scope = Iit.ScopeOf(conn.Server, conn.WorkspaceId);
            // The hold is checked again at click time instead of trusting the state ShowHeld last
            // displayed.
            var held = Iit.HeldUntil(scope, key.Key) != null;
            if (held == false && pass.Text.Length == 0)
            {
                ShowStatus("Введіть пароль ключа.", false);
                return;
            }
            // A held key is passed with a null password. Keep is only set when a password was
            // actually typed.
            var password = held ? null : pass.Text;
            var keep = remember.Checked && held == false;
            // The password box is cleared before the background work starts, whatever the outcome.
            pass.Text = "";
            run.Enabled = false;
            UseWaitCursor = true;
            list.Items.Clear();
            ShowStatus("Перевіряємо пошту…", true);

            var mail = store.GetMail(conn.Server, conn.WorkspaceId);
            // With the re-read option checked, the empty set makes every mail in the window count
            // as new.
            var seen = again.Checked ? new HashSet<string>() : store.SeenReceipts(conn.Server, conn.WorkspaceId);
            // Options are read here on the UI thread because the task below must not touch
            // controls.
            bool doMark = markRead.Checked;

            Task.Run(() =>
            {
                var rows = new List<string[]>();
                var seenNow = new List<string>();
                int found = 0, posted = 0, matched = 0;
                string markNote = null;
                var read = new List<string>();
                try
                {
                    var parts = ReceiptMail.FetchReceipts(mail, seen, 60, 100);
                    found = parts.Count;
                    var decoded = new List<Dictionary<string, object>>();
                    var toMark = new List<string>();
                    foreach (var mp in parts)
                    {
                        // Any attachment that fails to decode clears this flag, so the whole mail
                        // is neither recorded nor marked and comes back next time.
                        bool mailReadable = true;
                        bool mailHasLetter = false;
                        foreach (var at in mp.Attachments)
                        {
                            Iit.Receipt rr;
                            try
                            {
                                rr = Iit.Unprotect(at.Data, new Iit.RoleKey
                                {
                                    Role = key.Role, Key = key.Key, Password = password,
                                    Scope = scope, Remember = keep,
                                });
                            }
                            catch (KepException e)
                            {
                                // Key errors, such as a wrong password, abort the whole run
                                // through the faulted path. Other decode errors only add a row for
                                // that attachment.
                                if (e.Kind == "key") throw;
                                mailReadable = false;
                                rows.Add(new[] { at.Name, "—", "не розібрано: " + e.Message });
                                continue;
                            }
                            if (rr.FromAuthority == false)
                            {
                                rows.Add(new[] { at.Name, "—", "без підпису ДПС чи Держстату — пропущено" });
                                continue;
                            }
                            // Set before the ownership check, so a mail with an authority-signed
                            // attachment for another payer still counts as having a letter.
                            mailHasLetter = true;
                            // квитанції — для платника; витяги з ЄРПН і податкові накладні — для покупця;
                            // інакше дивимось, що лежить усередині
                            var tin = ReceiptMail.TinOf(rr.Data);
                            // If a taxpayer number is found, it must match the key's EDRPOU or
                            // DRFO. Without one, the attachment counts as ours only if it was
                            // decrypted.
                            bool mine = tin != null
                                ? ReceiptMail.SameTin(tin, key.Edrpou) || ReceiptMail.SameTin(tin, key.Drfo)
                                : rr.Decrypted;
                            // Buyer matching is tried only when a number was found and did not
                            // match, covering extracts and supplier invoices where this company is
                            // the buyer.
                            if (mine == false && tin != null)
                            {
                                var buyer = ReceiptMail.BuyerTinOf(rr.Data);
                                mine = buyer != null && (ReceiptMail.SameTin(buyer, key.Edrpou) || ReceiptMail.SameTin(buyer, key.Drfo));
                            }
                            if (mine == false)
                                mine = ReceiptMail.InnerIsMine(rr.Data, key.Edrpou, key.Drfo);
                            if (mine == false)
                            {
                                rows.Add(new[] { at.Name, "—", "інший платник — пропущено" });
                                continue;
                            }
                            // Data carries the decoded content and raw the original attachment,
                            // both as Base64.
                            decoded.Add(new Dictionary<string, object>
                            {
                                { "name", at.Name }, { "data", Convert.ToBase64String(rr.Data) },
                                { "raw", Convert.ToBase64String(at.Data) }, { "number", rr.Number },
                            });
                        }
                        // Read collects every fully decodable mail, including ones with no
                        // authority signature. SeenNow is limited to those with at least one
                        // authority-signed attachment.
                        if (mailReadable) toMark.Add(mp.Id);
                        if (mailReadable && mailHasLetter) seenNow.Add(mp.Id);
                    }
                    // At most 20 items or about 8 MiB (8L << 20 = 8,388,608) per request,
                    // whichever limit is reached first.
                    foreach (var batch in Chunks(decoded, 20, 8L << 20))
                    {
                        // Blocking on the result is done on the background thread, so the UI stays
                        // responsive.
                        var r = Platform.PostReceipts(conn.Server, conn.Token, batch)
                            .GetAwaiter().GetResult();
                        foreach (var item in Json.List(r, "results"))
                        {
                            bool ok = Json.Bool(item, "matched");
                            if (ok) matched++;
                            // Posted counts every returned result. Matched counts only those the
                            // platform attached to a document.
                            posted++;
                            // For a match, the state is the returned status, plus a note when
                            // fields changed or an extract count is present. Otherwise it is the
                            // server error or a not-found message.
                            rows.Add(new[]
                            {
                                Json.Str(item, "name"),
                                ok ? (Json.Str(item, "label") ?? "документ") : "—",
                                ok
                                    ? Json.Str(item, "status")
                                        + ((Json.List(item, "fields").Any() || Json.Strings(item, "fields").Any())
                                            ? ", документ оновлено" : "")
                                        + (Json.Str(item, "vytiah") != null
                                            ? ", у витягу документів: " + Json.Long(item, "vytiah") : "")
                                    : (Json.Str(item, "error") ?? "не знайдено подання"),
                            });
                        }
                    }
                    // Filled only after every batch posted; a failed post faults the task before
                    // this point, so nothing is recorded as seen.
                    read.AddRange(toMark);
                    // A marking failure becomes a note in the summary instead of failing the run.
                    if (doMark && seenNow.Count > 0)
                    {
                        // Лише оброблені листи ДПС і Держстату (з перевіреним підписом); усе інше
                        // лишається непрочитаним.
                        try { markNote = "позначено прочитаними: " + ReceiptMail.MarkSeen(mail, seenNow); }
                        catch (MailException e) { markNote = "⚠ не вдалося позначити прочитаними: " + e.Message; }
                    }
                }
                finally
                {
                    // Runs on success and on failure alike.
                    password = null;
                }
                // Items: rows, ids to record, mails found, results posted, matched count, and the
                // marking note or null.
                return Tuple.Create(rows, read, found, posted, matched, markNote);
            }).ContinueWith(t =>
            {
                // Checked again inside the delegate because the form can close between scheduling
                // and running it.
                if (IsDisposed) return;
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed) return;
                    UseWaitCursor = false;
                    run.Enabled = true;
                    // Refreshed so the password and remember controls reflect the key's hold state
                    // after the run.
                    ShowHeld();
                    if (t.IsFaulted)
                    {
                        // Unwraps the AggregateException from the task to reach the original
                        // error.
                        var ex = t.Exception.InnerException ?? t.Exception;
                        // Errors from keys, mail or the platform are shown as they are; anything
                        // else gets a generic prefix.
                        ShowStatus("✗ " + (ex is KepException || ex is MailException || ex is PlatformException
                            ? ex.Message : "Помилка: " + ex.Message), false);
                        return;
                    }
                    var res = t.Result;
                    foreach (var row in res.Item1) Row(row[0], row[1], row[2]);
                    // Message ids are stored only on success, so a failed run rereads the same
                    // mail.
                    store.AddSeenReceipts(conn.Server, conn.WorkspaceId, res.Item2);
                    ShowStatus("Листів ДПС і Держстату: " + res.Item3 +
                               "; передано (квитанції, витяги, накладні): " + res.Item4 +
                               "; лягло в документи: " + res.Item5 + (res.Item6 != null ? "; " + res.Item6 : "") + ".", true);
                    // Tells the caller that documents may have changed.
                    if (changed != null) changed();
                }));
            });
        }

        /// <summary>
        /// Splits items into batches bounded by count and approximate size, keeping their order.
        /// </summary>
        private static IEnumerable<List<Dictionary<string, object>>> Chunks(
            List<Dictionary<string, object>> all, int count, long maxBytes)
        {
            var batch = new List<Dictionary<string, object>>();
            long size = 0;
            foreach (var item in all)
            {
                // Both Base64 strings are ASCII, so their character counts approximate bytes; 256
                // adds room for name, number and JSON overhead.
                long s = ((string)item["data"]).Length + ((string)item["raw"]).Length + 256;
                // A batch is flushed before adding an item only when it is non-empty, so an item
                // larger than the size limit still goes out alone. Example with 3 MiB items and an
                // 8 MiB limit: 3 plus 3 is 6 and fits, the third would make 9, so two items are
                // sent and the third starts a new batch.
                if (batch.Count > 0 && (batch.Count >= count || size + s > maxBytes))
                {
                    yield return batch;
                    batch = new List<Dictionary<string, object>>();
                    size = 0;
                }
                batch.Add(item);
                size += s;
            }
            // Sends the last, partly filled batch; an empty input yields no batches.
            if (batch.Count > 0) yield return batch;
        }
    }
}

/*
 * Shows a modal window for one server and workspace pair that lists its stored signing keys and
 * lets the user add, check or remove one. Adding reads a key file of at most 1 MiB, asks for a
 * role and password in a small dialog, runs Iit.Inspect on a worker task, then goes back to the UI
 * thread with BeginInvoke to confirm and save a KepKey. Checking runs Iit.SelfTest the same way
 * and updates CheckedAt and ValidTo. After each change the changed callback runs, then Fill
 * rebuilds the list and the library banner from Iit.Status, and Buttons sets which actions are
 * enabled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Talvenix.Agent
{
    /// <summary>
    /// The per-company KEP key manager: director / accountant / seal, each encrypted with Windows DPAPI,
    /// each copy kept only on this computer. The password is NEVER stored — every signing asks for it.
    /// </summary>
    public class KeysForm : Form
    {
        /// <summary>
        /// The order here sets the sort order of the list in Fill and the order of the role combo
        /// box, and the combo index maps back to a role through it; these strings are what
        /// KepKey.Role holds.
        /// </summary>
        public static readonly string[] Roles = { "director", "accountant", "seal" };

        private readonly Store store;
        private readonly Connection conn;
        /// <summary>
        /// Callback run after every add, check or remove that writes to the store; it may be null.
        /// </summary>
        private readonly Action changed;
        private readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly Label libState = new Label { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(640, 0), Padding = new Padding(0, 0, 0, 8) };
        private readonly Label result = new Label { Dock = DockStyle.Bottom, AutoSize = true, MaximumSize = new Size(640, 0), Padding = new Padding(0, 8, 0, 0) };
        private readonly Button add = new Button { Text = "Додати ключ…", AutoSize = true };
        private readonly Button check = new Button { Text = "Перевірити ключ…", AutoSize = true };
        private readonly Button remove = new Button { Text = "Прибрати", AutoSize = true };
        private readonly Button install = new Button { Text = "Сторінка завантаження ІІТ", AutoSize = true };
        private readonly Button close = new Button { Text = "Закрити", AutoSize = true, DialogResult = DialogResult.Cancel };

        public KeysForm(Store store, Connection conn, Action changed)
        {
            this.store = store; this.conn = conn; this.changed = changed;
            // With no workspace name the title falls back to the id, so id 7 gives "Компанія #7".
            var scope = conn.WorkspaceName ?? ("Компанія #" + conn.WorkspaceId);
            Text = "КЕП для звітності — " + scope;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(680, 400);
            Padding = new Padding(12);

            var intro = new Label
            {
                Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(640, 0), Padding = new Padding(0, 0, 0, 8),
                Text = "Компанія «" + scope + "» (" + LocalServer.HostOf(conn.Server) + ").\n" +
                       "Ключі, якими агент підписуватиме звіти й податкові накладні: керівник, бухгалтер, печатка (що є). " +
                       "Копія файла ключа зберігається лише на цьому компʼютері, зашифрована Windows; пароль не зберігається — агент питатиме його щоразу."
            };
            list.Columns.Add("Роль", 90); list.Columns.Add("Власник", 210); list.Columns.Add("ЄДРПОУ", 80); list.Columns.Add("Дійсний до", 90); list.Columns.Add("Надавач", 190);
            var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            row.Controls.AddRange(new Control[] { add, check, remove, install, close });
            // Docked controls are laid out from the last one added, so intro takes the top edge
            // above libState, row takes the bottom edge below result, and list, added first, fills
            // what remains; changing this order changes the layout.
            Controls.Add(list); Controls.Add(result); Controls.Add(row); Controls.Add(libState); Controls.Add(intro);
            CancelButton = close;

            close.Click += (s, e) => Close();
            add.Click += (s, e) => AddKey();
            check.Click += (s, e) => CheckKey();
            remove.Click += (s, e) => RemoveKey();
            // Any failure to open the browser is swallowed, so the button then does nothing.
            install.Click += (s, e) => { try { Process.Start(new ProcessStartInfo("https://iit.com.ua/downloads") { UseShellExecute = true }); } catch { } };
            list.SelectedIndexChanged += (s, e) => Buttons();
            // Runs before Fill, which reads Iit.Status for the banner and the button states.
            Iit.ForgetStatus();
            Fill();
        }

        public static string RoleName(string r)
        {
            // Role strings outside the three known ones are shown unchanged.
            switch (r) { case "director": return "Керівник"; case "accountant": return "Бухгалтер"; case "seal": return "Печатка"; default: return r; }
        }

        private static string Date(string iso)
        {
            DateTime t;
            // RoundtripKind keeps a trailing Z or offset in the stored ISO text, then the date is
            // shown in local time; null, empty or unparseable input gives a dash.
            return DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out t) ? t.ToLocalTime().ToString("dd.MM.yyyy") : "—";
        }

        private void Fill()
        {
            var state = Iit.Status();
            // The download button stays visible for every status other than "ok".
            install.Visible = state != "ok";
            if (state == "missing")
                libState.Text = "⚠ Для КЕП потрібна безкоштовна програма «ІІТ Користувач ЦСК» з сайту ІІТ (ставиться один раз, з правами адміністратора). " +
                                "Натисніть «Сторінка завантаження ІІТ», встановіть «Користувач центру сертифікації ключів. Інсталяційний пакет (ОС Microsoft Windows)» або «Агент підпису» — підійде будь-який, — " +
                                "потім відкрийте це вікно знову.";
            else if (state == "unsigned")
                libState.Text = "⚠ Бібліотека ІІТ на цьому компʼютері без дійсного підпису АТ «ІІТ» — агент її не використовуватиме. Перевстановіть «ІІТ Користувач ЦСК» з сайту ІІТ.";
            else if (state != "ok")
                libState.Text = "⚠ Бібліотеку ІІТ не вдалося перевірити.";
            else libState.Text = "";
            // The colour is set every time; when the status is ok the text is empty, so nothing
            // shows.
            libState.ForeColor = Color.FromArgb(176, 32, 32);
            list.Items.Clear();
            // Keys are sorted by their position in Roles; a role string not in Roles gets index -1
            // and sorts first.
            foreach (var k in store.GetKeys(conn.Server, conn.WorkspaceId).OrderBy(x => Array.IndexOf(Roles, x.Role)))
            {
                // Tag keeps the raw role string, which CheckKey and RemoveKey read back to find
                // the stored key.
                var item = new ListViewItem(new[] { RoleName(k.Role), k.Owner ?? "—", k.Edrpou ?? "—", Date(k.ValidTo), k.IssuerCN ?? "—" }) { Tag = k.Role };
                DateTime to;
                // A key whose ValidTo is already past is drawn in red; an unparseable ValidTo
                // keeps the default colour.
                if (DateTime.TryParse(k.ValidTo, null, System.Globalization.DateTimeStyles.RoundtripKind, out to) && to < DateTime.UtcNow) item.ForeColor = Color.FromArgb(176, 32, 32);
                list.Items.Add(item);
            }
            Buttons();
        }

        private void Buttons()
        {
            // Adding and checking need the library status to be ok; removing needs only a selected
            // row.
            var ok = Iit.Status() == "ok";
            add.Enabled = ok;
            check.Enabled = ok && list.SelectedItems.Count == 1;
            remove.Enabled = list.SelectedItems.Count == 1;
        }

        private void ShowResult(string text, bool ok) { result.Text = text; result.ForeColor = ok ? Color.FromArgb(27, 110, 58) : Color.FromArgb(176, 32, 32); }

        private void Busy(bool on)
        {
            // Only these controls are disabled during background work; the close button stays
            // usable, so the form can be closed while a task runs, which is why the continuations
            // test IsDisposed.
            foreach (Control c in new Control[] { add, check, remove, list }) c.Enabled = !on;
            UseWaitCursor = on;
            // Re-enabling goes through Buttons so the status and selection rules apply again
            // instead of enabling everything.
            if (!on) Buttons();
        }

        private void AddKey()
        {
            string file;
            using (var dialog = new OpenFileDialog
            {
                Title = "Файл особистого ключа",
                Filter = "Ключі КЕП (*.jks;*.pfx;*.p12;*.zs2;*.dat;*.pk8)|*.jks;*.pfx;*.p12;*.zs2;*.dat;*.pk8|Усі файли (*.*)|*.*"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                file = dialog.FileName;
            }
            byte[] key;
            try
            {
                var length = new FileInfo(file).Length;
                // Empty files and files over 1048576 bytes are rejected before any bytes are read.
                if (length <= 0 || length > 1048576) { ShowResult("✗ Це не схоже на файл ключа (розмір " + length + " байт).", false); return; }
                key = File.ReadAllBytes(file);
            }
            catch (Exception e) { ShowResult("✗ Файл не прочитано: " + e.Message, false); return; }
            string role, password;
            // A null fixed role makes the dialog show the role picker.
            if (!AskRoleAndPassword(Path.GetFileName(file), null, out role, out password)) return;
            Busy(true);
            ShowResult("Зчитуємо ключ…", true);
            // Inspection runs off the UI thread; the continuation runs on a pool thread, so all UI
            // work is posted with BeginInvoke.
            Task.Run(() => Iit.Inspect(key, password, false)).ContinueWith(t =>
            {
                // Drops the closure's reference to the password once the task has finished.
                password = null;
                // BeginInvoke on a closed form would throw, so return here; the check is repeated
                // inside because the form can close between posting and running.
                if (IsDisposed) return;
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed) return;
                    Busy(false);
                    // On failure the message from Error is shown and nothing is stored.
                    if (t.IsFaulted) { ShowResult("✗ " + Error(t.Exception), false); return; }
                    var info = t.Result;
                    // Advisory only: a key's owner may legitimately sign for more than one company's book.
                    var edrpous = store.GetKeys(conn.Server, conn.WorkspaceId).Where(k => k.Role != role && !string.IsNullOrEmpty(k.Edrpou)).Select(k => k.Edrpou).Distinct().ToList();
                    var confirm = "Власник: " + (info.Owner ?? "—") + (string.IsNullOrEmpty(info.Title) ? "" : ", " + info.Title) + "\n" +
                                  (string.IsNullOrEmpty(info.Org) ? "" : "Організація: " + info.Org + "\n") +
                                  "ЄДРПОУ: " + (info.Edrpou ?? "—") + "\nДійсний: " + Date(info.ValidFrom) + " — " + Date(info.ValidTo) + "\nНадавач: " + (info.IssuerCN ?? "—") + "\n\n";
                    // The warning appears only when both sides have codes and the new code is not
                    // among the others, e.g. others {"12345678"} and new "87654321"; the user can
                    // still save.
                    if (edrpous.Count > 0 && !string.IsNullOrEmpty(info.Edrpou) && !edrpous.Contains(info.Edrpou))
                        confirm += "⚠ ЄДРПОУ цього ключа (" + info.Edrpou + ") не збігається з іншими ключами компанії (" + string.Join(", ", edrpous) + ").\n\n";
                    confirm += "Зберегти як ключ «" + RoleName(role) + "»?";
                    // Answering No clears the status line and stores nothing.
                    if (MessageBox.Show(this, confirm, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes) { ShowResult("", true); return; }
                    // AddedAt and CheckedAt share one round-trip timestamp because the key was
                    // just read successfully; this "o" format is what Date and Fill parse back.
                    var added = DateTime.UtcNow.ToString("o");
                    store.SetKey(conn.Server, conn.WorkspaceId, new KepKey
                    {
                        Role = role, Key = key, FileName = Path.GetFileName(file),
                        Owner = info.Owner, Title = info.Title, Org = info.Org, Edrpou = info.Edrpou, Drfo = info.Drfo,
                        IssuerCN = info.IssuerCN, Serial = info.Serial, ValidFrom = info.ValidFrom, ValidTo = info.ValidTo,
                        AddedAt = added, CheckedAt = added
                    });
                    if (changed != null) changed();
                    Fill();
                    ShowResult("✓ Ключ «" + RoleName(role) + "» збережено.", true);
                }));
            });
        }

        private void CheckKey()
        {
            if (list.SelectedItems.Count != 1) return;
            // The role comes from the Tag set in Fill.
            var role = (string)list.SelectedItems[0].Tag;
            // The key is read again from the store; if it is no longer there, nothing happens.
            var k = store.GetKeys(conn.Server, conn.WorkspaceId).FirstOrDefault(x => x.Role == role);
            if (k == null) return;
            string password;
            // Passing the role fixes it, so only the password is asked; the returned role is
            // discarded.
            if (!AskRoleAndPassword(k.FileName, role, out string _, out password)) return;
            Busy(true);
            // The status text says what SelfTest does: read the key, sign test data and verify the
            // signature.
            ShowResult("Перевіряємо: зчитуємо ключ, підписуємо пробні дані й перевіряємо підпис…", true);
            Task.Run(() => Iit.SelfTest(k.Key, password, false)).ContinueWith(t =>
            {
                password = null;
                if (IsDisposed) return;
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed) return;
                    Busy(false);
                    if (t.IsFaulted) { ShowResult("✗ " + Error(t.Exception), false); return; }
                    k.CheckedAt = DateTime.UtcNow.ToString("o");
                    // The earlier ValidTo is kept when the test result has none.
                    k.ValidTo = t.Result.ValidTo ?? k.ValidTo;
                    store.SetKey(conn.Server, conn.WorkspaceId, k);
                    if (changed != null) changed();
                    Fill();
                    ShowResult("✓ Ключ «" + RoleName(role) + "» працює: підпис накладено й перевірено.", true);
                }));
            });
        }

        private void RemoveKey()
        {
            if (list.SelectedItems.Count != 1) return;
            var role = (string)list.SelectedItems[0].Tag;
            // The default button is No, so pressing Enter does not remove the key.
            if (MessageBox.Show(this, "Прибрати ключ «" + RoleName(role) + "» з агента? Копію ключа на цьому компʼютері буде видалено (ваш файл ключа лишається).", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            var key = store.GetKeys(conn.Server, conn.WorkspaceId).FirstOrDefault(k => k.Role == role);
            // The stored key bytes and the scope are passed to Iit.ForgetHeld before the copy is
            // removed, since the bytes cannot be looked up afterwards.
            if (key != null && key.Key != null) Iit.ForgetHeld(Iit.ScopeOf(conn.Server, conn.WorkspaceId), key.Key);
            store.RemoveKey(conn.Server, conn.WorkspaceId, role);
            if (changed != null) changed();
            Fill();
            ShowResult("", true);
        }

        private static string Error(AggregateException e)
        {
            // Task failures arrive wrapped; the first inner exception is used, falling back to the
            // wrapper itself.
            var inner = e.InnerException ?? e;
            var kep = inner as KepException;
            // KepException messages are shown as they are; any other exception gets the "Помилка:
            // " prefix.
            return kep != null ? kep.Message : "Помилка: " + inner.Message;
        }

        /// <summary>Role (for a new key) + key password. The password is never persisted.</summary>
        private bool AskRoleAndPassword(string fileName, string fixedRole, out string role, out string password)
        {
            // With a fixed role the out role is that role; for a new key it stays null until OK is
            // pressed.
            role = fixedRole;
            password = null;
            using (var dialog = new Form
            {
                Text = fixedRole == null ? "Новий ключ КЕП" : "Пароль ключа", Font = SystemFonts.MessageBoxFont, AutoScaleMode = AutoScaleMode.Font,
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, TopMost = true, ClientSize = new Size(420, fixedRole == null ? 170 : 130), ShowInTaskbar = false
            })
            {
                // y is the running vertical position; each row added moves it down.
                var y = 12;
                dialog.Controls.Add(new Label { Text = "Файл: " + fileName, AutoSize = true, Location = new Point(12, y) });
                y += 28;
                ComboBox roles = null;
                if (fixedRole == null)
                {
                    dialog.Controls.Add(new Label { Text = "Чий ключ:", AutoSize = true, Location = new Point(12, y + 4) });
                    roles = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, y), Width = 280 };
                    foreach (var r in Roles) roles.Items.Add(RoleName(r));
                    // Pick a role that is still free for this company, if there is one.
                    var taken = store.GetKeys(conn.Server, conn.WorkspaceId).Select(k => k.Role).ToList();
                    // Preselects the first role in Roles that has no stored key, e.g. index 1 when
                    // only director is taken; if all three are taken FindIndex gives -1, clamped
                    // to 0, so director is chosen.
                    roles.SelectedIndex = Math.Max(0, Array.FindIndex(Roles, r => !taken.Contains(r)));
                    dialog.Controls.Add(roles);
                    y += 34;
                }
                dialog.Controls.Add(new Label { Text = "Пароль ключа:", AutoSize = true, Location = new Point(12, y + 4) });
                var pass = new TextBox { UseSystemPasswordChar = true, Location = new Point(120, y), Width = 280 };
                dialog.Controls.Add(pass);
                y += 40;
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(224, y), Width = 85 };
                var cancel = new Button { Text = "Скасувати", DialogResult = DialogResult.Cancel, Location = new Point(315, y), Width = 85 };
                dialog.Controls.AddRange(new Control[] { ok, cancel });
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                // Focus is set once the dialog is shown so typing goes straight into the password
                // box.
                dialog.Shown += (s, e) => pass.Focus();
                // An empty password is treated the same as Cancel.
                if (dialog.ShowDialog(this) != DialogResult.OK || pass.Text.Length == 0) return false;
                // The combo holds display names in the same order as Roles, so the index maps back
                // to the role string.
                if (roles != null) role = Roles[roles.SelectedIndex];
                password = pass.Text;
                // The box is cleared before the dialog is disposed; only the out parameter keeps
                // the password.
                pass.Text = "";
                return true;
            }
        }
    }
}

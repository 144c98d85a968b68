/*
 * Edits the reporting mailbox settings of one workspace, loading them from Store and saving them
 * back under the connection's server and workspace id. Fill pushes a MailSettings, or the first
 * provider's defaults when there is none, into the controls with the filling flag raised so the
 * change handlers stay quiet. User edits go through Dirty, which discards the previous check
 * result. Choosing a known provider, or leaving the address field while no provider was picked by
 * hand, copies that provider's servers and locks those fields. Check runs MailCheck on a worker
 * thread and posts the result back, while Save and Remove write to Store, call the changed
 * callback and close the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talvenix.Agent
{
    // Окно, в котором компания заводит свою скриньку для отчётности в ДПС.
    // Через неё агент шлёт отчёты и забирает квитанции сам.
    //
    // Человек знает адрес и пароль, а не «SMTP-сервер, порт, SSL». Поэтому
    // агент узнаёт сервер по адресу среди знакомых ему служб (MailProvider)
    // и оставляет «Другой» тем, кто ставит собственный почтовик: для них SMTP
    // и IMAP спрашивать приходится.
    public class MailForm : Form
    {
        private readonly Store store;
        private readonly Connection conn;
        /// <summary>
        /// Invoked after a save or a removal so the owner can refresh; it may be null.
        /// </summary>
        private readonly Action changed;

        /// <summary>
        /// True while code rather than the user is changing controls; Dirty and the provider,
        /// security and copy handlers return early while it is set.
        /// </summary>
        private bool filling;

        // Человек сам выбрал службу — после этого её по адресу не угадывать.
        private bool providerChosen;
        /// <summary>
        /// Round-trip ISO time of the last passed check, or null; Save asks for confirmation
        /// whenever it is null.
        /// </summary>
        private string checkedAt;
        private string lastError;
        /// <summary>
        /// Matches copyFrom's items after its placeholder, so item i corresponds to others[i - 1].
        /// </summary>
        private List<KeyValuePair<string, MailSettings>> others;

        private readonly TextBox address = new TextBox { Dock = DockStyle.Fill };
        private readonly ComboBox provider = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        private readonly Label help = new Label { Dock = DockStyle.Fill, AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = SystemColors.GrayText };

        private readonly TextBox smtpHost = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox smtpPort = new TextBox { Width = 60 };
        /// <summary>
        /// Index 0 means SSL and index 1 means STARTTLS; Fill, Build, ApplyProvider and the
        /// port-swapping handler all depend on this order.
        /// </summary>
        private readonly ComboBox security = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox imapHost = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox imapPort = new TextBox { Width = 60 };
        private readonly TextBox login = new TextBox { Dock = DockStyle.Fill };
        private readonly ComboBox copyFrom = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };

        private readonly Label result = new Label { Dock = DockStyle.Fill, AutoSize = true, MaximumSize = new Size(520, 0) };
        private readonly Button check = new Button { Text = "Перевірити", AutoSize = true };
        private readonly Button save = new Button { Text = "Зберегти", AutoSize = true };
        private readonly Button remove = new Button { Text = "Прибрати пошту", AutoSize = true };
        private readonly Button close = new Button { Text = "Закрити", AutoSize = true, DialogResult = DialogResult.Cancel };

        public MailForm(Store store, Connection conn, Action changed)
        {
            this.store = store;
            this.conn = conn;
            this.changed = changed;

            // Falls back to a numbered label when the workspace has no name.
            string company = conn.WorkspaceName ?? ("Компанія #" + conn.WorkspaceId);
            Text = "Пошта для звітності — " + company;
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Font;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            var g = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill,
            };
            g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));

            var intro = new Label
            {
                AutoSize = true, MaximumSize = new Size(520, 0),
                Margin = new Padding(0, 0, 0, 10),
                Text = "Компанія «" + company + "» (" + LocalServer.HostOf(conn.Server) + ").\n"
                     + "З цієї скриньки агент надсилатиме звіти й податкові накладні до ДПС "
                     + "і забиратиме з неї квитанції. Лист іде з вашого компʼютера; пароль "
                     + "зберігається лише тут, зашифрований Windows.",
            };
            AddWide(g, intro);

            // The copy row is added only when other workspaces have mail, so with none the combo
            // never appears in the layout.
            others = store.OtherMail(conn.Server, conn.WorkspaceId);
            if (others.Count > 0)
            {
                copyFrom.Items.Add("— ввести вручну —");
                foreach (var o in others) copyFrom.Items.Add(o.Key);
                copyFrom.SelectedIndex = 0;
                AddRow(g, "Як у компанії:", copyFrom);
            }

            AddRow(g, "Адреса пошти:", address);

            // Items keep the order of MailProvider.All, so SelectedIndex can index that array
            // directly.
            foreach (var m in MailProvider.All) provider.Items.Add(m.Name);
            AddRow(g, "Поштова служба:", provider);

            AddRow(g, "Пароль:", password);
            AddWide(g, help);

            var servers = new GroupBox
            {
                Text = "Сервери", AutoSize = true, Dock = DockStyle.Fill,
                Padding = new Padding(8),
            };
            var inner = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));

            security.Items.Add("SSL одразу (порт 465)");
            security.Items.Add("STARTTLS (порт 587)");

            AddRow(inner, "Надсилання (SMTP):", smtpHost);
            AddRow(inner, "", Flow(
                new Label { Text = "порт", AutoSize = true, Margin = new Padding(0, 6, 4, 0) },
                smtpPort, security));
            AddRow(inner, "Читання (IMAP):", imapHost);
            AddRow(inner, "", Flow(
                new Label { Text = "порт", AutoSize = true, Margin = new Padding(0, 6, 4, 0) },
                imapPort,
                new Label { Text = "SSL одразу", AutoSize = true, Margin = new Padding(6, 6, 0, 0),
                            ForeColor = SystemColors.GrayText }));
            AddRow(inner, "Логін, якщо не адреса:", login);
            servers.Controls.Add(inner);
            AddWide(g, servers);

            AddWide(g, result);

            var actions = Flow(check, save, remove, close);
            actions.Margin = new Padding(0, 10, 0, 0);
            AddWide(g, actions);

            Controls.Add(g);
            CancelButton = close;

            close.Click += (s, e) => Close();

            // Runs before the handlers below are attached, so the initial load neither marks the
            // form dirty nor counts as a hand-picked provider.
            Fill(store.GetMail(conn.Server, conn.WorkspaceId));

            provider.SelectedIndexChanged += (s, e) =>
            {
                if (filling) return;
                providerChosen = true;
                ApplyProvider();
                Dirty();
            };
            // Guessing happens on Leave rather than on every keystroke, so a half-typed address is
            // not matched.
            address.Leave += (s, e) => AutoProvider();

            // Любое исправление сбрасывает прежнюю проверку.
            foreach (var c in new Control[] { address, password, smtpHost, smtpPort, imapHost, imapPort, login })
                c.TextChanged += (s, e) => Dirty();

            security.SelectedIndexChanged += (s, e) =>
            {
                if (filling) return;
                // Only the standard pair is swapped: choosing STARTTLS with port 465 gives 587 and
                // the reverse, while a custom port such as 2525 stays untouched.
                if (security.SelectedIndex == 1 && smtpPort.Text == "465") smtpPort.Text = "587";
                else if (security.SelectedIndex == 0 && smtpPort.Text == "587") smtpPort.Text = "465";
                Dirty();
            };

            copyFrom.SelectedIndexChanged += (s, e) =>
            {
                if (filling || copyFrom.SelectedIndex <= 0) return;
                // CheckedAt and LastError are cleared on the copied object so Fill shows no check
                // status that belongs to the other workspace.
                var m = others[copyFrom.SelectedIndex - 1].Value;
                m.CheckedAt = null; m.LastError = null;
                Fill(m);
                Dirty();
            };

            check.Click += (s, e) => Check();
            save.Click += (s, e) => Save();
            remove.Click += (s, e) => Remove();
        }

        /// <summary>
        /// Adds a label and then the control; in a two-column table each call fills exactly one
        /// row.
        /// </summary>
        private static void AddRow(TableLayoutPanel g, string label, Control c)
        {
            var l = new Label
            {
                Text = label, AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 0),
            };
            g.Controls.Add(l);
            g.Controls.Add(c);
        }

        /// <summary>
        /// The control spans both columns, so it takes a whole row by itself.
        /// </summary>
        private static void AddWide(TableLayoutPanel g, Control c)
        {
            g.Controls.Add(c);
            g.SetColumnSpan(c, 2);
        }

        private static FlowLayoutPanel Flow(params Control[] items)
        {
            var f = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Dock = DockStyle.Fill,
                Margin = new Padding(0),
            };
            f.Controls.AddRange(items);
            return f;
        }

        /// <summary>
        /// With null, the address is empty and providerChosen stays false so AutoProvider may still
        /// guess; saved settings count as an explicit choice.
        /// </summary>
        private void Fill(MailSettings m)
        {
            filling = true;
            try
            {
                var p = m != null ? MailProvider.ByCode(m.Provider) : MailProvider.All[0];
                providerChosen = m != null;

                address.Text = m != null ? m.Address : "";
                provider.SelectedIndex = Array.IndexOf(MailProvider.All, p);
                password.Text = m != null ? (m.Password ?? "") : "";

                smtpHost.Text = m != null ? m.SmtpHost : p.SmtpHost;
                smtpPort.Text = (m != null ? m.SmtpPort : p.SmtpPort).ToString();
                security.SelectedIndex = m != null && m.SmtpSecurity == "starttls" ? 1 : 0;
                imapHost.Text = m != null ? m.ImapHost : p.ImapHost;
                imapPort.Text = (m != null ? m.ImapPort : p.ImapPort).ToString();
                login.Text = m != null ? (m.Login ?? "") : "";

                checkedAt = m != null ? m.CheckedAt : null;
                lastError = m != null ? m.LastError : null;

                // Passes false so stored hosts are kept; only read-only state, security enabling
                // and help text follow the provider.
                ApplyProvider(false);
                // Remove is offered only when this workspace already has saved mail settings.
                remove.Enabled = store.GetMail(conn.Server, conn.WorkspaceId) != null;

                // A missing password on saved settings takes precedence over any stored check
                // result.
                if (m != null && string.IsNullOrEmpty(m.Password) && m.Address != null)
                    ShowResult("Пароль треба ввести знову (налаштування перенесено з іншого "
                        + "профілю Windows).", false);
                else if (checkedAt != null)
                    ShowResult("✓ Перевірено " + When(checkedAt) + ".", true);
                else if (lastError != null)
                    ShowResult("✗ Остання перевірка не пройшла: " + lastError, false);
                else ShowResult("", true);
            }
            finally { filling = false; }
        }

        /// <summary>
        /// Parses with round-trip kind so a UTC value from Check converts correctly; for example a
        /// UTC time one hour before local midnight prints as the previous local day at 23:00.
        /// Unparsable text is returned unchanged.
        /// </summary>
        private static string When(string iso)
        {
            if (!DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime t))
                return iso;
            return t.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }

        /// <summary>
        /// Max guards the -1 of an empty selection by falling back to the first provider.
        /// </summary>
        private MailProvider Current() => MailProvider.All[Math.Max(0, provider.SelectedIndex)];

        // Известный сервер задан и заполнен сам: человеку предлагать его параметры
        // дословно переписывать — только ошибиться. Поля становятся только чтением;
        // «Другой» их оставляет открытыми.
        private void ApplyProvider(bool overwrite = true)
        {
            var p = Current();
            bool manual = p.Code == "other";

            // Overwriting also resets security to SSL, the first item.
            if (!manual && overwrite)
            {
                smtpHost.Text = p.SmtpHost;
                smtpPort.Text = p.SmtpPort.ToString();
                security.SelectedIndex = 0;
                imapHost.Text = p.ImapHost;
                imapPort.Text = p.ImapPort.ToString();
            }
            foreach (var c in new TextBox[] { smtpHost, smtpPort, imapHost, imapPort })
                c.ReadOnly = !manual;
            security.Enabled = manual;
            help.Text = p.Help;
        }

        /// <summary>
        /// Does nothing once the user picked a provider or when the address matches no known
        /// service.
        /// </summary>
        private void AutoProvider()
        {
            if (providerChosen) return;
            var p = MailProvider.ByAddress(address.Text);
            if (p == null) return;
            // Raising filling keeps the provider handler from marking the choice as manual and
            // keeps the host rewrites from calling Dirty.
            filling = true;
            try
            {
                provider.SelectedIndex = Array.IndexOf(MailProvider.All, p);
                ApplyProvider();
            }
            finally { filling = false; }
        }

        /// <summary>
        /// The notice appears only when there was a result to discard, so repeated edits do not
        /// rewrite it.
        /// </summary>
        private void Dirty()
        {
            if (filling) return;
            if (checkedAt != null || lastError != null)
            {
                checkedAt = null;
                lastError = null;
                ShowResult("Змінено — натисніть «Перевірити».", true);
            }
        }

        private void ShowResult(string text, bool ok)
        {
            result.Text = text;
            // The first colour is used for neutral or passed results, the second for errors.
            result.ForeColor = ok ? Color.FromArgb(27, 110, 58) : Color.FromArgb(176, 32, 32);
        }

        private MailSettings Build()
        {
            // A port that does not parse becomes 0.
            int.TryParse(smtpPort.Text.Trim(), out int sp);
            int.TryParse(imapPort.Text.Trim(), out int ip);

            return new MailSettings
            {
                Address = address.Text.Trim(),
                Provider = Current().Code,
                SmtpHost = smtpHost.Text.Trim(),
                SmtpPort = sp,
                SmtpSecurity = security.SelectedIndex == 1 ? "starttls" : "ssl",
                ImapHost = imapHost.Text.Trim(),
                ImapPort = ip,
                Login = login.Text.Trim().Length > 0 ? login.Text.Trim() : null,
                Password = password.Text,
                CheckedAt = checkedAt,
                LastError = lastError,
            };
        }

        /// <summary>
        /// Setting Enabled to true would also enable security for a known provider, so re-enabling
        /// reapplies the provider state and recomputes Remove.
        /// </summary>
        private void Busy(bool on)
        {
            foreach (var c in new Control[] { check, save, remove, address, provider,
                password, smtpHost, smtpPort, security, imapHost, imapPort, login, copyFrom })
                c.Enabled = !on;
            // Вернуть полям доступность, которую задаёт выбранная служба.
            if (!on)
            {
                ApplyProvider(false);
                remove.Enabled = store.GetMail(conn.Server, conn.WorkspaceId) != null;
            }
            UseWaitCursor = on;
        }

        // Проверка — настоящая сеть; на UI-потоке она заморозила бы окно,
        // пока сервер не ответит.
        private void Check()
        {
            // Guesses the provider first so an address typed without leaving the field still gets
            // its servers.
            AutoProvider();
            var m = Build();
            var bad = MailCheck.Validate(m);
            if (bad != null) { ShowResult("✗ " + bad, false); return; }

            Busy(true);
            ShowResult("Перевіряємо: надсилаємо тестовий лист собі й читаємо «Вхідні»…", true);

            // Read on the UI thread and captured for the worker.
            string company = conn.WorkspaceName;
            System.Threading.Tasks.Task.Run(() => MailCheck.Run(m, company)).ContinueWith(t =>
            {
                // The form can be closed while the check is running, so disposal is tested before
                // BeginInvoke and again inside the posted call.
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    Busy(false);
                    var r = t.Result;
                    filling = true;
                    try
                    {
                        // The "o" format is the round-trip form that When parses back.
                        checkedAt = r.Ok ? DateTime.UtcNow.ToString("o") : null;
                        lastError = r.Ok ? null : r.Error;
                    }
                    finally { filling = false; }
                    ShowResult(MailCheck.Human(r, m), r.Ok);
                }));
            });
        }

        private void Save()
        {
            AutoProvider();
            var m = Build();
            var bad = MailCheck.Validate(m);
            if (bad != null) { ShowResult("✗ " + bad, false); return; }

            // Saving unchecked settings needs an explicit Yes; the dialog defaults to No.
            if (checkedAt == null && MessageBox.Show(this,
                "Пошту не перевірено або перевірка не пройшла. Зберегти все одно?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
                return;

            // Одна скринька у семи и более компаний — признак общей почты,
            // по которому ДПС отбирает плательщиков к проверке.
            int shared = store.MailUsersExcept(m.Address, conn.Server, conn.WorkspaceId);
            if (shared >= 7 && MessageBox.Show(this,
                "З адреси " + m.Address + " уже надсилають звітність інші компанії (" + shared + ").\n\n"
                + "ДПС відбирає до перевірок платників, у яких IP-адреса або пошта для листування "
                + "спільна з понад сімома платниками (з обсягом понад 4 млн грн). Для цієї компанії "
                + "краще окрема скринька.\n\nЗберегти все одно?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
                return;

            // The saved settings include checkedAt and lastError, so the next Fill shows the same
            // status.
            store.SetMail(conn.Server, conn.WorkspaceId, m);
            changed?.Invoke();
            Close();
        }

        private void Remove()
        {
            if (MessageBox.Show(this,
                "Прибрати пошту для звітності компанії? Звіти через агента не надсилатимуться, "
                + "доки не налаштуєте знову.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
                return;
            // Saving null removes the settings for this workspace.
            store.SetMail(conn.Server, conn.WorkspaceId, null);
            changed?.Invoke();
            Close();
        }
    }
}

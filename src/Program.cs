/*
 * Runs the agent as a tray application. Main builds the Store and LocalServer, starts the server
 * and only then enters the message loop. A SocketException at start is treated as another running
 * copy, and the process quits. LocalServer calls its hooks from its own threads, so each hook that
 * touches windows or the menu goes through Ui. Ui posts the work to the thread that created the
 * hidden control. The tray menu is rebuilt from Store.Connections whenever the server reports a
 * change or a form calls Rebuild.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Talvenix.Agent
{
    /// Агент у треї: локальний сервер для сторінок Talvenix і меню з компаніями.
    public class Program : ApplicationContext
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "Talvenix Agent";
        const string Title = "Talvenix Агент";

        public readonly Store Store;
        public readonly LocalServer Server;
        readonly bool dev;
        readonly NotifyIcon icon;
        /// <summary>
        /// Never shown. Its window handle ties BeginInvoke to the thread that constructs Program.
        /// </summary>
        readonly Control ui = new Control();
        Form confirmWindow;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var app = new Program(new Store(Store.DefaultDir()), args.Contains("--dev"));
            try { app.Server.Start(); }
            catch (SocketException)
            {
                // The constructor has already shown the icon, so it is hidden before the message
                // to avoid a stray tray icon.
                app.icon.Visible = false;
                MessageBox.Show("Talvenix Агент уже працює на цьому компʼютері — його значок біля годинника.", Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            app.Started();
            Application.Run(app);
        }

        public Program(Store store, bool dev)
        {
            Store = store;
            this.dev = dev;
            // Вікна й меню — лише з потоку інтерфейсу (через ui); сервер кличе гачки зі свого.
            var handle = ui.Handle;
            Server = new LocalServer { Store = store, AllowDev = dev };
            Server.Confirm = Confirm;
            Server.ShowConfirm = (c, code) => Ui(() =>
            {
                // Only one confirmation window exists at a time; a new code closes the previous
                // window.
                if (confirmWindow != null) confirmWindow.Close();
                confirmWindow = new ConfirmCodeForm(c.WorkspaceName, LocalServer.HostOf(c.Server), code,
                    () => Task.Run(() => Server.Unpair(c)));
                confirmWindow.Show();
            });
            Server.ConfirmDone = (c, ok) => Ui(() =>
            {
                // The field is cleared before Close, so a later ShowConfirm or ConfirmDone does
                // not close this window again.
                if (confirmWindow != null) { var w = confirmWindow; confirmWindow = null; w.Close(); }
                icon.ShowBalloonTip(8000, Title, (c.WorkspaceName ?? LocalServer.HostOf(c.Server)) +
                    (ok ? ": підключення підтверджено." : ": підключення не підтверджено."), ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
            });
            Server.OpenMail = c => Ui(() => new MailForm(store, c, Rebuild).Show());
            Server.OpenKeys = c => Ui(() => new KeysForm(store, c, Rebuild).Show());
            Server.OpenSubmit = (c, r) => Ui(() => new SubmitForm(store, c, r, Rebuild).Show());
            Server.OpenReceipts = c => Ui(() => new ReceiptsForm(store, c, Rebuild).Show());
            Server.Changed = Rebuild;

            icon = new NotifyIcon { Icon = SystemIcons.Shield, Text = Title, Visible = true, ContextMenuStrip = new ContextMenuStrip() };
            Menu();
        }

        // Після старту сервера: автозапуск за замовчуванням і повідомлення про перенесення зі старої версії.
        void Started()
        {
            // On first run autostart is switched on and the choice recorded. Later starts then
            // keep whatever the user chose in the menu.
            if (!Store.AutostartChosen) { Autostart(true); Store.ChooseAutostart(); Menu(); }
            if (Store.MigratedFromElectron && Store.LostElectronConnections > 0)
                icon.ShowBalloonTip(15000, Title, "Агента оновлено. Підключіть компанії (" + Store.LostElectronConnections +
                    ") знову — кнопкою «Підключити агента» на сторінці Talvenix.", ToolTipIcon.Info);
        }

        void Ui(Action a)
        {
            // BeginInvoke returns at once. If the handle is gone, the exception is swallowed and
            // the action is dropped.
            try { ui.BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        Task<bool> Confirm(string origin, string company)
        {
            // The returned task completes on the UI thread when the user answers. "No" is the
            // default button, so pressing Enter declines.
            var answer = new TaskCompletionSource<bool>();
            Ui(() => answer.SetResult(MessageBox.Show(
                "Підключити Talvenix Агента" + (company != null ? " до компанії «" + company + "»" : "") +
                " на сервері " + LocalServer.HostOf(origin) + "?\n\nПідключайте, лише якщо ви щойно натиснули «Підключити агента» на сторінці Talvenix.",
                Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes));
            return answer.Task;
        }

        void Rebuild() { Ui(Menu); }

        void Menu()
        {
            var m = icon.ContextMenuStrip;
            m.Items.Clear();
            foreach (var c in Store.Connections())
            {
                var cc = c;
                var sub = new ToolStripMenuItem((c.WorkspaceName ?? "Компанія #" + c.WorkspaceId) + " — " + LocalServer.HostOf(c.Server) +
                    (c.Pending ? " (чекає підтвердження)" : ""));
                sub.DropDownItems.Add("Пошта для звітності…", null, (s, e) => Server.OpenMail(cc));
                sub.DropDownItems.Add("КЕП для звітності…", null, (s, e) => Server.OpenKeys(cc));
                m.Items.Add(sub);
            }
            if (m.Items.Count > 0) m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Сервери вашої організації…", null, (s, e) => new ServersForm(Store, Server, dev).Show());
            var auto = new ToolStripMenuItem("Запускати разом з Windows") { Checked = Autostart() };
            // Writes the registry, records that a choice was made, and rebuilds the menu so the
            // check mark is read back from the registry.
            auto.Click += (s, e) => { Autostart(!auto.Checked); Store.ChooseAutostart(); Menu(); };
            m.Items.Add(auto);
            m.Items.Add("Вийти", null, (s, e) => Exit());
        }

        static bool Autostart()
        {
            // Any value under the name counts as enabled, whatever path it holds.
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(RunName) != null;
        }

        static void Autostart(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is quoted so a folder with spaces still starts correctly.
                if (on) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue(RunName, false);
            }
        }

        void Exit()
        {
            // Stops the server before removing the icon. ExitThread then ends Application.Run in
            // Main.
            Server.Stop();
            icon.Visible = false;
            icon.Dispose();
            ExitThread();
        }
    }
}

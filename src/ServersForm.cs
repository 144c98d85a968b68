/*
 * Lets the user view, add and remove the servers allowed to pair this agent, kept in a Store. The
 * list is rebuilt from the store after every change, so the store is the only source of truth.
 * Adding goes through LocalServer's normalization, and servers from the default list are never
 * written to the store. Removing a server first finds the connections bound to it, asks for
 * confirmation if there are any, and then starts an unpair for each one in the background.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Talvenix.Agent
{
    /// Список серверів, яким довіряє ця машина: офіційні плюс додані. Виробничий сервер
    /// своєї частини — це просто ще один такий сервер.
    public class ServersForm : Form
    {
        /// <summary>
        /// With IntegralHeight off, the docked list fills its panel exactly instead of shrinking to
        /// a whole number of rows.
        /// </summary>
        private readonly ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Fill };
        private readonly Store store;
        private readonly LocalServer server;
        /// <summary>
        /// Passed through to NormalizeServer, so it decides which addresses Add accepts.
        /// </summary>
        private readonly bool dev;

        public ServersForm(Store store, LocalServer server, bool dev)
        {
            this.store = store;
            this.server = server;
            this.dev = dev;
            Text = "Сервери вашої організації";
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(520, 330);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            TopMost = true;

            var note = new Label
            {
                Dock = DockStyle.Top, Height = 64,
                Padding = new Padding(10, 10, 10, 0),
                Text = "Підключати агент може лише " + string.Join(", ", LocalServer.DefaultServers.Select(x => LocalServer.HostOf(x))) +
                       " і сервери, додані тут (наприклад, сервер вашої частини). Інші сайти агент не послухає.",
            };
            var add = new Button { Text = "Додати", Dock = DockStyle.Right, Width = 100 };
            var remove = new Button { Text = "Прибрати", Dock = DockStyle.Right, Width = 100 };
            var close = new Button { Text = "Закрити", Dock = DockStyle.Right, Width = 100, DialogResult = DialogResult.OK };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(10, 4, 10, 4) };
            bottom.Controls.Add(input);
            bottom.Controls.Add(add);
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(10, 6, 10, 6) };
            bar.Controls.Add(remove);
            bar.Controls.Add(close);
            var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 4, 10, 4) };
            holder.Controls.Add(list);
            Controls.Add(holder);
            Controls.Add(bottom);
            Controls.Add(bar);
            Controls.Add(note);

            // Enter in the text box triggers Add, and Esc closes the form with the OK result.
            AcceptButton = add;
            CancelButton = close;
            add.Click += (s, e) => Add();
            remove.Click += (s, e) => Remove();
            Fill();
        }

        private void Fill()
        {
            list.Items.Clear();
            foreach (var x in store.Servers()) list.Items.Add(x);
        }

        private void Add()
        {
            // A null result means the input was rejected; the user is warned and the text is kept
            // for editing.
            var s = LocalServer.NormalizeServer(input.Text, dev);
            if (s == null)
            {
                MessageBox.Show(this, "Вкажіть адресу сервера: https://… (без шляху)", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Default servers are never stored, so adding one only clears the input and refreshes
            // the list.
            if (!LocalServer.DefaultServers.Contains(s))
            {
                store.SetServers(store.Servers().Concat(new[] { s }));
            }
            input.Text = "";
            Fill();
        }

        private void Remove()
        {
            var s = list.SelectedItem as string;
            // Nothing happens when no row is selected.
            if (s == null) return;
            // Спершу — хто під цим сервером: їхні пари буде розірвано.
            var bound = store.Connections().Where(c => c.Server == s).ToList();
            // The prompt appears only when something is bound, and its default button is No; with
            // no bound connections the server is removed without asking.
            if (bound.Count > 0 && MessageBox.Show(this,
                "Прибрати " + LocalServer.HostOf(s) + "? Компанії цього сервера (" + bound.Count + ") буде відключено.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            store.SetServers(store.Servers().Where(x => x != s));
            // Each unpair runs on the thread pool and is not awaited, so the list refreshes at
            // once and any unpair errors are not seen by this form.
            foreach (var c in bound) { var cc = c; System.Threading.Tasks.Task.Run(() => server.Unpair(cc)); }
            Fill();
        }
    }
}

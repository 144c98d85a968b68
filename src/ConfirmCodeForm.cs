/*
 * Shows a fixed-size, always-on-top dialog with a pairing code for the user to enter on the
 * Talvenix page, along with the target server and, if given, the company name. Its one button runs
 * the caller's cancel callback and then closes the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talvenix.Agent
{
    public class ConfirmCodeForm : Form
    {
        public ConfirmCodeForm(string company, string host, string code, Action cancel)
        {
            Text = "Talvenix Агент — код підтвердження";
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(460, 250);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            TopMost = true;

            var what = new Label
            {
                Dock = DockStyle.Top, Height = 64, Padding = new Padding(14, 12, 14, 0),
                Text = "Щоб завершити підключення" + (string.IsNullOrEmpty(company) ? "" : " до «" + company + "»") +
                       ", введіть цей код на сторінці Talvenix.\nСервер: " + host,
            };
            var big = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Consolas", 36, FontStyle.Bold),
                Text = code.Length == 6 ? code.Substring(0, 3) + " " + code.Substring(3) : code,
            };
            var note = new Label
            {
                Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(14, 0, 14, 0),
                Text = "Не вводьте цей код ніде, крім Talvenix. Вікно закриється само, щойно підключення підтвердять.",
            };
            var b = new Button { Text = "Скасувати підключення", Dock = DockStyle.Bottom, Height = 34 };
            // The callback runs before Close, so the caller's cancellation happens even though the
            // form itself keeps no state about it.
            b.Click += (s, e) => { cancel(); Close(); };
            // The Fill label is added first, so it is laid out last and gets only the space left
            // after the top label, the note and the button are docked.
            Controls.Add(big);
            Controls.Add(what);
            Controls.Add(note);
            Controls.Add(b);
        }
    }
}

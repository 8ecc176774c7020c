/*
 * Shows a timed notice as a small borderless top-most window at the lower left of a form or of the
 * screen. The public overloads only choose the text, the background colour and an optional form to
 * open on click, then all go through Show. Show builds the window, places it, and starts a
 * WinForms timer that closes it; closing disposes both the timer and the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlertClass
{
    /// <summary>
    /// نوتیفیکیشن زمان‌دار که روی فرم داده شده نمایش داده می‌شود
    /// </summary>
    public class AlertShow
    {
        public void ShowAlert(string text, int sleepMode, Form Formname)
        {
            Show(text, sleepMode, Color.FromArgb(22, 101, 52), Formname, null);
        }

        public void ShowAlert(string text, int sleepMode, string Code, string type, Form Formname)
        {
            string t = (type ?? "").ToLowerInvariant();
            // The type match ignores case: a type containing "error", or exactly "1", gives red;
            // "warning" or "2" gives amber; anything else, including null, gives green.
            Color back = t.Contains("error") || t == "1" ? Color.FromArgb(185, 28, 28)
                : t.Contains("warning") || t == "2" ? Color.FromArgb(180, 83, 9)
                : Color.FromArgb(22, 101, 52);
            // A non-empty Code is put before the text, as "E12 : text".
            Show(string.IsNullOrEmpty(Code) ? text : Code + " : " + text, sleepMode, back, Formname, null);
        }

        public void ShowAlert(string text, int sleepMode, Form Formname, Form FormShow)
        {
            Show(text, sleepMode, Color.FromArgb(22, 101, 52), Formname, FormShow);
        }

        // sleepMode: seconds the notice stays; 0 is the default of three seconds.
        static void Show(string text, int sleepMode, Color back, Form owner, Form formShow)
        {
            var notice = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                TopMost = true,
                BackColor = back,
                RightToLeft = RightToLeft.Yes,
                Size = new Size(360, 64)
            };
            var label = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Text = text ?? "",
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes
            };
            notice.Controls.Add(label);
            // The notice uses the owner's bounds only while the owner is visible; otherwise it
            // uses the primary screen's working area.
            Rectangle area = owner != null && owner.Visible ? owner.Bounds : Screen.PrimaryScreen.WorkingArea;
            // It is inset 16 px from the left and bottom, so owner bounds with Left 100 and Bottom
            // 800 put it at (116, 720).
            notice.Location = new Point(area.Left + 16, area.Bottom - notice.Height - 16);
            if (formShow != null)
            {
                label.Cursor = Cursors.Hand;
                // Clicking the text closes the notice before showing formShow.
                label.Click += delegate { notice.Close(); formShow.Show(); };
            }
            // Positive sleepMode is in seconds, so 5 gives 5000 ms; zero or a negative value gives
            // 3000 ms.
            var timer = new Timer { Interval = (sleepMode > 0 ? sleepMode : 3) * 1000 };
            timer.Tick += delegate { timer.Stop(); timer.Dispose(); notice.Close(); };
            // Disposal happens here whether the timer or a click closed the notice.
            notice.FormClosed += delegate { timer.Dispose(); notice.Dispose(); };
            // Showing it as an owned window keeps it above the owner form.
            if (owner != null && owner.Visible)
                notice.Show(owner);
            else
                notice.Show();
            timer.Start();
        }
    }
}

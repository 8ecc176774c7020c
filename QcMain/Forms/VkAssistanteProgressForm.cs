/*
 * Shows a small dialog while a long analysis request runs: a marquee bar, a status line and an
 * elapsed-time label that the caller refreshes through UpdateElapsed. The window never stops the
 * request itself; it only raises CancelRequested or BackgroundRequested and leaves acting on them
 * to the subscriber. Once Finish has been called the window may close; before that, a close
 * reported as UserClosing is cancelled and turned into hiding the window and raising
 * BackgroundRequested.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// پنجره کوچک پیشرفت تحلیل هوش مصنوعی واکاوه: زمان سپری‌شده، لغو و ادامه در پس‌زمینه.
    /// </summary>
    public class VkAssistanteProgressForm : Form
    {
        private static readonly Color Accent = Color.FromArgb(124, 58, 237);

        private readonly Label _lblElapsed;
        private readonly Label _lblStatus;
        private readonly FigmaRoundedButton _btnCancel;
        /// <summary>
        /// Set only by Finish; OnFormClosing lets a user close through only after it is true.
        /// </summary>
        private bool _finished;

        /// <summary>The user asked to stop the request.</summary>
        public event EventHandler CancelRequested;

        /// <summary>The user sent the window away; the request goes on.</summary>
        public event EventHandler BackgroundRequested;

        public VkAssistanteProgressForm()
        {
            Text = "تحلیل هوش مصنوعی واکاوه";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 214);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            // Placed 24 px from the right edge: 440 − 24 − 44 = 372.
            var glyph = new Panel { Bounds = new Rectangle(440 - 24 - 44, 24, 44, 44), BackColor = Color.Transparent };
            glyph.Paint += (s, e) =>
            {
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, glyph.ClientRectangle, FigmaWindowsTheme.Tint(Accent, 0.12f), 12);
                FigmaWindowsTheme.DrawBrainGlyph(e.Graphics, Rectangle.Inflate(glyph.ClientRectangle, -10, -10), Accent);
            };

            // Width 440 − 24 − 44 − 12 − 24 = 336 leaves a 12 px gap before the glyph; the status
            // label reuses this width.
            var title = new Label
            {
                Bounds = new Rectangle(24, 22, 440 - 24 - 44 - 12 - 24, 26),
                Text = "واکاوه در حال تحلیل داده‌های کنترل کیفی است",
                Font = FigmaWindowsTheme.Font(11f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            FigmaWindowsTheme.ApplyRtlLabel(title);

            _lblStatus = new Label
            {
                Bounds = new Rectangle(24, 48, title.Width, 22),
                Text = "در انتظار پاسخ سرویس هوش مصنوعی…",
                TextAlign = ContentAlignment.MiddleLeft
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblStatus);
            _lblStatus.ForeColor = FigmaWindowsTheme.TextSecondary;

            var bar = new ProgressBar
            {
                Bounds = new Rectangle(24, 84, 392, 12),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30
            };

            _lblElapsed = new Label
            {
                Bounds = new Rectangle(24, 102, 392, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            FigmaWindowsTheme.ApplyRtlLabel(_lblElapsed);
            _lblElapsed.ForeColor = FigmaWindowsTheme.TextTertiary;

            _btnCancel = new FigmaRoundedButton { Text = "لغو تحلیل", Bounds = new Rectangle(24, 148, 110, 42) };
            FigmaWindowsTheme.ApplyDangerButton(_btnCancel);
            // The button disables itself, so this button raises the event once; the status text
            // changes at once while the subscriber handles the request.
            _btnCancel.Click += (s, e) =>
            {
                _btnCancel.Enabled = false;
                _lblStatus.Text = "در حال لغو درخواست…";
                CancelRequested?.Invoke(this, EventArgs.Empty);
            };

            // Starts at 416 − 150 = 266, so its right edge lines up with the bar's right edge at
            // 24 + 392 = 416.
            var btnBackground = new FigmaRoundedButton { Text = "ادامه در پس‌زمینه", Bounds = new Rectangle(416 - 150, 148, 150, 42) };
            FigmaWindowsTheme.ApplyTintedOutlineButton(btnBackground, Accent);
            btnBackground.Click += (s, e) => SendToBackground();

            Controls.AddRange(new Control[] { glyph, title, _lblStatus, bar, _lblElapsed, _btnCancel, btnBackground });
            // Shows a zero time so the label is not blank before the first update.
            UpdateElapsed(TimeSpan.Zero);
        }

        /// <summary>Shows how long the request has been running.</summary>
        public void UpdateElapsed(TimeSpan elapsed)
        {
            // Minutes are not wrapped into hours: 75 seconds shows "01:15", and 2 hours 5 minutes
            // shows "125:00", before the digits are converted to Persian.
            string time = string.Format("{0:00}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds);
            _lblElapsed.Text = "زمان سپری‌شده: " + FigmaWindowsTheme.ToPersianDigits(time);
        }

        /// <summary>The request is over: the window closes for good.</summary>
        public void Finish()
        {
            // The flag must be set before Close, because a Close called from code also reports
            // UserClosing and would otherwise be cancelled in OnFormClosing.
            _finished = true;
            Close();
        }

        private void SendToBackground()
        {
            // Hides rather than closes, so the same instance can still receive UpdateElapsed and
            // Finish.
            Hide();
            BackgroundRequested?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // closing the window while the request runs only sends it to the background
            if (!_finished && e.CloseReason == CloseReason.UserClosing)
            {
                // Closes for other reasons, such as a system shutdown, are not intercepted.
                e.Cancel = true;
                SendToBackground();
            }
            base.OnFormClosing(e);
        }
    }
}

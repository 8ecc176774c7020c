/*
 * Builds a fixed-size, right-to-left modal dialog that shows a title in a header, a body text
 * inside a bordered card that grows to fit the text, and a close button in the footer. The static
 * ShowHelp creates the dialog, shows it modally and disposes it when it closes. The card's width
 * and height are recomputed from the scrolling body host whenever that host resizes and once more
 * when the form is first shown, so the label wraps to the available width. Enter, Escape and F1
 * all close the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>
    /// پنجرهٔ راهنمای مدال Figma — به\u200Cجای MessageBox ساده (QHelp وب).
    /// </summary>
    public sealed class QcHelpForm : Form
    {
        /// <summary>
        /// Private, so callers can only reach the dialog through ShowHelp, which also handles
        /// disposal.
        /// </summary>
        private QcHelpForm(string title, string body)
        {
            // A null title falls back to the same fixed default text that the header uses.
            Text = title ?? "راهنما";
            RightToLeft = RightToLeft.Yes;
            // Text reads right-to-left, but with layout mirroring off, docking keeps its physical
            // sides, so the Left-docked close button stays on the left.
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 520);
            MinimumSize = new Size(480, 360);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;
            // KeyPreview lets the form's KeyDown handler see Escape and F1 before the focused
            // control does.
            KeyPreview = true;

            var header = new FigmaModalHeader(title ?? "راهنما", "کلید F1 · راهنمای همین صفحه", "Help");

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                Padding = new Padding(24, 16, 24, 16),
                BackColor = FigmaWindowsTheme.Paper
            };
            footer.Paint += delegate (object sender, PaintEventArgs e)
            {
                using (var p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };

            var btn = new FigmaRoundedButton
            {
                Text = "بستن",
                Width = 100,
                Height = 42,
                Dock = DockStyle.Left
            };
            FigmaWindowsTheme.ApplyPrimaryButton(btn);
            btn.Click += delegate { Close(); };
            footer.Controls.Add(btn);

            // کارت بدنه دور متن؛ پایین\u200Cترین خط بدنه خارج از کارت و کاملاً دیده می\u200Cشود.
            var bodyHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 12),
                BackColor = FigmaWindowsTheme.Paper,
                AutoScroll = true
            };
            // The card is docked Top rather than Fill, so its height comes only from layoutCard.
            // MinimumSize clamps any smaller height to 200 px.
            var card = new Panel
            {
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(247, 249, 252),
                Padding = new Padding(16),
                MinimumSize = new Size(0, 200)
            };
            card.Paint += delegate (object sender, PaintEventArgs e)
            {
                var r = card.ClientRectangle;
                // DrawRectangle covers width+1 by height+1 pixels, so shrinking by one keeps the
                // right and bottom border lines inside the client area.
                r.Width -= 1;
                r.Height -= 1;
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                using (var brush = new SolidBrush(Color.FromArgb(247, 249, 252)))
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    e.Graphics.FillRectangle(brush, r);
                    e.Graphics.DrawRectangle(pen, r);
                }
            };

            // AutoSize with a maximum height of 0 leaves the height unbounded and caps only the
            // width, so long text wraps instead of widening the card. A null body is shown as
            // empty.
            var text = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(480, 0),
                Text = body ?? "",
                Font = FigmaWindowsTheme.Font(10f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(4)
            };
            FigmaWindowsTheme.ApplyRtlLabel(text);
            // The text colour is set again after the RTL helper, so the final colour is the
            // primary text colour whatever that helper assigns.
            text.ForeColor = FigmaWindowsTheme.TextPrimary;

            // For example, a 560-px host gives innerW = 560 − 48 − 8 = 504, so the label is capped
            // at 504 − 32 = 472 px and the card is 504 px wide. Its height is the label's
            // preferred height + 32 + 8. The width never drops below 200, even in a very narrow
            // host.
            Action layoutCard = delegate
            {
                int innerW = Math.Max(200, bodyHost.ClientSize.Width - bodyHost.Padding.Horizontal - 8);
                text.MaximumSize = new Size(innerW - card.Padding.Horizontal, 0);
                text.Width = innerW - card.Padding.Horizontal;
                card.Width = innerW;
                card.Height = text.PreferredHeight + card.Padding.Vertical + 8;
            };
            bodyHost.Resize += delegate { layoutCard(); };

            card.Controls.Add(text);
            bodyHost.Controls.Add(card);

            // Docking is laid out from the last-added control back to the first, so the header and
            // footer claim their edges before the Fill body takes what remains.
            Controls.Add(bodyHost);
            Controls.Add(footer);
            Controls.Add(header);

            // The close button is both the accept and cancel button, so Enter and Escape both
            // trigger its Click and close the dialog.
            AcceptButton = btn;
            CancelButton = btn;
            KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.F1)
                {
                    e.Handled = true;
                    Close();
                }
            };
            // Sizes are final only once the form is shown, so the card is laid out again at that
            // point in case no Resize has fired yet.
            Shown += delegate { layoutCard(); };
        }

        /// <summary>
        /// With a null owner the dialog is shown without a parent. The using block disposes it
        /// after ShowDialog returns.
        /// </summary>
        public static void ShowHelp(IWin32Window owner, string title, string body)
        {
            using (var dlg = new QcHelpForm(title, body))
            {
                if (owner != null) dlg.ShowDialog(owner);
                else dlg.ShowDialog();
            }
        }
    }
}

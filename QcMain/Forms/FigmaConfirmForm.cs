/*
 * Shows a small right-to-left Yes/No confirmation dialog and reports whether the user chose Yes.
 * The static Ask methods build the form, show it modally over an owner and dispose it afterwards.
 * The constructor stacks a header, an optional centered detail line and a footer holding the two
 * buttons. The buttons set DialogResult themselves and close the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>Small Figma-like RTL confirmation modal used before destructive actions.</summary>
    public class FigmaConfirmForm : Form
    {
        private FigmaConfirmForm(string title, string message, string detail, string confirmText, string chipText, bool dangerConfirm)
        {
            Text = title;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            // The form is 40 pixels taller only when there is non-blank detail text, which is the
            // same test that adds the detail label below.
            ClientSize = new Size(440, string.IsNullOrWhiteSpace(detail) ? 196 : 236);
            Font = FigmaWindowsTheme.Font(9.5f);
            BackColor = FigmaWindowsTheme.Paper;

            // A blank or null chipText falls back to a fixed default chip label.
            FigmaModalHeader header = new FigmaModalHeader(title, message, string.IsNullOrWhiteSpace(chipText) ? "تأیید" : chipText);
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(24, 16, 24, 16) };
            footer.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen border = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(border, 0, 0, footer.Width, 0);
            };

            FigmaRoundedButton no = new FigmaRoundedButton { Text = "خیر", Width = 88, Height = 42 };
            FigmaWindowsTheme.ApplyGhostButton(no);
            no.Click += delegate { DialogResult = DialogResult.No; Close(); };

            FigmaRoundedButton yes = new FigmaRoundedButton
            {
                Text = confirmText,
                Width = Math.Max(120, TextRenderer.MeasureText(confirmText, Font).Width + 28),
                Height = 42
            };
            if (dangerConfirm) FigmaWindowsTheme.ApplyDangerButton(yes);
            else FigmaWindowsTheme.ApplyPrimaryButton(yes);
            yes.Click += delegate { DialogResult = DialogResult.Yes; Close(); };

            footer.Controls.Add(yes);
            footer.Controls.Add(no);
            // Pins Yes to the footer's inner right edge and No to its inner left edge. With a
            // 440-wide footer, a right padding of 24 and a 120-wide Yes, Yes sits at x 296. It
            // runs on footer resize and again when the form is first shown.
            Action layoutFooter = delegate
            {
                yes.Location = new Point(footer.Width - footer.Padding.Right - yes.Width, 16);
                no.Location = new Point(footer.Padding.Left, 16);
                yes.Height = 42;
                no.Height = 42;
            };
            footer.Resize += delegate { layoutFooter(); };
            Shown += delegate { layoutFooter(); };

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 24, 8), BackColor = FigmaWindowsTheme.Paper };
            if (!string.IsNullOrWhiteSpace(detail))
            {
                Label lblDetail = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 48,
                    Text = detail,
                    Font = FigmaWindowsTheme.Font(10f, FontStyle.Bold),
                    ForeColor = FigmaWindowsTheme.TextPrimary,
                    TextAlign = ContentAlignment.MiddleCenter,
                    RightToLeft = RightToLeft.Yes
                };
                body.Controls.Add(lblDetail);
            }

            // Body is added first so its Fill docking is laid out last and takes only the space
            // the footer and header leave.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
            CancelButton = no;
            // Both Enter and Escape resolve to No, so Yes is only reached by clicking it.
            AcceptButton = no;
        }

        public static bool Ask(IWin32Window owner, string title, string message, string detail = null, string confirmText = "بله، حذف")
        {
            // Uses a fixed chip label and the danger button style.
            return Ask(owner, title, message, detail, confirmText, "حذف", true);
        }

        public static bool Ask(IWin32Window owner, string title, string message, string detail, string confirmText, string chipText, bool dangerConfirm)
        {
            using (FigmaConfirmForm f = new FigmaConfirmForm(title, message, detail, confirmText, chipText, dangerConfirm))
                return f.ShowDialog(owner) == DialogResult.Yes;
        }
    }
}

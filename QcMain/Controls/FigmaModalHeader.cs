/*
 * Builds an 84-pixel header docked to the top of its parent, with a right-to-left
 * title-over-subtitle column and a rounded text chip docked to the left. The constructor creates
 * every child and hooks a paint handler that draws the bottom rule. BuildChip sizes the chip to
 * its text once and paints it itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Figma-style modal header: bold 15px title, secondary 9px subtitle on the right,
    /// and an info chip on the left. Sits above a 1px border separator.
    /// </summary>
    public class FigmaModalHeader : Panel
    {
        public FigmaModalHeader(string title, string subtitle, string chipText)
        {
            Height = 84;
            Dock = DockStyle.Top;
            BackColor = FigmaWindowsTheme.Paper;
            RightToLeft = RightToLeft.No;
            Padding = new Padding(24, 16, 24, 16);

            Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(FigmaWindowsTheme.Border))
                {
                    // Drawing at Height - 1 keeps the one-pixel rule inside the client area, where
                    // a line at Height would be clipped.
                    e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
                }
            };

            var textHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(12, 0, 0, 0), RightToLeft = RightToLeft.No };
            var titleLabel = new Label
            {
                Dock = DockStyle.Top, Height = 30, Text = title,
                Font = FigmaWindowsTheme.Font(15, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                BackColor = Color.Transparent, RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(titleLabel);
            // The colour is set again after ApplyRtlLabel so that the title ends with the primary
            // text colour whatever that call assigns.
            titleLabel.ForeColor = FigmaWindowsTheme.TextPrimary;
            var subtitleLabel = new Label
            {
                Dock = DockStyle.Top, Height = 22, Text = subtitle,
                Font = FigmaWindowsTheme.Font(9, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                BackColor = Color.Transparent, RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(subtitleLabel);
            textHost.Controls.Add(subtitleLabel);
            // Docking starts from the last-added control, so the title takes the top 30 pixels and
            // the subtitle sits below it.
            textHost.Controls.Add(titleLabel);

            // A null chip text becomes empty, so measuring and drawing always get a string.
            var chip = BuildChip(chipText ?? "");
            var chipWrap = new Panel { Dock = DockStyle.Left, Width = chip.Width, BackColor = Color.Transparent, RightToLeft = RightToLeft.No };
            // Keep the chip vertically centred whenever its host is resized.
            chipWrap.Resize += delegate
            {
                // The 16-pixel vertical padding leaves the wrapper 52 pixels high, so the 38-pixel
                // chip sits at y = 7; a wrapper shorter than the chip pins it to 0.
                chip.Location = new Point(0, Math.Max(0, (chipWrap.Height - chip.Height) / 2));
            };
            chipWrap.Controls.Add(chip);

            Controls.Add(textHost);
            // Added last so it docks first and claims the left edge before textHost fills the
            // remaining space.
            Controls.Add(chipWrap);
        }

        static Panel BuildChip(string text)
        {
            var f = FigmaWindowsTheme.Font(10, FontStyle.Regular);
            var size = TextRenderer.MeasureText(text, f);
            // Width is the measured text width plus 28 pixels, so a text 60 pixels wide gives an
            // 88-by-38 chip.
            var chip = new Panel
            {
                Width = size.Width + 28, Height = 38,
                BackColor = Color.Transparent, RightToLeft = RightToLeft.No
            };
            chip.Paint += delegate(object s, PaintEventArgs e)
            {
                FigmaWindowsTheme.FillParent(e.Graphics, chip);
                // With the fixed 38-pixel height this gives radius 19, a full pill shape.
                int r = Math.Max(8, chip.Height / 2);
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, chip.ClientRectangle, FigmaWindowsTheme.Paper, r, FigmaWindowsTheme.Border);
                TextRenderer.DrawText(e.Graphics, text, f, chip.ClientRectangle, FigmaWindowsTheme.TextSecondary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
            };
            FigmaWindowsTheme.EnableDoubleBuffer(chip);
            return chip;
        }
    }
}

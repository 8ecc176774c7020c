/*
 * Turns a FigmaTextBox into a search box with a rounder corner. It reserves a 26 px leading inset,
 * paints a magnifier over it after the base paint, and shows Cue through a FigmaWatermark attached
 * to the inner Box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>Search box: Figma text field with a magnifier on the leading side and a grey cue while empty.</summary>
    public class FigmaSearchField : FigmaTextBox
    {
        private string _cue = "";

        public FigmaSearchField()
        {
            CornerRadius = 12;
            Size = new Size(320, 40);
        }

        public string Cue
        {
            get { return _cue; }
            set
            {
                _cue = value ?? "";
                // The first assignment attaches the watermark; later assignments rewrite the text
                // of Box's first child, which is taken to be that watermark.
                if (Box.Controls.Count == 0)
                    FigmaWatermark.Attach(Box, _cue);
                else
                    Box.Controls[0].Text = _cue;
            }
        }

        protected override int LeadingInset { get { return 26; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int s = 16;
            // The 16 px magnifier sits 14 px from the leading edge, so it is on the right in RTL.
            // The previous smoothing mode is restored afterwards so later drawing on this Graphics
            // keeps it.
            float x = RightToLeft == RightToLeft.Yes ? Width - 14 - s : 14, y = (Height - s) / 2f;
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(FigmaWindowsTheme.TextTertiary, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawEllipse(pen, x + 1, y + 1, s * 0.62f, s * 0.62f);
                g.DrawLine(pen, x + s * 0.6f, y + s * 0.6f, x + s - 1, y + s - 1);
            }
            g.SmoothingMode = old;
        }
    }
}

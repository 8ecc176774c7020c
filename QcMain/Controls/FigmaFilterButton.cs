/*
 * Extends FigmaRoundedButton with a funnel glyph and a single FilterActive flag. The constructor
 * sets the caption, corner radius, glyph gap and DrawFunnel as the glyph. Setting FilterActive
 * re-derives every colour and the font weight from that one flag, so setting it is the only call
 * needed to switch between the resting and highlighted look.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>Toolbar filter button: funnel glyph and caption; tinted while a filter is applied.</summary>
    public class FigmaFilterButton : FigmaRoundedButton
    {
        private bool _active;

        public FigmaFilterButton()
        {
            Text = "فیلتر";
            CornerRadius = 12;
            GlyphGap = 8;
            Glyph = DrawFunnel;
            // Goes through the property rather than the field so the inactive colours and font are
            // applied at construction.
            FilterActive = false;
        }

        public bool FilterActive
        {
            get { return _active; }
            set
            {
                _active = value;
                Color accent = FigmaWindowsTheme.Primary;
                // While active, background, hover and outline are tints of the primary colour with
                // factors 0.08, 0.16 and 0.45.
                BackColor = value ? FigmaWindowsTheme.Tint(accent, 0.08f) : FigmaWindowsTheme.Paper;
                ForeColor = value ? accent : FigmaWindowsTheme.TextSecondary;
                OutlineColor = value ? FigmaWindowsTheme.Tint(accent, 0.45f) : FigmaWindowsTheme.BorderMuted;
                HoverBackColor = value ? FigmaWindowsTheme.Tint(accent, 0.16f) : FigmaWindowsTheme.PillBg;
                // A new font is created on every set; it is bold while the filter is active.
                Font = FigmaWindowsTheme.Font(10f, value ? FontStyle.Bold : FontStyle.Regular);
                Invalidate();
            }
        }

        public int PreferredContentWidth()
        {
            return PreferredGlyphWidth(16);
        }

        /// <summary>Outline funnel drawn in the given colour inside r.</summary>
        internal static void DrawFunnel(Graphics g, Rectangle r, Color color)
        {
            // Draws inside the largest square that fits, centred in r. Points are fractions of its
            // side s: the rim runs from 10% to 90% at 15% height and narrows to a neck between 42%
            // and 58% at 52%. The stem then ends at 85% on the right and 75% on the left, which
            // slants the tip.
            float s = Math.Min(r.Width, r.Height), x = r.X + (r.Width - s) / 2f, y = r.Y + (r.Height - s) / 2f;
            var pts = new[]
            {
                new PointF(x + s * 0.1f, y + s * 0.15f), new PointF(x + s * 0.9f, y + s * 0.15f),
                new PointF(x + s * 0.58f, y + s * 0.52f), new PointF(x + s * 0.58f, y + s * 0.85f),
                new PointF(x + s * 0.42f, y + s * 0.75f), new PointF(x + s * 0.42f, y + s * 0.52f)
            };
            // The caller's smoothing mode is saved and restored so the Graphics is left as it was
            // given.
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Line width scales with the glyph but never drops below 1.3; s = 16 gives about 1.45.
            using (var pen = new Pen(color, Math.Max(1.3f, s / 11f)) { LineJoin = LineJoin.Round })
                g.DrawPolygon(pen, pts);
            g.SmoothingMode = old;
        }
    }
}

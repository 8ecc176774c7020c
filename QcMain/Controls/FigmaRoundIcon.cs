/*
 * Paints a small round action button by hand. It draws the parent's background, then a disc in
 * DiscColor, a faint ring while the pointer is over it, and one glyph centred in the disc. Every
 * property setter and the enter/leave handlers only store a value and call Invalidate, so each
 * change appears at the next OnPaint. The glyph has a fixed priority: UseTrashGlyph wins over
 * Icon, and the drawn gear appears only when neither applies.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Round icon button (card actions): a coloured disc with the Icon fitted inside, or a drawn trash can,
    /// or, when the icon art is missing, a drawn gear in GlyphColor.
    /// </summary>
    public class FigmaRoundIcon : Control
    {
        private Color _disc = FigmaWindowsTheme.NavActiveBg;
        private Color _glyph = FigmaWindowsTheme.Primary;
        private Image _icon;
        private bool _trash;
        /// <summary>
        /// Set by the mouse enter/leave handlers and read only by OnPaint, which adds the ring
        /// while it is true.
        /// </summary>
        private bool _hover;

        public FigmaRoundIcon()
        {
            // All drawing happens in OnPaint and OnPaintBackground; transparency is supported
            // because the background is copied from the parent.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(32, 32);
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        public Color DiscColor { get { return _disc; } set { _disc = value; Invalidate(); } }
        public Color GlyphColor { get { return _glyph; } set { _glyph = value; Invalidate(); } }
        public Image Icon { get { return _icon; } set { _icon = value; Invalidate(); } }
        public bool UseTrashGlyph { get { return _trash; } set { _trash = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Filling from the parent makes the corners outside the disc match whatever lies
            // behind the control.
            FigmaWindowsTheme.FillParent(pevent.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FigmaWindowsTheme.EnablePaintSmoothing(g);
            FigmaWindowsTheme.FillParent(g, this);
            // The disc uses the shorter side minus one so its outline stays inside the bounds; a
            // 32x32 control gives d = 31 and a disc at (0, 0, 31, 31).
            int d = Math.Min(Width, Height) - 1;
            var disc = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            using (var b = new SolidBrush(_disc))
                g.FillEllipse(b, disc);
            if (_hover)
                using (var pen = new Pen(FigmaWindowsTheme.Tint(_glyph, 0.5f)))
                    g.DrawEllipse(pen, disc);

            // The glyph box is 9/16 of the disc, centred in it: d = 31 gives s = 17 by integer
            // division and r = (7, 7, 17, 17).
            int s = d * 9 / 16;
            var r = new Rectangle(disc.X + (d - s) / 2, disc.Y + (d - s) / 2, s, s);
            // The stroke grows with the glyph but never drops below 1.4; s = 17 gives 1.7.
            using (var pen = new Pen(_glyph, Math.Max(1.4f, s / 10f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                // Trash can: a lid line at 20% of the height, a handle across the top from 35% to
                // 65%, a body tapering from the lid to the bottom, and two slightly slanted ribs.
                if (_trash)
                {
                    g.DrawLine(pen, r.X, r.Y + s * 0.2f, r.Right, r.Y + s * 0.2f);
                    g.DrawLine(pen, r.X + s * 0.35f, r.Y, r.X + s * 0.65f, r.Y);
                    g.DrawPolygon(pen, new[] { new PointF(r.X + s * 0.12f, r.Y + s * 0.2f), new PointF(r.X + s * 0.22f, r.Bottom),
                        new PointF(r.X + s * 0.78f, r.Bottom), new PointF(r.X + s * 0.88f, r.Y + s * 0.2f) });
                    g.DrawLine(pen, r.X + s * 0.4f, r.Y + s * 0.4f, r.X + s * 0.42f, r.Y + s * 0.8f);
                    g.DrawLine(pen, r.X + s * 0.6f, r.Y + s * 0.4f, r.X + s * 0.58f, r.Y + s * 0.8f);
                }
                else if (_icon != null)
                {
                    FigmaAssets.DrawFitted(g, _icon, r);
                }
                else
                {
                    // Gear: eight spokes from radius 0.3s to 0.5s, a ring of radius 0.3s and a hub
                    // of radius 0.1s, all around the box centre.
                    float cx = r.X + s / 2f, cy = r.Y + s / 2f;
                    for (int i = 0; i < 8; i++)
                    {
                        // Steps of pi/4 give spokes at 0, 45, 90 … 315 degrees.
                        double a = i * Math.PI / 4;
                        g.DrawLine(pen, cx + (float)Math.Cos(a) * s * 0.3f, cy + (float)Math.Sin(a) * s * 0.3f,
                            cx + (float)Math.Cos(a) * s * 0.5f, cy + (float)Math.Sin(a) * s * 0.5f);
                    }
                    g.DrawEllipse(pen, cx - s * 0.3f, cy - s * 0.3f, s * 0.6f, s * 0.6f);
                    g.DrawEllipse(pen, cx - s * 0.1f, cy - s * 0.1f, s * 0.2f, s * 0.2f);
                }
            }
        }
    }
}

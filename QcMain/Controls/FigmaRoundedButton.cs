/*
 * Draws a Button entirely by itself. It paints the parent's background and a rounded fill with an
 * optional outline, then either a lone chevron or text with an optional glyph. Colours are
 * resolved again on each paint in a fixed order: BackColor and ForeColor, then hover overrides or
 * FlatAppearance fallbacks, and the disabled tint last. Glyph and text placement is mirrored when
 * RightToLeft is Yes, which the constructor sets by default. PreferredGlyphWidth measures text the
 * same way OnPaint does, so callers can size the button before it is shown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Figma button: owner-drawn rounded fill with an optional outline, hover colours, a glyph beside the
    /// text, or a lone chevron (carousel arrows). Outline and hover colours not set here fall back to
    /// FlatAppearance, where the theme's Apply*Button helpers put them.
    /// </summary>
    public class FigmaRoundedButton : Button
    {
        /// <summary>
        /// The setter clamps negative values to 0, and every change repaints.
        /// </summary>
        private int _radius = 10;
        private bool _hover;

        public FigmaRoundedButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            BackColor = FigmaWindowsTheme.Paper;
            ForeColor = FigmaWindowsTheme.TextPrimary;
            Font = FigmaWindowsTheme.Font(10f);
            Cursor = Cursors.Hand;
            RightToLeft = RightToLeft.Yes;
            GlyphSize = 16;
            GlyphGap = 6;
        }

        public int CornerRadius
        {
            get { return _radius; }
            set { _radius = Math.Max(0, value); Invalidate(); }
        }

        /// <summary>
        /// These stay null until set; null means OnPaint falls back to FlatAppearance or keeps the
        /// normal colour.
        /// </summary>
        public Color? OutlineColor { get; set; }
        public Color? HoverBackColor { get; set; }
        public Color? HoverOutlineColor { get; set; }

        /// <summary>Draws an icon in the given rectangle and colour, beside the text (leading side).</summary>
        public Action<Graphics, Rectangle, Color> Glyph { get; set; }
        /// <summary>
        /// Width and height of the square box passed to Glyph.
        /// </summary>
        public int GlyphSize { get; set; }
        /// <summary>
        /// Space between glyph and text; OnPaint drops it when Text is empty.
        /// </summary>
        public int GlyphGap { get; set; }

        /// <summary>
        /// When true, OnPaint draws only the chevron and skips text and glyph.
        /// </summary>
        public bool DrawChevron { get; set; }
        public bool ChevronPointRight { get; set; }
        /// <summary>
        /// Color.Empty, the default, means the chevron uses the resolved text colour.
        /// </summary>
        public Color ChevronColor { get; set; }
        public Color HoverChevronColor { get; set; }

        /// <summary>Width that fits the glyph, the gap and the text, with padding on both sides.</summary>
        public int PreferredGlyphWidth(int padding)
        {
            // Empty text counts as zero width. For example, padding 12, text 60 and a glyph with
            // 16 + 6 give 24 + 60 + 22 = 106.
            int text = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font).Width;
            return padding * 2 + text + (Glyph != null ? GlyphSize + GlyphGap : 0);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            FigmaWindowsTheme.FillParent(pevent.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FigmaWindowsTheme.EnablePaintSmoothing(g);
            FigmaWindowsTheme.FillParent(g, this);

            // Hover styling applies only while the button is enabled.
            bool hover = _hover && Enabled;
            Color back = BackColor;
            // HoverBackColor wins; otherwise FlatAppearance.MouseOverBackColor is used when it is
            // set, else the normal back colour stays.
            if (hover)
                back = HoverBackColor ?? (FlatAppearance.MouseOverBackColor.IsEmpty ? back : FlatAppearance.MouseOverBackColor);
            Color? outline = OutlineColor;
            // The FlatAppearance border is used only when no OutlineColor is set, its size is
            // positive and its colour is not empty.
            if (!outline.HasValue && FlatAppearance.BorderSize > 0 && !FlatAppearance.BorderColor.IsEmpty)
                outline = FlatAppearance.BorderColor;
            // The hover outline replaces either source of outline.
            if (hover && HoverOutlineColor.HasValue)
                outline = HoverOutlineColor;
            Color fore = ForeColor;
            // Disabled buttons fade back and text by 0.45 and the outline by 0.6; this runs after
            // hover has already been ruled out.
            if (!Enabled)
            {
                back = FigmaWindowsTheme.Tint(back, 0.45f);
                fore = FigmaWindowsTheme.Tint(fore, 0.45f);
                if (outline.HasValue) outline = FigmaWindowsTheme.Tint(outline.Value, 0.6f);
            }
            FigmaWindowsTheme.PaintRoundedFill(g, ClientRectangle, back, _radius, outline);

            if (DrawChevron)
            {
                Color c = ChevronColor.IsEmpty ? fore : ChevronColor;
                if (hover && !HoverChevronColor.IsEmpty) c = HoverChevronColor;
                // A disabled chevron is always BorderMuted, whatever the other colour settings
                // are.
                if (!Enabled) c = FigmaWindowsTheme.BorderMuted;
                PaintChevron(g, c);
                return;
            }

            bool rtl = RightToLeft == RightToLeft.Yes;
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            if (rtl) flags |= TextFormatFlags.RightToLeft;
            // Text and glyph are laid out 8 px in from each side.
            Rectangle content = Rectangle.Inflate(ClientRectangle, -8, 0);
            if (Glyph == null)
            {
                // RtlTranslateContent swaps left and right alignments when RightToLeft is Yes, so
                // MiddleLeft draws on the right in an RTL button.
                ContentAlignment align = RtlTranslateContent(TextAlign);
                if ((align & (ContentAlignment.TopLeft | ContentAlignment.MiddleLeft | ContentAlignment.BottomLeft)) != 0)
                    flags |= TextFormatFlags.Left;
                else if ((align & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0)
                    flags |= TextFormatFlags.Right;
                else
                    flags |= TextFormatFlags.HorizontalCenter;
                // Left- or right-aligned text is inset by a further 4 px on each side; centred
                // text is not.
                if ((flags & TextFormatFlags.HorizontalCenter) == 0) content.Inflate(-4, 0);
                TextRenderer.DrawText(g, Text, Font, content, fore, flags);
                return;
            }

            // With a glyph, the glyph, gap and text form one block. Its width is capped at the
            // content width, and the block is centred.
            int textW = string.IsNullOrEmpty(Text) ? 0 : TextRenderer.MeasureText(Text, Font).Width;
            int gap = textW > 0 ? GlyphGap : 0;
            int total = Math.Min(content.Width, GlyphSize + gap + textW);
            int x = content.X + (content.Width - total) / 2;
            // RTL puts the glyph at the block's right end and the text at its left. Example: width
            // 120 (content 8..112), glyph 16, gap 6, text 50 gives total 72 and x = 24; in RTL the
            // glyph is at 80 and the text at 24, otherwise the glyph is at 24 and the text at 46.
            var glyph = new Rectangle(rtl ? x + total - GlyphSize : x, (Height - GlyphSize) / 2, GlyphSize, GlyphSize);
            // When the block has been capped, the text box shrinks and is clamped at zero, and the
            // text ends in an ellipsis.
            var text = new Rectangle(rtl ? x : x + GlyphSize + gap, 0, Math.Max(0, total - GlyphSize - gap), Height);
            // The glyph gets the resolved text colour, so the disabled fade applies to it too.
            Glyph(g, glyph, fore);
            if (textW > 0)
                TextRenderer.DrawText(g, Text, Font, text, fore, flags | TextFormatFlags.HorizontalCenter);
        }

        private void PaintChevron(Graphics g, Color color)
        {
            // The arm half-length is a sixth of the shorter side. For 36x36, s = 6 and dx = 3, so
            // a right-pointing chevron runs (15,12)→(21,18)→(15,24) with a 2.4 px pen.
            float s = Math.Min(Width, Height) / 6f;
            float cx = Width / 2f, cy = Height / 2f;
            float dx = ChevronPointRight ? s / 2f : -s / 2f;
            using (var pen = new Pen(color, Math.Max(1.6f, s / 2.5f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(pen, new[] { new PointF(cx - dx, cy - s), new PointF(cx + dx, cy), new PointF(cx - dx, cy + s) });
        }
    }
}

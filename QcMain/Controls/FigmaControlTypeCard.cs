/*
 * Draws one selectable card for a QcControlTypeItem entirely in OnPaint. Hover and selection are
 * kept in two flags, and each change to them repaints the card. The card never selects itself: a
 * click only raises CardClick, and the look changes only when a caller sets Selected. The
 * right-to-left layout is placed by hand: the radio disc sits 36 px in from the right edge, the
 * title and subtitle end 10 px to its left, and an optional badge at the left end of the title row
 * narrows the title.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Models;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Card of one control type in the picker: radio disc, title, subtitle and a «پیشنهادی» badge, RTL;
    /// the selected card is tinted with a primary border.
    /// </summary>
    public class FigmaControlTypeCard : UserControl
    {
        /// <summary>
        /// Changed only through Selected, which also repaints.
        /// </summary>
        bool _selected;
        /// <summary>
        /// True between MouseEnter and MouseLeave; it only affects the border colour of an
        /// unselected card.
        /// </summary>
        bool _hover;

        /// <summary>
        /// Raised on every click of the card; Selected is left unchanged.
        /// </summary>
        public event EventHandler CardClick;

        public QcControlTypeItem Item { get; private set; }

        /// <summary>
        /// Item may be null; painting then shows an empty title and subtitle and no badge.
        /// </summary>
        public FigmaControlTypeCard(QcControlTypeItem item)
        {
            Item = item;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The fixed paint offsets below fit this default size: badge at 14 px, title row from
            // y 12, subtitle from y 46 with 36 px for wrapped lines.
            Size = new Size(276, 96);
            Margin = new Padding(6);
            BackColor = FigmaWindowsTheme.Paper;
            RightToLeft = RightToLeft.Yes;
            Cursor = Cursors.Hand;
            MouseEnter += delegate { _hover = true; Invalidate(); };
            MouseLeave += delegate { _hover = false; Invalidate(); };
            Click += delegate { if (CardClick != null) CardClick(this, EventArgs.Empty); };
        }

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FigmaWindowsTheme.FillParent(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            FigmaWindowsTheme.EnablePaintSmoothing(g);
            // Selection outranks hover, and hover outranks the resting border; the selected border
            // is also 2 px wide instead of 1.
            Color border = _selected ? FigmaWindowsTheme.Primary : _hover ? FigmaWindowsTheme.BorderMuted : FigmaWindowsTheme.CardBorder;
            FigmaWindowsTheme.PaintRoundedFill(g, ClientRectangle, _selected ? FigmaWindowsTheme.PrimarySoft : FigmaWindowsTheme.Paper,
                12, border, _selected ? 2f : 1f);

            // radio disc at the top right
            var disc = new Rectangle(Width - 36, 18, 18, 18);
            using (var pen = new Pen(_selected ? FigmaWindowsTheme.Primary : FigmaWindowsTheme.BorderMuted, 1.5f))
                g.DrawEllipse(pen, disc);
            // The inner dot is inset 4 px on each side, so an 18 px disc gets a 10 px dot.
            if (_selected)
                using (var b = new SolidBrush(FigmaWindowsTheme.Primary))
                    g.FillEllipse(b, disc.X + 4, disc.Y + 4, disc.Width - 8, disc.Height - 8);

            const TextFormatFlags flags = TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter
                                          | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            // With the default width of 276, the disc starts at x 240, so the text ends at x 230.
            int textRight = disc.X - 10;
            string title = Item != null ? Item.TitleFa ?? "" : "";
            using (var titleFont = FigmaWindowsTheme.Font(11f, FontStyle.Bold))
            using (var subFont = FigmaWindowsTheme.Font(9f))
            {
                // Stays 0 when there is no badge, so the title then starts at x 22.
                int badgeW = 0;
                if (Item != null && Item.IsRecommended)
                {
                    using (var badgeFont = FigmaWindowsTheme.Font(8f, FontStyle.Bold))
                    {
                        const string caption = "پیشنهادی";
                        // Measured caption width plus 8 px of padding on each side.
                        badgeW = TextRenderer.MeasureText(caption, badgeFont).Width + 16;
                        var badge = new Rectangle(14, 14, badgeW, 24);
                        FigmaWindowsTheme.PaintRoundedFill(g, badge, FigmaWindowsTheme.SuccessBg, 12);
                        TextRenderer.DrawText(g, caption, badgeFont, badge, FigmaWindowsTheme.Success,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    }
                }
                // The title's right edge always lands on textRight: x = 22 + badgeW and width =
                // textRight - 22 - badgeW. For example, textRight 230 and badgeW 60 give x 82 and
                // width 148.
                TextRenderer.DrawText(g, title, titleFont, new Rectangle(14 + badgeW + 8, 12, textRight - 22 - badgeW, 30),
                    _selected ? FigmaWindowsTheme.Primary : FigmaWindowsTheme.TextTitle, flags);
                // The subtitle spans the full text width under the title and wraps, with an
                // ellipsis once its 36 px height is used up.
                TextRenderer.DrawText(g, Item != null ? Item.SubtitleFa ?? "" : "", subFont,
                    new Rectangle(14, 46, textRight - 14, 36), FigmaWindowsTheme.TextSecondary, flags | TextFormatFlags.WordBreak);
            }
        }
    }
}

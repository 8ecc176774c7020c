/*
 * Segmented tab strip whose titles are fixed at construction. Segments() is the only layout
 * source, and it recomputes rectangles from the titles and current size on every paint and mouse
 * event. A mouse-down selects the segment under the pointer through SelectedIndex, which raises
 * SelectedIndexChanged only when the index really changes. Mouse movement tracks a hot segment
 * that changes only the text colour of unselected titles.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// Segmented tabs: a grey pill track holding one segment per title, the selected one white with the
    /// primary text. Segments fit their titles and start from the leading (right, RTL) edge.
    /// </summary>
    public class FigmaSegmentTabs : Control
    {
        /// <summary>
        /// Null titles become an empty array. Painting then stops after the background, and any
        /// SelectedIndex assignment throws.
        /// </summary>
        private readonly string[] _titles;
        private int _index;
        /// <summary>
        /// -1 means no segment is under the pointer.
        /// </summary>
        private int _hot = -1;

        public event EventHandler SelectedIndexChanged;

        public FigmaSegmentTabs(params string[] titles)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _titles = titles ?? new string[0];
            Dock = DockStyle.Top;
            Height = 48;
            Font = FigmaWindowsTheme.Font(10f);
            RightToLeft = RightToLeft.Yes;
            Cursor = Cursors.Hand;
            TabStop = false;
        }

        public int SelectedIndex
        {
            get { return _index; }
            set
            {
                // Out-of-range values throw; assigning the current index does nothing and raises
                // no event.
                if (value < 0 || value >= _titles.Length) throw new ArgumentOutOfRangeException("value");
                if (value == _index) return;
                _index = value;
                Invalidate();
                // The handler is copied to a local before the null check and the call.
                var handler = SelectedIndexChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Bounds of each segment, in title order.</summary>
        private Rectangle[] Segments()
        {
            var result = new Rectangle[_titles.Length];
            // The strip is at most 40 px tall, placed 4 px below centre, and each segment is 8 px
            // shorter. Height 48 gives h = 40, y = 8 and segments spanning 8..40.
            int h = Math.Min(40, Height - 4), y = (Height - h) / 2 + 4;
            int[] w = new int[_titles.Length];
            int total = 0;
            // Titles are measured in bold, the selected font, plus 28 px padding, so a title still
            // fits when it becomes selected.
            using (var bold = FigmaWindowsTheme.Font(Font.Size, FontStyle.Bold))
                for (int i = 0; i < w.Length; i++)
                    total += w[i] = TextRenderer.MeasureText(_titles[i] ?? "", bold).Width + 28;
            // Widths shrink proportionally when they exceed the width minus 8. A 400 px total in a
            // 308 px control scales by 0.75, so a 120 px segment becomes 90.
            float scale = total > Width - 8 && total > 0 ? (Width - 8) / (float)total : 1f;
            bool rtl = RightToLeft == RightToLeft.Yes;
            // Layout starts 4 px from the leading edge; in RTL each segment is placed to the left
            // of the previous one.
            int x = rtl ? Width - 4 : 4;
            for (int i = 0; i < w.Length; i++)
            {
                int wi = (int)(w[i] * scale);
                result[i] = new Rectangle(rtl ? x - wi : x, y, wi, h - 8);
                x += rtl ? -wi : wi;
            }
            return result;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Segments are adjacent and do not overlap, so at most one contains the point.
            Rectangle[] seg = Segments();
            for (int i = 0; i < seg.Length; i++)
                if (seg[i].Contains(e.Location))
                    SelectedIndex = i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // FindIndex gives -1 off every segment; a repaint happens only when the hot segment
            // changes.
            int hot = Array.FindIndex(Segments(), r => r.Contains(e.Location));
            if (hot != _hot) { _hot = hot; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hot = -1;
            Invalidate();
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
            Rectangle[] seg = Segments();
            if (seg.Length == 0) return;
            // Segments are contiguous, so the union of the first and last covers them all; 4 px of
            // margin makes the grey track.
            Rectangle track = Rectangle.Union(seg[0], seg[seg.Length - 1]);
            track.Inflate(4, 4);
            FigmaWindowsTheme.PaintRoundedFill(g, track, FigmaWindowsTheme.PillBg, 12);
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                                    | TextFormatFlags.EndEllipsis | (RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft : TextFormatFlags.Default);
            for (int i = 0; i < seg.Length; i++)
            {
                bool selected = i == _index;
                // Only the selected segment gets its own white fill and border, with a radius of 9
                // inside the track's 12.
                if (selected)
                    FigmaWindowsTheme.PaintRoundedFill(g, seg[i], FigmaWindowsTheme.Paper, 9, FigmaWindowsTheme.Border);
                Color fore = selected ? FigmaWindowsTheme.Primary : (i == _hot ? FigmaWindowsTheme.TextPrimary : FigmaWindowsTheme.TextSecondary);
                // A font is created for each segment on every paint and disposed right after
                // drawing.
                using (var font = FigmaWindowsTheme.Font(Font.Size, selected ? FontStyle.Bold : FontStyle.Regular))
                    TextRenderer.DrawText(g, _titles[i], font, seg[i], fore, flags);
            }
        }
    }
}

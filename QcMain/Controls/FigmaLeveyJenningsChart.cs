/*
 * Plots points whose Y is already a Z score. SetData stores the mean and SD only to label the ±k
 * SD lines; Clear empties the chart and shows a message instead. Each paint recomputes the
 * vertical range, plot rectangle and label spacing and keeps the plot and range in fields. XOf,
 * YOf and HitTest reuse those fields, so hit testing follows the last painted layout. Mouse moves
 * track the nearest point within HitRadius, enlarging it and showing its tooltip, and a double
 * click on a point raises PointDoubleClick. Subclasses move the plot by overriding ChartArea.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QcMain.Models;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// چارت لوی-جنینگز: نقاط به ترتیب ران (Y بر حسب SD از میانگین)، خط میانگین و ±۱/۲/۳ SD با مقدار هر خط،
    /// رنگ نقطه بر اساس شدت قانون، حلقه برای نتیجه ویرایش‌شده، راهنمای نقطه زیر ماوس و دوبار کلیک روی نقطه.
    /// </summary>
    public class FigmaLeveyJenningsChart : Control
    {
        /// <summary>
        /// Ring colour drawn around points whose Changed flag is set.
        /// </summary>
        public static readonly Color ChangedColor = Color.FromArgb(30, 41, 59);

        /// <summary>
        /// Farthest distance in pixels between the cursor and a point centre at which HitTest still
        /// picks that point.
        /// </summary>
        const int HitRadius = 9;
        static readonly Font MessageFont = FigmaWindowsTheme.Font(10f);
        static readonly Font TipFont = FigmaWindowsTheme.Font(8.5f);

        readonly List<FigmaChartPoint> _points = new List<FigmaChartPoint>();
        double _mean, _sd;
        string _message = "";
        /// <summary>
        /// Index of the hovered point, or -1; reset whenever the points are replaced or cleared.
        /// </summary>
        int _hover = -1;
        Color _accent = FigmaWindowsTheme.Primary;
        /// <summary>
        /// Plot rectangle from the last paint; it is Empty when there were no points, which makes
        /// HitTest return -1.
        /// </summary>
        Rectangle _plot;
        /// <summary>
        /// Half the vertical span, in SD units, from the last paint.
        /// </summary>
        double _range = 1;

        public event EventHandler<FigmaChartPointEventArgs> PointDoubleClick;

        public FigmaLeveyJenningsChart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = FigmaWindowsTheme.Paper;
            Font = FigmaWindowsTheme.Font(8f);
        }

        public Color Accent
        {
            get { return _accent; }
            set { _accent = value; Invalidate(); }
        }

        /// <summary>نقاط (Y = Z) با میانگین و SD که مقدار خطوط را می‌دهند.</summary>
        public void SetData(IEnumerable<FigmaChartPoint> points, double mean, double sd)
        {
            _points.Clear();
            // A null sequence gives an empty chart and null elements are dropped; the message is
            // cleared, so an empty list paints nothing.
            if (points != null) _points.AddRange(points.Where(p => p != null));
            _mean = mean;
            _sd = sd;
            _message = "";
            _hover = -1;
            Invalidate();
        }

        /// <summary>چارت را خالی می‌کند و پیام را (اگر باشد) وسط آن نشان می‌دهد.</summary>
        public void Clear(string message)
        {
            // Mean and SD are kept; only the points and the message change.
            _points.Clear();
            _message = message ?? "";
            _hover = -1;
            Invalidate();
        }

        /// <summary>ناحیه‌ای از کنترل که چارت در آن کشیده می‌شود.</summary>
        protected virtual Rectangle ChartArea
        {
            get { return ClientRectangle; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            FigmaWindowsTheme.EnablePaintSmoothing(g);
            Rectangle area = ChartArea;
            if (_points.Count == 0)
            {
                _plot = Rectangle.Empty;
                TextRenderer.DrawText(g, _message, MessageFont, area, FigmaWindowsTheme.TextDisabled,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.RightToLeft);
                return;
            }

            // At least 3.5 SD so the ±3 lines always fit with a margin; otherwise the largest |Y|
            // plus 0.5, so a max |Y| of 4.2 gives 4.7.
            _range = Math.Max(3.5, _points.Max(p => Math.Abs(p.Y)) + 0.5);
            // Value labels for mean + k·sd with k from -3 to 3; left ends as the widest label, and
            // the plot starts after it.
            string[] values = new string[7];
            int left = 0;
            for (int k = -3; k <= 3; k++)
            {
                values[k + 3] = (_mean + k * _sd).ToString("0.##", CultureInfo.InvariantCulture);
                left = Math.Max(left, TextRenderer.MeasureText(values[k + 3], Font).Width);
            }
            // Insets are label width + 10 on the left, 12 on top, 44 on the right for the tags
            // such as "+3SD", and 28 at the bottom for the axis labels; each size is floored at
            // 10.
            _plot = new Rectangle(area.X + left + 10, area.Y + 12, Math.Max(10, area.Width - left - 10 - 44), Math.Max(10, area.Height - 12 - 28));

            float perSd = _plot.Height / 2f / (float)_range;
            for (int k = -3; k <= 3; k++)
            {
                int y = (int)YOf(k);
                Color c = k == 0 ? FigmaWindowsTheme.TextTertiary : Math.Abs(k) == 1 ? FigmaWindowsTheme.BorderMuted
                    : Math.Abs(k) == 2 ? FigmaWindowsTheme.Warning : FigmaWindowsTheme.Error;
                using (Pen pen = new Pen(c, k == 0 ? 1.5f : 1f) { DashStyle = k == 0 ? DashStyle.Solid : DashStyle.Dash })
                    g.DrawLine(pen, _plot.Left, y, _plot.Right, y);
                // Thins the side labels: from 13 px per SD all seven are drawn, from 7 to 13 only
                // the mean and ±2 SD, and below 7 only the mean.
                if (perSd < 13 && k != 0 && (Math.Abs(k) != 2 || perSd < 7)) continue; // برچسب‌ها روی هم نیفتند
                string tag = k == 0 ? "Mean" : (k > 0 ? "+" : "-") + Math.Abs(k) + "SD";
                TextRenderer.DrawText(g, values[k + 3], Font, new Rectangle(area.X, y - 8, left + 6, 16), FigmaWindowsTheme.TextTertiary,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The tag takes its line's colour, except that the pale ±1 SD line colour is
                // swapped for a text colour.
                TextRenderer.DrawText(g, tag, Font, new Point(_plot.Right + 4, y - 7), c == FigmaWindowsTheme.BorderMuted ? FigmaWindowsTheme.TextTertiary : c);
            }

            // برچسب‌های محور افقی، با فاصله‌ای که روی هم نیفتند
            int labelW = _points.Max(p => TextRenderer.MeasureText(p.Label ?? "", Font).Width) + 10;
            // Spacing matches XOf, which keeps a 12 px inset at each end.
            float spacing = _points.Count > 1 ? (_plot.Width - 24f) / (_points.Count - 1) : _plot.Width;
            int step = Math.Max(1, (int)Math.Ceiling(labelW / Math.Max(1f, spacing)));
            for (int i = 0; i < _points.Count; i += step)
            {
                int x = (int)XOf(i);
                using (Pen tick = new Pen(FigmaWindowsTheme.Border))
                    g.DrawLine(tick, x, _plot.Top, x, _plot.Bottom);
                TextRenderer.DrawText(g, _points[i].Label ?? "", Font, new Rectangle(x - labelW / 2, _plot.Bottom + 6, labelW, 18),
                    FigmaWindowsTheme.TextTertiary, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }

            PointF[] pts = _points.Select((p, i) => new PointF(XOf(i), YOf(p.Y))).ToArray();
            // The connecting line needs at least two points.
            if (pts.Length > 1)
                using (Pen line = new Pen(FigmaWindowsTheme.Tint(_accent, 0.55f), 1.6f))
                    g.DrawLines(line, pts);

            for (int i = 0; i < pts.Length; i++)
            {
                FigmaChartPoint p = _points[i];
                float r = i == _hover ? 6f : 4.5f;
                // نقطه بی‌خطا توخالی به رنگ سطح، هشدار و رد توپر
                bool ok = p.Severity == QcRuleSeverity.None;
                Color fill = ok ? FigmaWindowsTheme.Paper : p.Severity == QcRuleSeverity.Reject ? FigmaWindowsTheme.Error : FigmaWindowsTheme.Warning;
                // The ring is drawn first, 3 px outside the disc.
                if (p.Changed)
                    using (Pen ring = new Pen(ChangedColor, 2f))
                        g.DrawEllipse(ring, pts[i].X - r - 3, pts[i].Y - r - 3, (r + 3) * 2, (r + 3) * 2);
                using (SolidBrush b = new SolidBrush(fill))
                    g.FillEllipse(b, pts[i].X - r, pts[i].Y - r, r * 2, r * 2);
                // Unflagged points are hollow with a 2 px accent edge; flagged points are solid
                // with a white edge.
                using (Pen edge = new Pen(ok ? _accent : Color.White, ok ? 2f : 1.5f))
                    g.DrawEllipse(edge, pts[i].X - r, pts[i].Y - r, r * 2, r * 2);
            }

            if (_hover >= 0 && _hover < _points.Count && !string.IsNullOrEmpty(_points[_hover].Tooltip))
                PaintTooltip(g, _points[_hover].Tooltip, pts[_hover]);
        }

        void PaintTooltip(Graphics g, string text, PointF at)
        {
            // Any character in the Arabic-script block U+0600–U+06FF switches the tooltip to
            // right-aligned RTL text.
            bool rtl = text.Any(ch => ch >= '\u0600' && ch <= '\u06FF');
            TextFormatFlags flags = TextFormatFlags.NoPrefix | (rtl ? TextFormatFlags.Right | TextFormatFlags.RightToLeft : TextFormatFlags.Left);
            Size size = TextRenderer.MeasureText(text, TipFont);
            // The box sits above and to the right of the point. It flips to the left if it would
            // pass the right edge, then is clamped 2 px inside the control.
            Rectangle box = new Rectangle((int)at.X + 12, (int)at.Y - size.Height - 20, size.Width + 24, size.Height + 16);
            if (box.Right > Width - 2) box.X = (int)at.X - 12 - box.Width;
            box.X = Math.Max(2, box.X);
            box.Y = Math.Max(2, Math.Min(box.Y, Height - box.Height - 2));
            FigmaWindowsTheme.PaintCard(g, box, 8, null, true);
            TextRenderer.DrawText(g, text, TipFont, new Rectangle(box.X + 10, box.Y + 7, box.Width - 20, box.Height - 12), FigmaWindowsTheme.TextPrimary, flags);
        }

        float XOf(int i)
        {
            // A single point is centred; otherwise points spread evenly. For a 224 px plot with 3
            // points, x = left + 12, left + 112 and left + 212.
            if (_points.Count < 2) return _plot.Left + _plot.Width / 2f;
            return _plot.Left + 12 + i * (_plot.Width - 24f) / (_points.Count - 1);
        }

        float YOf(double z)
        {
            // z = 0 maps to the vertical middle and ±range to the bottom and top edges. With top
            // 12, height 200 and range 4, z = 2 maps to y 62.
            return (float)(_plot.Top + _plot.Height / 2.0 - z / _range * _plot.Height / 2.0);
        }

        int HitTest(Point location)
        {
            if (_plot.IsEmpty) return -1;
            int best = -1;
            // Starting at HitRadius rejects anything farther; because of <=, a tie goes to the
            // later point.
            double bestD = HitRadius;
            for (int i = 0; i < _points.Count; i++)
            {
                double d = Math.Sqrt(Math.Pow(XOf(i) - location.X, 2) + Math.Pow(YOf(_points[i].Y) - location.Y, 2));
                if (d <= bestD) { bestD = d; best = i; }
            }
            return best;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.Location);
            // Repaints only when the hovered index actually changes.
            if (hit == _hover) return;
            _hover = hit;
            Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover < 0) return;
            _hover = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int hit = HitTest(e.Location);
            EventHandler<FigmaChartPointEventArgs> handler = PointDoubleClick;
            if (hit >= 0 && handler != null)
                handler(this, new FigmaChartPointEventArgs(_points[hit]));
        }
    }
}

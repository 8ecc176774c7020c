/*
 * Reuses the Levey-Jennings chart for a plain series of deviations. SetData divides each raw value
 * by sd to get a Z score. It passes mean 0, so the base chart's side labels read as multiples of
 * sd around zero. Points beyond 2 and 3 SD are coloured as warnings and rejects. The background
 * paints a card with a caption row, and the overridden ChartArea starts the plot below that row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QcMain.Models;
using QcMain.Theme;

namespace QcMain.Controls
{
    /// <summary>
    /// کارت چارت انحراف‌ها (مثلاً انحراف از میانگین یا Cusum) حول صفر با خطوط ±۱/۲/۳ SD و عنوان Caption.
    /// </summary>
    public class FigmaDeviationChart : FigmaLeveyJenningsChart
    {
        static readonly Font CaptionFont = FigmaWindowsTheme.Font(9.5f, FontStyle.Bold);

        string _caption = "";

        public string Caption
        {
            get { return _caption; }
            set { _caption = value ?? ""; Invalidate(); }
        }

        /// <summary>انحراف‌ها به ترتیب، با SD که خطوط حدود را می‌دهد.</summary>
        public void SetData(IEnumerable<double> values, double sd)
        {
            // Example with sd 2: the value -5 gives z -2.5, severity Warning, tooltip "-5" and a
            // 1-based index label. When sd is 0 or less, every z is 0 and no point is flagged, but
            // each tooltip still shows the raw value.
            SetData((values ?? new double[0]).Select((v, i) =>
            {
                double z = sd > 0 ? v / sd : 0;
                return new FigmaChartPoint
                {
                    Y = z,
                    Label = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Severity = Math.Abs(z) > 3 ? QcRuleSeverity.Reject : Math.Abs(z) > 2 ? QcRuleSeverity.Warning : QcRuleSeverity.None,
                    Tooltip = v.ToString("0.#####", CultureInfo.InvariantCulture)
                };
            }).ToList(), 0, sd);
        }

        protected override Rectangle ChartArea
        {
            // Top inset of 36 clears the caption drawn at y 8 to 32; the extra 8 px at the bottom
            // stays inside the card, which ends 4 px above the control's bottom.
            get { return new Rectangle(12, 36, Math.Max(10, Width - 24), Math.Max(10, Height - 44)); }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            FigmaWindowsTheme.FillParent(e.Graphics, this);
            FigmaWindowsTheme.PaintCard(e.Graphics, new Rectangle(0, 0, Width, Height - 4), 12);
            // Caption alignment follows the control's RightToLeft setting.
            TextFormatFlags align = RightToLeft == RightToLeft.Yes ? TextFormatFlags.Right | TextFormatFlags.RightToLeft : TextFormatFlags.Left;
            TextRenderer.DrawText(e.Graphics, _caption, CaptionFont, new Rectangle(16, 8, Width - 32, 24),
                FigmaWindowsTheme.TextSecondary, align | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}

using System;
using QcMain.Models;

namespace QcMain.Controls
{
    /// <summary>
    /// یک نقطه روی چارت لوی-جنینگز: Y فاصله از میانگین بر حسب SD (Z)، Label برچسب محور افقی (تاریخ ران).
    /// </summary>
    public sealed class FigmaChartPoint
    {
        public double Y { get; set; }
        public string Label { get; set; }
        public string Tooltip { get; set; }
        public QcRuleSeverity Severity { get; set; }
        public bool Changed { get; set; }
        public object Tag { get; set; }
    }

    public sealed class FigmaChartPointEventArgs : EventArgs
    {
        public FigmaChartPointEventArgs(FigmaChartPoint point)
        {
            Point = point;
        }

        /// <summary>
        /// Set only in the constructor, so a handler sees the clicked point and cannot swap it for
        /// another.
        /// </summary>
        public FigmaChartPoint Point { get; private set; }
    }
}

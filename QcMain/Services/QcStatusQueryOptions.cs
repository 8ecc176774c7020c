/*
 * Holds the dashboard status query settings: operational mode with a fixed 30-day window, or
 * period mode with a caller-chosen number of days, along with the caption shown for the selected
 * mode.
 */
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>پارامترهای query وضعیت داشبورد.</summary>
    public sealed class QcStatusQueryOptions
    {
        public QcDashboardStatusMode Mode { get; set; }
        /// <summary>عملیاتی: 30 | دوره: 7 | 30 | 365</summary>
        public int PeriodDays { get; set; }

        public static QcStatusQueryOptions Operational()
        {
            return new QcStatusQueryOptions { Mode = QcDashboardStatusMode.Operational, PeriodDays = 30 };
        }

        public static QcStatusQueryOptions Period(int days)
        {
            // Zero or negative days fall back to 30.
            if (days <= 0) days = 30;
            return new QcStatusQueryOptions { Mode = QcDashboardStatusMode.Period, PeriodDays = days };
        }

        /// <summary>
        /// Buckets PeriodDays: up to 7 gives the 7-day caption, up to 31 the 30-day caption, and
        /// anything longer, such as 365, the one-year caption; 14 gets the 30-day caption.
        /// </summary>
        public string Caption()
        {
            if (Mode == QcDashboardStatusMode.Operational)
                return "آخرین نتیجه هر تست";
            if (PeriodDays <= 7) return "روزهای کنترل در ۷ روز اخیر";
            if (PeriodDays <= 31) return "روزهای کنترل در ۳۰ روز اخیر";
            return "روزهای کنترل در یک سال اخیر";
        }
    }
}

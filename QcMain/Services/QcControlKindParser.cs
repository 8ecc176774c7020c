/*
 * Converts between the stored kind name and QcControlKind. Unreadable or missing values always
 * fall back to AnalyteControl, so Parse never fails.
 */
using System;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>خواندن نوع کنترل از ستون LowLevelName — گزینه خالی یعنی کنترل آنالیت.</summary>
    public static class QcControlKindParser
    {
        public static QcControlKind Parse(string kindName)
        {
            if (string.IsNullOrWhiteSpace(kindName))
                return QcControlKind.AnalyteControl;

            // The stored name "DailyControl" is kept as an alias for the analyte kind.
            if (string.Equals(kindName, "DailyControl", StringComparison.OrdinalIgnoreCase))
                return QcControlKind.AnalyteControl;

            QcControlKind parsed;
            // Enum.TryParse with ignoreCase true accepts any casing of an enum member name.
            if (Enum.TryParse(kindName, true, out parsed))
                return parsed;

            return QcControlKind.AnalyteControl;
        }

        public static string ToStorage(QcControlKind kind)
        {
            return kind == QcControlKind.AnalyteControl ? "AnalyteControl" : kind.ToString();
        }

        public static bool IsAnalyte(QcControlKind kind)
        {
            return kind == QcControlKind.AnalyteControl;
        }
    }
}

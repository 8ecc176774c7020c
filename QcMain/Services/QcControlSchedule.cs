/*
 * Works with control intervals stored as text. The interval is either one of the fixed Persian
 * labels, or the weekdays label followed by a colon and comma-separated DayOfWeek numbers. GetKind
 * classifies the text, TryParseWeekdays and EncodeWeekdays convert the weekday form in both
 * directions, and FormatDisplay turns it into readable day names. Date helpers normalize Persian
 * date strings, take today's date from the server clock with a local fallback, and count days
 * between two dates. GetDueStatus combines these with a last-record date to decide whether a
 * control is completed, due today or overdue. ResolveDueStatus feeds it from
 * QcControlCardInfoService, but only while DueStatusEnabled is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QcMain.Controls;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>Interval humanization and weekday schedule helpers.</summary>
    public static class QcControlSchedule
    {
        /// <summary>
        /// Prefix of the weekday interval form. GetKind matches it with StartsWith, so any stored
        /// payload after it still classifies as Weekdays.
        /// </summary>
        public const string WeekdaysLabel = "روزهای هفته";
        public const string DailyLabel = "روزانه";
        public const string WeeklyLabel = "هفتگی";
        public const string MonthlyLabel = "ماهانه";
        public const string ByScheduleLabel = "طبق برنامه";

        /// <summary>Persian week order: شنبه .. جمعه.</summary>
        static readonly DayOfWeek[] PersianWeekOrder =
        {
            DayOfWeek.Saturday,
            DayOfWeek.Sunday,
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday,
            DayOfWeek.Friday
        };

        /// <summary>
        /// Indexed by (int)DayOfWeek, so the order runs Sunday (0) through Saturday (6). This
        /// differs from PersianWeekOrder, which only controls the order in which days are listed.
        /// </summary>
        static readonly string[] PersianDayNames =
        {
            "یکشنبه",
            "دوشنبه",
            "سه‌شنبه",
            "چهارشنبه",
            "پنجشنبه",
            "جمعه",
            "شنبه"
        };

        /// <summary>
        /// Comparisons are ordinal and exact after trimming. Any spelling or spacing variant of a
        /// fixed label, or a null or blank value, gives Unknown.
        /// </summary>
        public static QcControlIntervalKind GetKind(string interval)
        {
            if (string.IsNullOrWhiteSpace(interval))
                return QcControlIntervalKind.Unknown;

            var text = interval.Trim();
            if (text.StartsWith(WeekdaysLabel, StringComparison.Ordinal))
                return QcControlIntervalKind.Weekdays;
            if (string.Equals(text, DailyLabel, StringComparison.Ordinal))
                return QcControlIntervalKind.Daily;
            if (string.Equals(text, WeeklyLabel, StringComparison.Ordinal))
                return QcControlIntervalKind.Weekly;
            if (string.Equals(text, MonthlyLabel, StringComparison.Ordinal))
                return QcControlIntervalKind.Monthly;
            if (string.Equals(text, ByScheduleLabel, StringComparison.Ordinal))
                return QcControlIntervalKind.BySchedule;

            return QcControlIntervalKind.Unknown;
        }

        /// <summary>
        /// Returns true for any text starting with the weekdays label, even when no valid day
        /// numbers follow. In that case the list is empty, which callers treat as "no days
        /// selected". It returns false only for null, blank or other interval kinds.
        /// </summary>
        public static bool TryParseWeekdays(string interval, out List<DayOfWeek> days)
        {
            days = new List<DayOfWeek>();
            if (string.IsNullOrWhiteSpace(interval))
                return false;

            var text = interval.Trim();
            if (!text.StartsWith(WeekdaysLabel, StringComparison.Ordinal))
                return false;

            var colon = text.IndexOf(':');
            if (colon < 0 || colon >= text.Length - 1)
                return true; // no days selected yet

            var payload = text.Substring(colon + 1);
            // Commas, semicolons and spaces all separate entries. Numbers outside 0–6 and
            // non-numeric parts are dropped silently. The set removes duplicates, so "1,1,8,x"
            // yields only Monday.
            var parts = payload.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var set = new HashSet<DayOfWeek>();
            foreach (var part in parts)
            {
                int n;
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                    && n >= 0 && n <= 6)
                    set.Add((DayOfWeek)n);
            }

            // The output is reordered into the Persian week order. For example, a payload of
            // "1,6,0" returns Saturday, Sunday, Monday.
            foreach (var d in PersianWeekOrder)
            {
                if (set.Contains(d))
                    days.Add(d);
            }
            return true;
        }

        /// <summary>
        /// Inverse of TryParseWeekdays. Days are deduplicated and written in Persian week order as
        /// DayOfWeek numbers, so {Monday, Saturday} encodes as the label followed by ":6,1". An
        /// empty or null list gives the bare label with a trailing colon.
        /// </summary>
        public static string EncodeWeekdays(IList<DayOfWeek> days)
        {
            if (days == null || days.Count == 0)
                return WeekdaysLabel + ":";

            var set = new HashSet<DayOfWeek>();
            foreach (var d in days)
                set.Add(d);

            var sb = new StringBuilder();
            sb.Append(WeekdaysLabel);
            sb.Append(':');
            bool first = true;
            foreach (var d in PersianWeekOrder)
            {
                if (!set.Contains(d))
                    continue;
                if (!first)
                    sb.Append(',');
                sb.Append(((int)d).ToString(CultureInfo.InvariantCulture));
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Weekday intervals become day names joined with a Persian comma, or the bare label when
        /// no days are set. Other non-blank intervals are returned trimmed, and null or blank gives
        /// "".
        /// </summary>
        public static string FormatDisplay(string interval)
        {
            List<DayOfWeek> days;
            if (TryParseWeekdays(interval, out days))
            {
                if (days.Count == 0)
                    return WeekdaysLabel;
                var names = new List<string>();
                foreach (var d in days)
                    names.Add(DayName(d));
                return string.Join("، ", names.ToArray());
            }

            if (!string.IsNullOrWhiteSpace(interval))
                return interval.Trim();

            return "";
        }

        public static string DayName(DayOfWeek day)
        {
            return PersianDayNames[(int)day];
        }

        public static IList<DayOfWeek> PersianWeekDays()
        {
            return new List<DayOfWeek>(PersianWeekOrder);
        }

        /// <summary>
        /// Asks the server for the current date time. It converts digits to Latin, then tries a
        /// full parse, then the first 10 characters. If the text is blank or shorter than 10
        /// characters, or any call throws, it falls back to the local clock.
        /// </summary>
        public static string TodayPersianDate()
        {
            try
            {
                var nowText = Facad.Facad.GetDateTimeNow();
                if (!string.IsNullOrWhiteSpace(nowText))
                {
                    var raw = Theme.FigmaWindowsTheme.ToLatinDigits(nowText.Trim());
                    DateTime parsed;
                    if (FigmaPersianDateField.TryParse(raw, out parsed))
                        return FigmaPersianDateField.FormatLatin(parsed);
                    if (raw.Length >= 10)
                        return raw.Substring(0, 10);
                }
            }
            catch { }
            return FigmaPersianDateField.FormatLatin(DateTime.Now);
        }

        /// <summary>
        /// Two blank or unnormalizable values never count as the same day, even when both are
        /// blank.
        /// </summary>
        public static bool SamePersianDay(string a, string b)
        {
            var left = NormalizePersianDate(a);
            var right = NormalizePersianDate(b);
            if (left.Length == 0 || right.Length == 0)
                return false;
            return string.Equals(left, right, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the canonical Latin-digit format when the text parses. Otherwise it returns the
        /// first 10 characters, or the whole trimmed string if shorter. Only null or whitespace
        /// gives "".
        /// </summary>
        public static string NormalizePersianDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            var raw = Theme.FigmaWindowsTheme.ToLatinDigits(value.Trim());
            DateTime parsed;
            if (FigmaPersianDateField.TryParse(raw, out parsed))
                return FigmaPersianDateField.FormatLatin(parsed);
            if (raw.Length >= 10)
                return raw.Substring(0, 10);
            return raw;
        }

        /// <summary>
        /// Both dates are normalized and then parsed again. If either fails to parse, the result is
        /// false with days left at 0. The count is whole calendar days from last to today, and is
        /// negative when last lies after today.
        /// </summary>
        public static bool TryDaysSince(string lastPersianDate, string todayPersianDate, out int days)
        {
            days = 0;
            DateTime last;
            if (!FigmaPersianDateField.TryParse(NormalizePersianDate(lastPersianDate), out last))
                return false;
            DateTime today;
            if (!FigmaPersianDateField.TryParse(NormalizePersianDate(todayPersianDate), out today))
                return false;
            days = (int)(today.Date - last.Date).TotalDays;
            return true;
        }

        /// <summary>
        /// Weekly and Monthly are true on every date. Their actual spacing is judged by
        /// PeriodStatus from the last record, not by the calendar.
        /// </summary>
        public static bool IsScheduledOn(string interval, DateTime date)
        {
            var kind = GetKind(interval);
            switch (kind)
            {
                case QcControlIntervalKind.Daily:
                    return true;
                case QcControlIntervalKind.Weekdays:
                    List<DayOfWeek> days;
                    if (!TryParseWeekdays(interval, out days) || days.Count == 0)
                        return false;
                    // Uses the DayOfWeek of the date passed in, which in GetDueStatus is the local
                    // or supplied date rather than the server's date.
                    return days.Contains(date.DayOfWeek);
                case QcControlIntervalKind.Weekly:
                case QcControlIntervalKind.Monthly:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Daily-over-period status from last record vs today (Persian calendar).</summary>
        public static QcControlDueStatus GetDueStatus(string interval, string lastRecordPersianDate, DateTime? now = null)
        {
            var kind = GetKind(interval);
            if (kind == QcControlIntervalKind.BySchedule || kind == QcControlIntervalKind.Unknown)
                return QcControlDueStatus.None;

            // With an explicit now, both the weekday check and the today text come from it, which
            // keeps tests deterministic. Without it, the weekday comes from the local clock while
            // the date text comes from the server through TodayPersianDate.
            var today = now.HasValue ? now.Value.Date : DateTime.Now.Date;
            var todayText = now.HasValue
                ? FigmaPersianDateField.FormatLatin(now.Value)
                : TodayPersianDate();
            // The dash and the "not recorded" text are the placeholders QcControlCardInfoService
            // produces, so both mean that no record exists.
            var hasLast = !string.IsNullOrWhiteSpace(lastRecordPersianDate)
                          && lastRecordPersianDate != "—"
                          && lastRecordPersianDate != "ثبت نشده";

            switch (kind)
            {
                case QcControlIntervalKind.Daily:
                    if (hasLast && SamePersianDay(lastRecordPersianDate, todayText))
                        return QcControlDueStatus.Completed;
                    return QcControlDueStatus.DueToday;
                case QcControlIntervalKind.Weekdays:
                    // On days not selected in a weekdays interval no status is shown, even if the
                    // control was never recorded.
                    if (!IsScheduledOn(interval, today))
                        return QcControlDueStatus.None;
                    if (hasLast && SamePersianDay(lastRecordPersianDate, todayText))
                        return QcControlDueStatus.Completed;
                    return QcControlDueStatus.DueToday;
                case QcControlIntervalKind.Weekly:
                    return PeriodStatus(hasLast, lastRecordPersianDate, todayText, 7);
                case QcControlIntervalKind.Monthly:
                    return PeriodStatus(hasLast, lastRecordPersianDate, todayText, 30);
                default:
                    return QcControlDueStatus.None;
            }
        }

        /// <summary>
        /// Completed only while fewer than windowDays have passed. For example, with a 7-day window
        /// a gap of 6 days gives Completed and a gap of 7 gives Overdue. A missing or unparseable
        /// last date also counts as Overdue.
        /// </summary>
        static QcControlDueStatus PeriodStatus(bool hasLast, string last, string today, int windowDays)
        {
            if (!hasLast)
                return QcControlDueStatus.Overdue;
            int delta;
            if (!TryDaysSince(last, today, out delta))
                return QcControlDueStatus.Overdue;
            if (delta < windowDays)
                return QcControlDueStatus.Completed;
            return QcControlDueStatus.Overdue;
        }

        public static string DueStatusText(QcControlDueStatus status)
        {
            switch (status)
            {
                case QcControlDueStatus.Completed: return "انجام شد";
                case QcControlDueStatus.DueToday: return "موعد امروز";
                case QcControlDueStatus.Overdue: return "عقب‌افتاده";
                default: return "";
            }
        }

        /// <summary>
        /// دشبورد تا تعریف منطق انجام شد / موعد امروز / عقب‌افتاده خاموش است.
        /// </summary>
        public static bool DueStatusEnabled = false;

        /// <summary>
        /// Short-circuits to None while DueStatusEnabled is false, so the record lookup below runs
        /// only when the flag is on. The last-record date comes from the same lookup the card uses.
        /// </summary>
        public static QcControlDueStatus ResolveDueStatus(QcIControlRow row, QcDeviceSummary device)
        {
            if (!DueStatusEnabled)
                return QcControlDueStatus.None;
            if (row == null)
                return QcControlDueStatus.None;
            var last = QcControlCardInfoService.GetLastRecordDate(row.Kind, device);
            return GetDueStatus(row.Interval, last);
        }
    }
}

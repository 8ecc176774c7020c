/*
 * Applies Westgard multirules to the Z values of computed levels. Within each level, in point
 * order, it flags single-point rules and trailing windows for the same-side rules. All points are
 * also grouped by run key across levels. Each run, ordered by date and numeric run, is then
 * checked pairwise for the cross-level 2-2s and R-4s rules and turned into a row holding level Z
 * values and violations. Violations are stored on the points themselves, so `Compute` must have
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>قوانین چندگانه وستگارد روی Z نتایج (مقدار − میانگین) / SD سطوح ۱ تا ۳.</summary>
    public static class QcWestgardEvaluator
    {
        /// <summary>
        /// `Add` looks up a severity by code in this list, so every code it is given must appear
        /// here.
        /// </summary>
        public static readonly IList<QcWestgardRuleInfo> Rules = new List<QcWestgardRuleInfo>
        {
            new QcWestgardRuleInfo("1-2s", QcRuleSeverity.Warning, "یک نتیجه بیش از ۲ انحراف معیار از میانگین فاصله دارد؛ هشدار برای بررسی قوانین دیگر."),
            new QcWestgardRuleInfo("1-3s", QcRuleSeverity.Reject, "یک نتیجه بیش از ۳ انحراف معیار از میانگین فاصله دارد (خطای تصادفی)."),
            new QcWestgardRuleInfo("2-2s", QcRuleSeverity.Reject, "دو نتیجه پیاپی یک سطح، یا دو سطح در یک ران، در یک سمت میانگین بیش از ۲ انحراف معیار فاصله دارند (خطای سیستماتیک)."),
            new QcWestgardRuleInfo("R-4s", QcRuleSeverity.Reject, "در یک ران یک سطح بالای ۲+ و سطح دیگر زیر ۲− انحراف معیار است؛ دامنه بیش از ۴ انحراف معیار (خطای تصادفی)."),
            new QcWestgardRuleInfo("4-1s", QcRuleSeverity.Reject, "چهار نتیجه پیاپی یک سطح در یک سمت میانگین بیش از ۱ انحراف معیار فاصله دارند (خطای سیستماتیک)."),
            new QcWestgardRuleInfo("10x", QcRuleSeverity.Reject, "ده نتیجه پیاپی یک سطح در یک سمت میانگین قرار دارند (خطای سیستماتیک).")
        }.AsReadOnly();

        /// <summary>ترتیب عددی ران برای مرتب‌سازی نتایج یک روز.</summary>
        public static int RunOrder(string run)
        {
            int n;
            // Non-numeric or blank runs map to int.MaxValue and sort after every numbered run.
            return int.TryParse((run ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : int.MaxValue;
        }

        /// <summary>نقض‌ها روی نقاط هر سطح ثبت می‌شود و هر ران (تاریخ + ران) یک ردیف نتیجه می‌گیرد.</summary>
        public static QcWestgardResult Evaluate(IEnumerable<QcReviewLevelSeries> levels)
        {
            var result = new QcWestgardResult();
            var runs = new Dictionary<string, List<QcReviewPoint>>();
            foreach (QcReviewLevelSeries level in levels ?? Enumerable.Empty<QcReviewLevelSeries>())
            {
                // VI levels are skipped entirely, so they have no violations cleared or added and
                // never join a run.
                if (level == null || level.IsVi)
                    continue;
                // Violations are cleared before the IsComputed check, so a level that can no
                // longer be computed loses its old flags.
                foreach (QcReviewPoint p in level.Points)
                    p.Violations.Clear();
                if (!level.IsComputed)
                    continue;

                List<QcReviewPoint> points = level.Points;
                for (int i = 0; i < points.Count; i++)
                {
                    QcReviewPoint p = points[i];
                    // 1-3s and 1-2s exclude each other, so a Z of 3.5 gets only 1-3s.
                    if (Math.Abs(p.Z) > 3) Add(p, "1-3s", "");
                    else if (Math.Abs(p.Z) > 2) Add(p, "1-2s", "");
                    // Windows end at point i, so the flag lands on the last point; for example, Z
                    // 2.1 then 2.5 flags the second point.
                    if (SameSide(points, i, 2, 2)) Add(p, "2-2s", "");
                    if (SameSide(points, i, 4, 1)) Add(p, "4-1s", "");
                    // A limit of 0 means strictly positive or negative, so a Z of exactly 0 breaks
                    // a 10x streak.
                    if (SameSide(points, i, 10, 0)) Add(p, "10x", "");

                    List<QcReviewPoint> run;
                    if (!runs.TryGetValue(p.RunKey, out run))
                        runs[p.RunKey] = run = new List<QcReviewPoint>();
                    run.Add(p);
                }
            }

            // Each run list has at least one point, so `r[0]` is safe; runs sort by the first
            // point's date and then by numeric run.
            foreach (List<QcReviewPoint> run in runs.Values.OrderBy(r => r[0].SortDate).ThenBy(r => RunOrder(r[0].Run)))
            {
                // قوانین بین سطوح همان ران
                foreach (QcReviewPoint a in run)
                {
                    foreach (QcReviewPoint b in run)
                    {
                        if (ReferenceEquals(a, b)) continue;
                        // Every ordered pair is visited, so both points of a pair get the
                        // violation, each scoped to the other's serum name. A point can then carry
                        // 2-2s from both the within-level and the cross-level check.
                        if ((a.Z > 2 && b.Z > 2) || (a.Z < -2 && b.Z < -2)) Add(a, "2-2s", b.SerumName ?? "");
                        if ((a.Z > 2 && b.Z < -2) || (a.Z < -2 && b.Z > 2)) Add(a, "R-4s", b.SerumName ?? "");
                    }
                }

                var row = new QcWestgardRunRow { Date = run[0].Date, Run = run[0].Run };
                foreach (QcReviewPoint p in run)
                {
                    // Only levels 1 to 3 fill a Z slot; points of other levels still add their
                    // violations to the row.
                    if (p.Level >= 1 && p.Level <= 3) row.Z[p.Level - 1] = p.Z;
                    row.Violations.AddRange(p.Violations);
                }
                result.Rows.Add(row);
            }
            return result;
        }

        private static bool SameSide(List<QcReviewPoint> points, int last, int count, double limit)
        {
            // Returns false until the level has at least `count` points up to and including
            // `last`.
            if (last + 1 < count)
                return false;
            var window = points.Skip(last + 1 - count).Take(count).ToList();
            return window.All(p => p.Z > limit) || window.All(p => p.Z < -limit);
        }

        private static void Add(QcReviewPoint point, string code, string scope)
        {
            point.Violations.Add(new QcRuleViolation
            {
                Code = code,
                Scope = scope,
                Severity = Rules.First(r => r.Code == code).Severity
            });
        }
    }

    public sealed class QcWestgardResult
    {
        public QcWestgardResult()
        {
            Rows = new List<QcWestgardRunRow>();
        }

        public List<QcWestgardRunRow> Rows { get; private set; }
        /// <summary>
        /// A row counts in at most one total, because its Severity is the single highest severity
        /// of its violations.
        /// </summary>
        public int RejectRuns { get { return Rows.Count(r => r.Severity == QcRuleSeverity.Reject); } }
        public int WarningRuns { get { return Rows.Count(r => r.Severity == QcRuleSeverity.Warning); } }
    }

    /// <summary>یک ران (تاریخ + شماره ران) با Z سطوح ۱ تا ۳ و قوانین نقض‌شده.</summary>
    public sealed class QcWestgardRunRow
    {
        public QcWestgardRunRow()
        {
            Z = new double?[3];
            Violations = new List<QcRuleViolation>();
        }

        public string Date { get; set; }
        public string Run { get; set; }
        public double?[] Z { get; private set; }
        public List<QcRuleViolation> Violations { get; private set; }
        /// <summary>
        /// Joins the distinct rule codes with a Persian comma, so a repeated 2-2s appears once.
        /// </summary>
        public string RulesText { get { return string.Join("، ", Violations.Select(v => v.Code).Distinct().ToArray()); } }

        public QcRuleSeverity Severity
        {
            // Uses the enum's order for Max, so the highest-ordered severity decides the row.
            get { return Violations.Count == 0 ? QcRuleSeverity.None : Violations.Max(v => v.Severity); }
        }
    }

    public sealed class QcWestgardRuleInfo
    {
        public QcWestgardRuleInfo(string code, QcRuleSeverity severity, string description)
        {
            Code = code;
            Severity = severity;
            Description = description;
        }

        public string Code { get; private set; }
        public string Description { get; private set; }
        public QcRuleSeverity Severity { get; private set; }
    }
}

/*
 * Computes the statistics of one Levey-Jennings level in place. It first finds the lab mean,
 * sample SD and CV. It then chooses the effective reference basis and takes the reference mean and
 * SD from it. Z values are measured against that reference, while bias, TAE and sigma come from
 * the target and the CV. If there are no points or the reference SD is not positive, the level
 * keeps its reset results, and in the second case a message explains why.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>آمار یک سطح چارت لوی-جنینگز: میانگین، SD، CV، بایاس، TAE، سیگما و Z هر نقطه.</summary>
    public static class QcReviewStatistics
    {
        public static void Compute(QcReviewLevelSeries level, QcReviewBasis basis)
        {
            if (level == null)
                return;
            // Reset comes first so that any early return leaves no stale results from an earlier
            // basis.
            level.ResetResults();
            List<double> values = level.Points.Select(p => p.Value).ToList();
            if (values.Count == 0)
                return;

            level.LabMean = values.Average();
            level.LabSd = Sd(values, level.LabMean);
            // For example, mean 50 and SD 2 give a CV of 4; a zero mean gives a CV of 0.
            level.Cv = level.LabMean != 0 ? level.LabSd / Math.Abs(level.LabMean) * 100 : 0;

            // مبنای واقعی: کیت بدون محدوده کیت و داده تثبیت‌نشده به داده‌های آزمایشگاه برمی‌گردند؛ VI همیشه داده خودش است.
            QcReviewBasis effective = level.IsVi ? QcReviewBasis.LabData : basis;
            // A kit basis without kit limits, or fixed data with fewer than two values, falls back
            // to lab data.
            if (effective == QcReviewBasis.Kit && !level.HasKitLimits)
                effective = QcReviewBasis.LabData;
            if (effective == QcReviewBasis.FixedData && level.FixedValues.Count < 2)
                effective = QcReviewBasis.LabData;

            switch (effective)
            {
                case QcReviewBasis.Kit:
                    level.ReferenceMean = level.Target;
                    level.ReferenceSd = level.KitSd;
                    break;
                case QcReviewBasis.FixedData:
                    level.ReferenceMean = level.FixedValues.Average();
                    level.ReferenceSd = Sd(level.FixedValues, level.ReferenceMean);
                    break;
                default:
                    level.ReferenceMean = level.LabMean;
                    level.ReferenceSd = level.LabSd;
                    break;
            }

            // A single result gives SD 0 from `Sd`, which is reported separately from a true zero
            // spread.
            if (level.ReferenceSd <= 0)
            {
                level.Message = values.Count < 2
                    ? "برای محاسبه انحراف معیار دست‌کم دو نتیجه لازم است."
                    : "انحراف معیار صفر است؛ چارت قابل رسم نیست.";
                return;
            }

            foreach (QcReviewPoint p in level.Points)
            {
                p.Z = (p.Value - level.ReferenceMean) / level.ReferenceSd;
                // Point bias is a percentage of the target and is 0 when the target is not
                // positive.
                p.Bias = level.Target > 0 ? (p.Value - level.Target) / level.Target * 100 : 0;
            }

            // A stored serum bias overrides the bias computed from the lab mean.
            level.MeanBias = level.HasSerumBias ? level.SerumBias
                : level.Target > 0 ? (level.LabMean - level.Target) / level.Target * 100 : 0;
            // For example, bias -2 and CV 4 give TAE 2 + 8 = 10.
            level.Tae = Math.Abs(level.MeanBias) + 2 * level.Cv;
            // For example, TEa 20, bias 2 and CV 4 give sigma (20 - 2) / 4 = 4.5.
            level.Sigma = level.Cv > 0 ? (level.TEa - Math.Abs(level.MeanBias)) / level.Cv : 0;
            level.EffectiveBasis = effective;
            level.IsComputed = true;
        }

        public static string Format(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "—";
            // Uses invariant culture with up to three decimals, so 1.23456 becomes "1.235".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sample SD with n - 1; for example [1, 3] has mean 2 and gives sqrt(2 / 1) ≈ 1.414.
        /// </summary>
        private static double Sd(IList<double> values, double mean)
        {
            if (values.Count < 2)
                return 0;
            double sum = values.Sum(v => (v - mean) * (v - mean));
            return Math.Sqrt(sum / (values.Count - 1));
        }
    }
}

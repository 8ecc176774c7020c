/*
 * Runs the review statistics and Westgard evaluation on series built in memory, without a
 * database. It also checks QcFormMetadata's mappings among form ids, wizard keys, work-group names
 * and Persian department names. Level fills a series with fixed data that set its mean and SD, and
 * adds one point per value on consecutive days in run 1. It then computes statistics on the
 * fixed-data basis before the evaluator sees the series.
 */
using System;
using System.Linq;
using QcMain.Models;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    public class ReviewRulesTests
    {
        // Fixed data 90, 110, 90, 110, 100: mean 100, SD 10, so z = (value - 100) / 10.
        static QcReviewLevelSeries Level(int level, params double[] values)
        {
            var series = new QcReviewLevelSeries(level) { SerumName = "L" + level };
            // The SD of 10 follows from the n - 1 divisor: the squared deviations sum to 400, and
            // 400 / 4 = 100.
            series.FixedValues.AddRange(new double[] { 90, 110, 90, 110, 100 });
            for (int i = 0; i < values.Length; i++)
                series.Points.Add(new QcReviewPoint { Level = level, Date = "1405/01/0" + (i + 1), SortDate = new DateTime(2026, 3, 21 + i), Run = "1", Value = values[i] });
            QcReviewStatistics.Compute(series, QcReviewBasis.FixedData);
            return series;
        }

        [Fact]
        public void OneResultBeyondThreeSdRejectsOnlyItsRun()
        {
            // The value 135 gives z = 3.5, beyond 3 SD, so 1-3s rejects only run index 2. Level
            // 2's 97 in that run has z = -0.3.
            var result = QcWestgardEvaluator.Evaluate(new[] { Level(1, 101, 98, 135, 102), Level(2, 100, 103, 97, 99) });

            Assert.Equal(4, result.Rows.Count);
            Assert.Equal(new[] { QcRuleSeverity.None, QcRuleSeverity.None, QcRuleSeverity.Reject, QcRuleSeverity.None }, result.Rows.Select(r => r.Severity).ToArray());
            Assert.Equal("1-3s", result.Rows[2].RulesText);
            Assert.Equal(3.5, result.Rows[2].Z[0].Value, 6);
            Assert.Equal(-0.3, result.Rows[2].Z[1].Value, 6);
            // Counts are per run, not per level, so the one rejected run counts once.
            Assert.Equal(1, result.RejectRuns);
            Assert.Equal(0, result.WarningRuns);
        }

        [Fact]
        public void TwoRunsBeyondTwoSdOnOneSideRejectTheSecond()
        {
            // The z values are 0, 2.3, 2.4 and -0.1. Run 1 alone passes +2 SD, a 1-2s warning. Run
            // 2 is the second in a row past +2 SD, a 2-2s reject. Run 3 has no violation.
            var level = Level(1, 100, 123, 124, 99);
            var result = QcWestgardEvaluator.Evaluate(new[] { level });

            Assert.Equal(new[] { QcRuleSeverity.None, QcRuleSeverity.Warning, QcRuleSeverity.Reject, QcRuleSeverity.None }, result.Rows.Select(r => r.Severity).ToArray());
            Assert.Equal("1-2s", result.Rows[1].RulesText);
            Assert.Contains("2-2s", result.Rows[2].RulesText);
            Assert.Contains(level.Points[2].Violations, v => v.Code == "2-2s" && v.Severity == QcRuleSeverity.Reject);
            Assert.Empty(level.Points[3].Violations);
            Assert.Equal(1, result.RejectRuns);
            Assert.Equal(1, result.WarningRuns);
        }

        [Fact]
        public void LabDataGivesMeanSdCvAndZ()
        {
            // The mean is 40 / 8 = 5, and the squared deviations sum to 32, divided by 7 for the
            // SD. CV = SD / 5 × 100, about 42.762. Bias is (5 - 4) / 4 × 100 = 25, and sigma is
            // (TEa - bias) / CV.
            var level = new QcReviewLevelSeries(1) { Target = 4, TEa = 100 };
            foreach (double v in new double[] { 2, 4, 4, 4, 5, 5, 7, 9 })
                level.Points.Add(new QcReviewPoint { Level = 1, Value = v, Run = "1" });

            QcReviewStatistics.Compute(level, QcReviewBasis.LabData);

            double sd = Math.Sqrt(32.0 / 7);
            Assert.True(level.IsComputed);
            Assert.Equal(QcReviewBasis.LabData, level.EffectiveBasis);
            Assert.Equal(5, level.LabMean, 9);
            Assert.Equal(sd, level.LabSd, 9);
            Assert.Equal(sd / 5 * 100, level.Cv, 9);
            Assert.Equal(25, level.MeanBias, 9);
            Assert.Equal((100 - 25) / (sd / 5 * 100), level.Sigma, 9);
            // The last point, 9, has z = (9 - 5) / SD.
            Assert.Equal(4 / sd, level.Points[7].Z, 9);
            // Format writes the CV with three decimals here.
            Assert.Equal("42.762", QcReviewStatistics.Format(level.Cv));
        }

        [Theory]
        [InlineData("1", "Bio", "Biochemistry", "بیوشیمی")]
        [InlineData("2", "Hemato", "Hematology", "هماتولوژی")]
        [InlineData("3", "Hormon", "Hormone", "هورمون شناسی")]
        [InlineData("4", "4", "Microbiology", "میکروب شناسی")]
        [InlineData("5", "5", "General", "عمومی")]
        [InlineData("6", "6", "Urine Analysis", "آنالیز ادرار")]
        [InlineData("7", "7", "Immuno", "ایمونولوژی")]
        public void FormIdsMapBothWays(string id, string wizard, string workGroup, string persian)
        {
            Assert.Equal(id, QcFormMetadata.ToFormId(wizard));
            // ToFormId accepts either the wizard key or the id itself.
            Assert.Equal(id, QcFormMetadata.ToFormId(id));
            Assert.Equal(wizard, QcFormMetadata.ToWizardTypeKey(id));
            Assert.Equal(workGroup, QcFormMetadata.ToEnglishName(id));
            Assert.Equal(persian, QcFormMetadata.ToPersianName(wizard));

            string formId, department;
            // The station lookup takes the lower-cased work-group name and returns both the form
            // id and the Persian department name.
            Assert.True(QcFormMetadata.TryMapStationToForm(workGroup.ToLowerInvariant(), out formId, out department));
            Assert.Equal(id, formId);
            Assert.Equal(persian, department);
        }
    }
}

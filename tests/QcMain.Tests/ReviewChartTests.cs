/*
 * Seeds two serum levels of test 9701 for an instrument, with one run per level each day over ten
 * days. It drives QcReviewChartForm through search and the Westgard action and checks the rule
 * table. It also opens QcFixDataForm for the level 1 serum. Both levels rise on the eighth run
 * only, the single run the rules must flag. Each test uses its own instrument code, so the two
 * seeds do not mix in the shared database.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Forms;
using QcMain.Models;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>Review of ten daily runs of two levels on one device: the Levey-Jennings chart's Westgard table, and the fixed-data form.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class ReviewChartTests
    {
        /// <summary>
        /// Index 7 holds 112 and 262, about 2.4 and 2.3 lab SDs above the level means. Every other
        /// value lies within 1.5 SD.
        /// </summary>
        static readonly double[] L1 = { 100, 102, 98, 104, 96, 101, 99, 112, 100, 103 };
        static readonly double[] L2 = { 250, 255, 245, 252, 248, 251, 249, 262, 250, 253 };

        public ReviewChartTests(InstalledDatabase db)
        {
            Assert.True(db.Created, db.Detail);
        }

        /// <summary>Serum controls of levels 1 and 2 with test 9701 and one run a day over the last ten days, as the daily entry saves them.</summary>
        static void Seed(string ins)
        {
            for (int level = 1; level <= 2; level++)
            {
                // The level 1 string carries 100, 90, 110 and 10, and the level 2 string 250, 225,
                // 275 and 25. Both are followed by 5 and 0.
                string[] tests = { "9701|1|mg/dL|" + (level == 1 ? "100|90|110|10" : "250|225|275|25") + "|5|0|True|1" };
                Assert.True(Facad.Facad.SerumControlInsert(ins + "-L" + level, level.ToString(), "Lyphochek " + level, "7", "Liquid", "1400/01/01", "1499/12/29", "2", "True", tests, "1", ""));
                Assert.True(Facad.Facad.SerumControlInLabInsert(ins + "-L" + level, "7", level.ToString(), "1400/01/01", "1499/12/29", "True", tests, "1", ""));
            }
            for (int i = 0; i < L1.Length; i++)
            {
                // Offsets run from -10 to -1, so the ten run dates are the days before today,
                // oldest first.
                string date = Facad.Facad.GetDateTimeNow(DateTime.Now, i - L1.Length);
                // Each level's run is a separate insert with its own next code, so the chart gets
                // twenty points.
                Assert.True(Facad.Facad.QCBiochemistryInsert(Facad.Facad.QCBiochemistryGetNextCode("1"), ins, date, new[] { L1[i] + "|9701|1" }, ins + "-L1", "7", "", "1", "1"));
                Assert.True(Facad.Facad.QCBiochemistryInsert(Facad.Facad.QCBiochemistryGetNextCode("1"), ins, date, new[] { L2[i] + "|9701|1" }, ins + "-L2", "7", "", "1", "1"));
            }
        }

        [Fact]
        public void ChartOfTheDeviceFlagsTheRunWhereBothLevelsPassTwoSd()
        {
            const string Ins = "14049701";
            Seed(Ins);
            using (var form = new QcReviewChartForm(Facad.Facad.GetLabCode(), "1", new QcDeviceSummary { InstrumentCode = Ins, InstrumentName = "BS-200" }))
            {
                form.Show();
                Button(form, "جستجو").PerformClick();
                // The label shows twenty points, written in Persian digits, followed by the device
                // name.
                string points = QcMain.Theme.FigmaWindowsTheme.ToPersianDigits(2 * L1.Length) + " نتیجه  ·  BS-200";
                Assert.Contains(All(form).OfType<Label>(), l => l.Text.StartsWith(points));
                Button(form, "اعمال قوانین وستگارد").PerformClick();

                // the laboratory's own data: level 1 mean 101.5, SD 4.378; level 2 mean 251.5, SD 4.601
                DataTable rules = (DataTable)All(form).OfType<DataGridView>().Single().DataSource;
                Assert.Equal(L1.Length, rules.Rows.Count);
                // For run 7, the z-scores are (112 - 101.5) / 4.378 = 2.40 and (262 - 251.5) /
                // 4.601 = 2.28. Both exceed +2 SD in the same run, so 1-2s and 2-2s fire and the
                // run is rejected. For run 0 they are (100 - 101.5) / 4.378 = -0.34 and (250 -
                // 251.5) / 4.601 = -0.33.
                DataRow run = rules.Rows[7];
                Assert.Equal(new object[] { "2.40", "2.28", "1-2s، 2-2s", "رد نتایج" }, new[] { run["L1"], run["L2"], run["Rules"], run["Status"] });
                Assert.Equal(new object[] { "-0.34", "-0.33", "بدون خطا" }, new[] { rules.Rows[0]["L1"], rules.Rows[0]["L2"], rules.Rows[0]["Status"] });
                // No other run breaks a rule.
                Assert.Equal(1, rules.Rows.Cast<DataRow>().Count(r => (string)r["Status"] != "بدون خطا"));
            }
        }

        [Fact]
        public void FixedDataFormShowsTheRunsOfTheSerumAgainstItsTarget()
        {
            const string Ins = "14049702";
            Seed(Ins);
            // the chart hands its tests as "code|Test_Name" of its rows
            DataRow row = Facad.Facad.QCBiochemistryGetListInDateForChart(Facad.Facad.GetLabCode(), "1400/01/01", "1499/12/29", "1").Rows
                .Cast<DataRow>().First(r => r["QCBio_InsSerial"].ToString() == Ins);
            // the kit row's TEa, which the form reads (a missing column stops it on a message box)
            Assert.True(Facad.Facad.SerumControlInLabGetKhastListByTest(Facad.Facad.GetLabCode(), Ins + "-L1", "7", "9701", "1").Tables[0].Columns.Contains("QCTest_TE"));
            // The arguments are the instrument code and name, the serum as code|name, the test as
            // code|name using the Test_Name read from the chart rows, then "1".
            using (var form = new QcFixDataForm(new[] { Ins, "BS-200" }, new[] { Ins + "-L1|Lyphochek 1" }, new[] { "9701|" + row["Test_Name"] }, "1"))
            {
                form.Show();
                DataGridView grid = All(form).OfType<DataGridView>().Single();
                // The grid lists the level 1 values in run order, written as double.ToString
                // writes them, such as 112.
                Assert.Equal(L1.Select(v => v.ToString()), grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Value"].Value));
                string stats = All(form).OfType<Label>().Single(l => l.Text.StartsWith("Target:")).Text;
                // Target, Max, Min and SD match the 100, 110, 90 and 5 of the seeded level 1
                // string, and TEa matches the 0 that follows them.
                Assert.StartsWith("Target: 100    Max: 110    Min: 90    SD: 5    CV=4.32    Bias=2.9", stats);
                Assert.Contains("TEa=0", stats);
            }
        }

        /// <summary>
        /// Single fails the test if no button, or more than one, carries the text.
        /// </summary>
        static FigmaRoundedButton Button(Control form, string text)
        {
            return All(form).OfType<FigmaRoundedButton>().Single(b => b.Text == text);
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in All(k)) yield return d;
            }
        }
    }
}

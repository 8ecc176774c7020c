/*
 * Drives the QC program's real WinForms forms against the installed database that the collection
 * shares. Most tests first insert a work group and an instrument through Facad. They then open a
 * form and find its controls by walking the control tree with All. Values are typed into those
 * controls and a button is pressed by its caption. The saved rows are then read back through Facad
 * or the program's stores. Forms are shown but run no message loop, and private or protected
 * members are reached by reflection. Instrument codes differ per test so that lookups by code find
 * one row in the shared database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Forms;
using QcMain.Models;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>Controls of a device: defining them (QcAddControlForm), entering a special control through the form
    /// QcControlFormFactory makes, and the device profile opened from the dashboard card's gear.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class ControlTests
    {
        /// <summary>
        /// The date written into every date argument of Instrumentinsert.
        /// </summary>
        const string D = "1404/02/10";
        readonly InstalledDatabase _db;

        /// <summary>
        /// Each test stops with the installer's detail if the database was not created. Then the
        /// static QcConnectionStore.Current, found by name through reflection, is pointed at this
        /// database before any form or store reads it.
        /// </summary>
        public ControlTests(InstalledDatabase db)
        {
            _db = db;
            Assert.True(db.Created, db.Detail);
            typeof(QcMainFormFigma).Assembly.GetType("QcMain.Services.QcConnectionStore").GetProperty("Current").SetValue(null, db.Connection);
        }

        /// <summary>
        /// Inserts a work group under the current lab code, then an instrument in that group. The
        /// empty strings fill the remaining Instrumentinsert arguments, with D in the date
        /// positions. If either call returns false, the test stops here.
        /// </summary>
        static void Instrument(string code, string name, string workGroup, string workGroupName)
        {
            Assert.True(Facad.Facad.WorkGroupInsert(workGroup, Facad.Facad.GetLabCode(), workGroupName));
            Assert.True(Facad.Facad.Instrumentinsert(code, "SN", "1", name, "", "", "", "", "", "0", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", workGroup, "", D, D, "", "", "", D, D, "", ""));
        }

        /// <summary>
        /// Reads the instrument back as the dashboard sees it. Single fails if the code matches
        /// zero or several summaries.
        /// </summary>
        QcDeviceSummary Device(string code)
        {
            return new QcDashboardService(_db.Connection).GetDeviceSummaries().Single(d => d.InstrumentCode == code);
        }

        [Fact]
        public void AddControlFormSavesAnAnalyteProgramWithItsLevelsAndWeekdays()
        {
            Instrument("14044101", "BS-400", "41", "Biochemistry");
            using (var form = new QcAddControlForm(Device("14044101")))
            {
                form.Show();
                // The form has exactly one single-line FigmaTextBox, and it takes the control's
                // name.
                All(form).OfType<FigmaTextBox>().Single(t => !t.Multiline).Text = "Lyphochek";
                // Only level 3 is ticked here, yet the saved levels are 1 and 3, so level 1 is
                // already ticked when the form opens.
                All(form).OfType<CheckBox>().Single(c => c.Text == QcLevelDisplay.Format(3)).Checked = true;
                // The schedule combo is told apart by one of its item texts. Index 1 selects the
                // entry under which the saved Interval later parses as weekdays, and one checkbox
                // per day is then found by QcControlSchedule.DayName.
                All(form).OfType<FigmaComboBox>().Single(c => c.Items.Cast<object>().Any(i => i.ToString() == "روزهای هفته")).SelectedIndex = 1;
                foreach (DayOfWeek day in new[] { DayOfWeek.Saturday, DayOfWeek.Tuesday })
                    All(form).OfType<CheckBox>().Single(c => c.Text == QcControlSchedule.DayName(day)).Checked = true;
                Click(form, "ثبت نقشه‌ی کیفیت");
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            // This instrument's only IControl row holds the program: LevelIds as strings, and the
            // weekdays encoded in Interval, which TryParseWeekdays must decode back in Saturday,
            // Tuesday order.
            QcIControlRow row = QcIControlStore.GetForInstrument("14044101").Single();
            Assert.True(row.IsProgram);
            Assert.Equal("Lyphochek", row.Name);
            Assert.Equal(new[] { "1", "3" }, row.LevelIds);
            List<DayOfWeek> days;
            Assert.True(QcControlSchedule.TryParseWeekdays(row.Interval, out days));
            Assert.Equal(new[] { DayOfWeek.Saturday, DayOfWeek.Tuesday }, days.ToArray());
        }

        /// <summary>T-Test: two runs of five samples typed into the form, saved by its button, read back as the report reads them.</summary>
        [Fact]
        public void TTestFormSavesBothRunsAndTheStatisticOfEachTest()
        {
            Instrument("14044201", "BC-5000", "42", "Hematology");
            string date;
            // Create returns a plain Form for the kind, so its fields are reached only through
            // All.
            using (Form form = QcControlFormFactory.Create(QcControlKind.TTest, "14044201", "BC-5000", "2"))
            {
                form.Show();
                // The date the form proposes is kept, because tbrittinValueGetAllList filters the
                // saved values by date.
                date = All(form).OfType<FigmaPersianDateField>().Single().DateValue;
                // Both run grids have a pcode column. Ordering by that column's ReadOnly flag puts
                // the grid with an editable pcode first, so sample codes are typed into runs[0]
                // only.
                DataGridView[] runs = All(form).OfType<DataGridView>().Where(g => g.Columns.Contains("pcode")).OrderBy(g => g.Columns["pcode"].ReadOnly).ToArray();
                for (int r = 0; r < 5; r++)
                {
                    // Samples S0 to S3 and S'4; the apostrophe in the last one checks that such a
                    // code is saved and can still be selected.
                    runs[0].Rows[r].Cells["pcode"].Value = r == 4 ? "S'4" : "S" + r;
                    for (int c = 1; c < runs[0].Columns.Count; c++)
                    {
                        // Every test column of the first run gets 10+r; the second run adds 0.1 on
                        // odd rows, e.g. row 1 gives 11 and 11.1.
                        runs[0].Rows[r].Cells[c].Value = (10 + r).ToString();
                        runs[1].Rows[r].Cells[c].Value = (10 + r + 0.1 * (r % 2)).ToString();
                    }
                }
                Click(form, "ثبت کنترل");
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            // The T-Test header saved for this instrument must carry status OK.
            DataRow saved = Facad.Facad.tbrittinGetAllList("").Tables[0].Select("TBrittin_insCode = '14044201'").Single();
            Assert.Equal("OK", saved["TBrittin_Status"]);
            string code = saved["TBrittin_Code"].ToString();
            DataTable values = Facad.Facad.tbrittinValueGetAllList(code, Facad.Facad.GetLabCode(), date).Tables[0];
            // Five samples times the grid's test columns give 25 value rows, so the grid carries
            // five tests.
            Assert.Equal(25, values.Rows.Count);
            // S1 in the second run was 10+1+0.1 = 11.1, and Value2 holds that run.
            Assert.Equal("11.1", values.Select("TBrittinValue_Pcode = 'S1' and TBrittinValue_Test = 'WBC'").Single()["TBrittinValue_Value2"]);
            // S'4 in the first run was 10+4 = 14; the doubled quote escapes the apostrophe inside
            // the DataTable filter.
            Assert.Equal("14", values.Select("TBrittinValue_Pcode = 'S''4' and TBrittinValue_Test = 'WBC'").Single()["TBrittinValue_Value1"]);
            // differences 0, 0.1, 0, 0.1, 0: t = √5 · 0.04 / 0.0548 = 1.63 for every test
            Assert.Equal("1.63", Facad.Facad.tbrittinGetTBRStatus(code, Facad.Facad.GetLabCode(), "Hb").Tables[0].Rows[0]["TBRStatus_Value"]);
        }

        /// <summary>ESR reader: a run is judged and saved against the ESR reader's own bias limit, not the bilirubinometer's.</summary>
        [Fact]
        public void EsrFormJudgesARunAgainstTheEsrReadersBiasLimit()
        {
            Instrument("14044401", "ESR-3000", "44", "Hematology");
            // ESR limit 10 and bilirubinometer limit 5: a bias between the two reveals which
            // setting the form applied.
            Assert.True(Facad.Facad.QCESRReaderSettingUpdate("10"));
            Assert.True(Facad.Facad.QCBilirubinometerSettingUpdate("5"));
            using (Form form = QcControlFormFactory.Create(QcControlKind.EsrReader, "14044401", "ESR-3000", ""))
            {
                form.Show();
                DataGridView grid = All(form).OfType<DataGridView>().Single();
                // Rows.Add returns the index of the added row, which is then filled by column
                // name.
                DataGridViewRow row = grid.Rows[grid.Rows.Add()];
                row.Cells["value1"].Value = "93.02";
                row.Cells["value2"].Value = "100";
                Click(form, "ثبت کنترل");
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            DataRow saved = Facad.Facad.QCESRReaderGetAllList().Tables[0].Select("QCESRReader_InsCode = '14044401'").Single();
            DataRow value = Facad.Facad.QCESRReaderValueGetList(saved["QCESRReader_Id"].ToString()).Tables[0].Rows.Cast<DataRow>().Single();
            // 93.02 against 100 differs by 6.98. That is inside the ESR limit of 10 but beyond the
            // bilirubinometer's 5, so the status Ok shows that the ESR setting was read.
            Assert.Equal("6.98", value["QCESRReaderValue_Bias"]);
            Assert.Equal("Ok", value["QCESRReaderValue_Status"]);
        }

        /// <summary>The statistics row of the precision form shows its values: every cell of an entry row is as tall as the row.</summary>
        [Fact]
        public void PrecisionFormShowsMeanSdAndCvInItsRow()
        {
            using (var form = new QcPrecisionForm())
            {
                form.Show();
                // The statistics row is the one TableLayoutPanel holding exactly three controls,
                // one per statistic.
                TableLayoutPanel stats = All(form).OfType<TableLayoutPanel>().Single(t => t.Controls.Count == 3);
                Assert.All(stats.Controls.Cast<Control>(), c => Assert.Equal(stats.Height, c.Height));
            }
        }

        /// <summary>Ten precision values in a row below the mean, then ten above, reject the series under 10X.</summary>
        [Fact]
        public void PrecisionFormRejectsTenValuesInARowOnOneSideOfTheMean()
        {
            // The GLU precision setting is written first. The grid is then indexed up to row 19
            // without adding rows, so it must open with at least twenty.
            Assert.True(Facad.Facad.PercisionSettingUpdate("20", "GLU"));
            using (var form = new QcPrecisionForm())
            {
                form.Show();
                DataGridView grid = All(form).OfType<DataGridView>().Single(g => g.Columns.Contains("value"));
                for (int i = 0; i < 20; i++)
                    grid.Rows[i].Cells["value"].Value = i < 10 ? "9" : "11";
                // Recalculate and _ruleCode are private, so the rule check is run and read through
                // reflection rather than through a button.
                typeof(QcPrecisionForm).GetMethod("Recalculate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                Assert.Equal("10X", typeof(QcPrecisionForm).GetField("_ruleCode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
            }
        }

        [Fact]
        public void DeviceProfileFromTheCardGearListsFiltersAndGoesBack()
        {
            Instrument("14044301", "Sysmex XN", "43", "Hematology");
            // Two controls of kinds TTest and CheckTest for one instrument; the grid later shows
            // them by DisplayTitle.
            Assert.True(Facad.Facad.IControlinsert("14044301001", "14044301", "TTest", "", "روزانه", "", "1", "", "1"));
            Assert.True(Facad.Facad.IControlinsert("14044301002", "14044301", "CheckTest", "", "روزانه", "", "0", "", "2"));
            // the organization manager, who sees every device and manages its profile
            QcSessionAccess.SetOrganizationManager(true);
            // The manager flag is static session state, so finally resets it even when an assert
            // fails.
            try
            {
                // The dashboard is built but never shown, so clicks go through OnClick.
                using (var form = new QcMainFormFigma(new string[0]))
                {
                    FigmaDeviceCard card = All(form).OfType<FigmaDeviceCard>().Single(c => c.BoundDevice != null && c.BoundDevice.InstrumentCode == "14044301");
                    // The card's gear is its round icon that does not draw the trash glyph.
                    OnClick(All(card).OfType<FigmaRoundIcon>().Single(i => !i.UseTrashGlyph));

                    QcDeviceProfilePanel profile = All(form).OfType<QcDeviceProfilePanel>().Single();
                    DataGridView grid = All(profile).OfType<DataGridView>().Single();
                    // Reading Handle creates the grid's window, which a form that is never shown
                    // would not do, before Titles reads the rows.
                    Assert.NotEqual(IntPtr.Zero, grid.Handle);
                    Assert.Equal(new[] { "T-Test", "Check Test" }, Titles(grid));
                    // Typing into the search field filters the grid by title; 'Check' keeps only
                    // Check Test.
                    All(profile).OfType<FigmaSearchField>().Single().Text = "Check";
                    Assert.Equal(new[] { "Check Test" }, Titles(grid));

                    // The back button removes the profile panel, and the card grid returns with
                    // this instrument's card.
                    OnClick(All(profile).OfType<FigmaRoundedButton>().Single(b => b.Text == "بازگشت به صفحه اصلی"));
                    Assert.Empty(All(form).OfType<QcDeviceProfilePanel>());
                    Assert.Contains(All(form).OfType<FigmaDeviceCard>(), c => c.BoundDevice != null && c.BoundDevice.InstrumentCode == "14044301");
                }
            }
            finally
            {
                QcSessionAccess.SetOrganizationManager(false);
            }
        }

        /// <summary>
        /// Maps each grid row to the title of its bound QcIControlRow; the cast fails if the grid
        /// is bound to other items.
        /// </summary>
        static string[] Titles(DataGridView grid)
        {
            return grid.Rows.Cast<DataGridViewRow>().Select(r => ((QcIControlRow)r.DataBoundItem).DisplayTitle).ToArray();
        }

        /// <summary>A click on a control of the dashboard, which the test does not show (its Shown event checks for updates).</summary>
        static void OnClick(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Finds the single FigmaRoundedButton with that caption anywhere under owner and clicks
        /// it. Single fails if no button, or more than one, has the caption.
        /// </summary>
        static void Click(Control owner, string text)
        {
            All(owner).OfType<FigmaRoundedButton>().Single(b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// Depth-first walk over every descendant control, each parent yielded before its children,
        /// so OfType and Single can search the whole form at once.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in All(k)) yield return d;
            }
        }
    }
}

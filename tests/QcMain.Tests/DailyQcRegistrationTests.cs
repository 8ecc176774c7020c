/*
 * Drives the daily QC entry form against the installed database. A serum control with two tests is
 * seeded, registered for the lab and made the instrument's default. A session for a new run is
 * then resolved and saved, and a second session on the same run edits it. Save fills the form's
 * only grid, reads the statuses it shows and clicks the save button. Values reads the stored
 * values back for the run, and since both sessions carry the same date it finds the same rows
 * after each save.
 */
using System.Data;
using System.Linq;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Forms;
using QcMain.Models;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>Daily analyte QC entry (QcDailyQcRegistrationForm) on a serum control with two tests: a new run, then its edit.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class DailyQcRegistrationTests
    {
        const string Ins = "14042001", Serial = "L-2001", Company = "7";

        public DailyQcRegistrationTests(InstalledDatabase db)
        {
            // The shared fixture reports a failed install through Detail, so each test stops here
            // with the reason instead of failing later inside Facad calls.
            Assert.True(db.Created, db.Detail);
        }

        [Fact]
        public void EntryFormSavesANewRunThenUpdatesIt()
        {
            string date = Facad.Facad.GetDateTimeNow();
            Assert.True(Facad.Facad.SerumControlInsert(Serial, "1", "Lyphochek", Company, "Liquid", date, "1499/12/29", "2", "True", new string[0], "1", ""));
            // Each test string starts with its test code, 1001 or 1002. The 1002 string includes
            // 180 and 220, so the 250 typed later lies above both and is shown as out of range.
            Assert.True(Facad.Facad.SerumControlInLabInsert(Serial, Company, "1", date, "1499/12/29", "True",
                new[] { "1001|1|mg/dL|100|90|110|10|2|1|True|1", "1002|1|mg/dL|200|180|220|20|2|1|True|2" }, "1", ""));
            Assert.True(Facad.Facad.SerumControlInLabUpdateDefualt("", Serial, Facad.Facad.GetLabCode(), Company, Ins, "True", "1", "1"));

            // the launcher's session: the default serum of Level 1 on the instrument, a new run
            QcDailyControlSession session = QcDailyControlDefaultsService.Resolve("Bio", Ins, 0, date, null, null);
            Assert.True(session.IsNewRun);
            // The first value is typed in Persian digits. The read-back below shows it stored as
            // Latin 105, so the form normalises digits before it saves.
            Assert.Equal(new[] { "در محدوده", "خارج از محدوده" }, Save(session, "۱۰۵", "250"));
            Assert.Equal(new[] { "105", "250" }, Values(date, session.Run));

            // the chart's and the review's session: the same run, edited
            session = QcDailyControlDefaultsService.Resolve("Bio", Ins, 0, date, session.Run, false);
            Assert.False(session.IsNewRun);
            // A null leaves the second cell as loaded, so 250 is kept and only test 1001 changes,
            // to 107.5.
            Save(session, "107.5", null);
            Assert.Equal(new[] { "107.5", "250" }, Values(date, session.Run));
        }

        /// <summary>Types the values into the form's grid and presses its save button; returns the statuses shown.</summary>
        static string[] Save(QcDailyControlSession session, params string[] values)
        {
            using (var form = new QcDailyQcRegistrationForm(session))
            {
                form.Show();
                DataGridView grid = All(form).OfType<DataGridView>().Single();
                Assert.Equal(2, grid.Rows.Count);
                for (int i = 0; i < values.Length; i++)
                    if (values[i] != null) grid.Rows[i].Cells["value"].Value = values[i];
                // Statuses are read after the cells are set and before the save click, so they are
                // what the form displays during entry.
                string[] statuses = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["status"].Value).ToArray();
                All(form).OfType<FigmaRoundedButton>().Single(b => b.Text == "ثبت کنترل").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                return statuses;
            }
        }

        static string[] Values(string date, string run)
        {
            DataTable t = Facad.Facad.QCBiochemistryGetKhastListByDate(Facad.Facad.GetLabCode(), date, run, "1", Serial, Ins, "1").Tables[0];
            // Ordering by test code puts 1001 before 1002, whatever order the query returns rows
            // in.
            return t.Rows.Cast<DataRow>().OrderBy(r => r["QCBio_Test"].ToString()).Select(r => r["QCBio_Value"].ToString()).ToArray();
        }

        /// <summary>
        /// Walks the control tree depth first, each parent before its children, so nested grids and
        /// buttons are found.
        /// </summary>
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

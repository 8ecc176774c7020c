/*
 * Builds the dashboard on a seeded database and checks that it draws one device card per
 * instrument summary, in the same order. It also checks that the three stat cards show the summed
 * stable, warning and out-of-control counts. The test inserts two work groups, two instruments
 * with one control each, and a serum control with three analytes. It then adds one biochemistry
 * run whose values fall inside, near the edge of, and outside their ranges. QcDashboardService
 * computes the expected numbers from the same database the form reads.
 */
using System.Linq;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>The dashboard (QcMainFormFigma) on a database holding two instruments with controls and one QC run.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class MainFormTests
    {
        readonly InstalledDatabase _db;

        /// <summary>
        /// Each test stops with the installer's detail if the shared database was not created.
        /// </summary>
        public MainFormTests(InstalledDatabase db)
        {
            _db = db;
            Assert.True(db.Created, db.Detail);
        }

        [Fact]
        public void DashboardShowsACardPerDeviceAndTheirStatusCounts()
        {
            const string D = "1404/02/10";
            Assert.True(Facad.Facad.WorkGroupInsert("31", "1000", "Biochemistry"));
            Assert.True(Facad.Facad.WorkGroupInsert("32", "1000", "Hematology"));
            // Each entry holds instrument code, name and work group; the control code is the
            // instrument code with 1 appended.
            foreach (var ins in new[] { new[] { "14043101", "BS-200", "31" }, new[] { "14043201", "BC-6200", "32" } })
            {
                Assert.True(Facad.Facad.Instrumentinsert(ins[0], "SN", "1", ins[1], "", "", "", "", "", "0", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ins[2], "", D, D, "", "", "", D, D, "", ""));
                Assert.True(Facad.Facad.IControlinsert(ins[0] + "1", ins[0], "TTest", "1", "daily", "", "1", "", "1"));
            }
            // One line per analyte of the serum control; the run below refers to them by the
            // leading codes 1001 to 1003.
            string[] tests = { "1001|1|mg/dL|100|90|110|10|2|1|True|1", "1002|1|mg/dL|200|180|220|20|2|1|True|2", "1003|1|mg/dL|100|90|110|10|2|1|True|3" };
            Assert.True(Facad.Facad.SerumControlInsert("L-3101", "1", "Lyphochek", "7", "Liquid", D, "1499/12/29", "2", "True", tests, "1", ""));
            // Run values 100, 250 and 108 for tests 1001, 1002 and 1003. 250 lies outside 180 to
            // 220, which supplies the out-of-control count checked below.
            Assert.True(Facad.Facad.QCBiochemistryInsert(Facad.Facad.QCBiochemistryGetNextCode("1"), "14043101", Facad.Facad.GetDateTimeNow(),
                new[] { "100|1001|1||", "250|1002|1||", "108|1003|1||" }, "L-3101", "7", "", "1", "1"));

            // the connection the program runs on, as Program.Main leaves it in QcConnectionStore
            typeof(QcMainFormFigma).Assembly.GetType("QcMain.Services.QcConnectionStore").GetProperty("Current").SetValue(null, _db.Connection);
            // The expected summaries are computed by the service before the form opens, on the
            // same connection.
            var devices = new QcDashboardService(_db.Connection).GetDeviceSummaries();
            QcSessionAccess.SetOrganizationManager(true); // a manager sees every device, whoever the tests left signed in
            using (var form = new QcMainFormFigma(new string[0]))
            {
                var cards = All(form).OfType<FigmaDeviceCard>().ToList();
                // Cards must appear in the order GetDeviceSummaries returns.
                Assert.Equal(devices.Select(d => d.InstrumentCode), cards.Select(c => c.BoundDevice.InstrumentCode));
                Assert.Contains(devices, d => d.OutOfControlCount > 0);
                Assert.Contains(devices, d => d.WarningCount > 0); // 108 in 90–110: near the range's edge

                // Each stat card is flattened to its label texts joined by '|'. The cards are
                // taken in the order stable, warning, out of control.
                var shown = All(form).OfType<FigmaStatCard>().Select(c => string.Join("|", All(c).OfType<Label>().Select(l => l.Text))).ToList();
                Assert.Contains(FigmaDigits(devices.Sum(d => d.StableCount)), shown[0]);
                Assert.Contains(FigmaDigits(devices.Sum(d => d.WarningCount)), shown[1]);
                Assert.Contains(FigmaDigits(devices.Sum(d => d.OutOfControlCount)), shown[2]);
            }
            // Clears the session access set above, so later tests do not inherit the manager flag.
            QcSessionAccess.Clear();
        }

        /// <summary>
        /// Wraps the count, in Persian digits, between '|' so it matches a whole label; e.g. 1
        /// cannot match inside a label reading 12.
        /// </summary>
        static string FigmaDigits(int n)
        {
            return "|" + QcMain.Theme.FigmaWindowsTheme.ToPersianDigits(n) + "|";
        }

        /// <summary>
        /// Depth-first walk over every descendant control, parents before children.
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

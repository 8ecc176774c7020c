/*
 * Saves a serum control with two tests into both the catalog and the laboratory's copy, loads it
 * through QcSerumControlCatalog and opens QcSerumControlEditForm on it. The test types a new
 * target for one test into the form's only grid and calls Save. Both stores must then show the new
 * target for that test, the old target for the other test, and an unchanged level.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using QcMain.Forms;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>The serum control edit form, as the serum list opens it, saves a changed target through Facad.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class SerumControlEditTests
    {
        public SerumControlEditTests(InstalledDatabase db)
        {
            Assert.True(db.Created, db.Detail);
        }

        static IEnumerable<Control> All(Control c)
        {
            // Flattens the control tree depth-first, each control followed by its descendants, so
            // the form's single grid can be found wherever it is nested.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        static string Target(DataSet ds, string test)
        {
            // Returns the target of the single row with the given test code. Single fails if the
            // code is missing or repeated.
            return ds.Tables[0].Rows.Cast<DataRow>().Single(r => r["SerumControlTest_TestCode"].ToString() == test)["SerumControlTest_Target"].ToString();
        }

        [Fact]
        public void SaveWritesTheChangedTargetOfATest()
        {
            // Pipe-separated test rows whose fourth field is the target: 95 for 9101 and 180 for
            // 9102.
            string[] tests = { "9101|1|mg/dL|95|85|105|10|3.5|2|True|0", "9102|1|mg/dL|180|160|200|20|4|2.5|True|1" };
            Assert.True(Facad.Facad.SerumControlInsert("SC-EDIT", "2", "Lyphochek 2", "14049901", "N", "", "", "2", "False", tests, "1", ""));
            Assert.True(Facad.Facad.SerumControlInLabInsert("SC-EDIT", "14049901", "2", "1404/01/01", "", "False", tests, "1", ""));
            QcSerumControlCatalog.Item item = QcSerumControlCatalog.LoadAll().Single(i => i.Serial == "SC-EDIT");

            using (var form = new QcSerumControlEditForm(item))
            {
                DataGridView grid = All(form).OfType<DataGridView>().Single();
                // The target is typed with Persian digits and a slash as the decimal separator.
                // The save must store it as "182.5", so the form normalises the digits and
                // separator before writing.
                grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["TestCode"].Value == "9102").Cells["Target"].Value = "۱۸۲/۵";
                Assert.True(form.Save());
            }

            // The laboratory copy is read under the code Facad reports for the current laboratory.
            DataSet inLab = Facad.Facad.SerumControlInLabGetKhastListByTest(Facad.Facad.GetLabCode(), "SC-EDIT", "14049901", "1");
            Assert.Equal("182.5", Target(inLab, "9102"));
            // The test left untouched keeps its inserted target of 95.
            Assert.Equal("95", Target(inLab, "9101"));
            Assert.Equal("182.5", Target(Facad.Facad.SerumControlGetKhastListByTest("SC-EDIT", "14049901"), "9102"));
            Assert.Equal("2", QcSerumControlCatalog.LoadAll().Single(i => i.Serial == "SC-EDIT").Level);
        }
    }
}

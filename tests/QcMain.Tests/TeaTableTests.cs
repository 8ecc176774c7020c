/*
 * Drives the CILA test workflow through its real forms against an installed SQL Server database.
 * The picker supplies a catalog test code, the edit form saves the test with its TEa, a facade
 * call activates it for the lab, and the activation list panel must then show it. Each step reads
 * back state that the previous one wrote, so the order matters.
 */
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Forms;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>A CILA test defined in the TEa table's edit form, then activated for the laboratory as the TEa activation list does.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class TeaTableTests
    {
        public TeaTableTests(InstalledDatabase db)
        {
            // The shared database fixture must have been created; if not, its Detail text becomes
            // the failure message.
            Assert.True(db.Created, db.Detail);
        }

        [Fact]
        public void DefinedCilaTestGivesTheLabItsTeaOnceActivated()
        {
            // the code comes from the test picker, which lists the catalog that a new database ships with
            string code;
            using (var picker = new QcTestPickerForm())
            {
                picker.Show();
                // Lets the shown form process pending messages so its grid is filled before rows
                // are searched.
                Application.DoEvents();
                DataGridView list = All(picker).OfType<DataGridView>().Single();
                // Setting the current cell selects the CREA row, which the button click below then
                // picks.
                list.CurrentCell = list.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Test_ShortName"].Value == "CREA").Cells["Test_Code"];
                All(picker).OfType<FigmaRoundedButton>().Single(b => b.Text == "انتخاب").PerformClick();
                Assert.Equal("کراتینین", picker.SelectedFullName);
                code = picker.SelectedTestCode;
            }
            using (var edit = new QcCilaTestEditForm(""))
            {
                edit.Show();
                Field(edit, "_txtTestCode").Text = code;
                Field(edit, "_cboAnalyteType").Text = "Serum";
                Field(edit, "_txtAnalyte").Text = "Creatinine";
                Field(edit, "_txtShortName").Text = "CREA";
                // The TE is typed with a slash here, and after activation it reads back as 10.5.
                Field(edit, "_txtTE").Text = "10/5";
                All(edit).OfType<FigmaRoundedButton>().Single(b => b.Text == "ثبت").PerformClick();
                Assert.Equal(DialogResult.OK, edit.DialogResult);
            }
            DataRow test = Facad.Facad.QCCILATestGetAllList().Tables[0].Rows.Cast<DataRow>().Single(r => r["QCTest_TestCode"].ToString() == code);
            Assert.Equal("CILA", test["QCTest_Standard"]);
            // Before activation, the lab has no TEa for this code as of now.
            Assert.Empty(Facad.Facad.QCCILATestGetForLabAsOf(code, Facad.Facad.GetDateTimeNow()).Tables[0].Rows);

            // the activation dialog's start date, then the call the list makes
            Assert.True(Facad.Facad.QCCILATestInLabActivate(test["QCTest_Id"].ToString(), Facad.Facad.GetDateTimeNow()));
            Assert.Equal("10.5", Facad.Facad.QCCILATestGetForLabAsOf(code, Facad.Facad.GetDateTimeNow()).Tables[0].Rows[0]["QCTest_TE"]);

            using (var host = new Form())
            {
                host.Controls.Add(new QcTeaActiveListPanel());
                host.Show();
                Application.DoEvents();
                DataGridView grid = All(host).OfType<DataGridView>().Single();
                // The panel lists the activated test by its code; Single fails if the code appears
                // twice or not at all.
                DataGridViewRow shown = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["QCTest_TestCode"].Value == code);
                Assert.Equal("فعال", shown.Cells["StatusLabel"].Value);
                Assert.False(grid.Columns["QCTest_Id"].Visible);
            }
        }

        static Control Field(Form form, string name)
        {
            // Reads a private instance field of the edit form by name; a wrong name makes GetField
            // return null, and the call then throws.
            return (Control)typeof(QcCilaTestEditForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            // Walks the tree depth first and yields each child before its descendants; the
            // starting control itself is never yielded.
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in All(k)) yield return d;
            }
        }
    }
}

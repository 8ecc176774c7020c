/*
 * Opens the login form on the new database, where nothing is registered, and checks that only the
 * activation panel is visible and the sign-in button is not. It then calls, through reflection,
 * the private handler that F1 runs. A timer started first looks for the help form every 100 ms,
 * records its title and closes it. So the tick handler, not the test, shuts the help window.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QcMain.Forms;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>The login form that Program.Main opens on a new database, and F1 on it.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class LoginAndHelpTests
    {
        public LoginAndHelpTests(InstalledDatabase db)
        {
            Assert.True(db.Created, db.Detail);
        }

        [Fact]
        public void NewDatabaseOpensOnActivationAndF1ShowsTheLoginHelp()
        {
            using (var login = new LoginQCFigma())
            {
                login.Show();
                // Processes pending window messages so the panels' visibility is settled before it
                // is checked.
                Application.DoEvents();
                // nothing is registered in a new database: only the activation panel is there
                Assert.Contains(Visible(login), c => c.Text == "فعال\u200Cسازی و دریافت اطلاعات");
                Assert.DoesNotContain(Visible(login), c => c.Text == "ورود");

                string shown = null;
                var timer = new Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    Form help = Application.OpenForms.OfType<QcHelpForm>().FirstOrDefault();
                    if (help == null) return;
                    timer.Stop();
                    shown = help.Text;
                    help.Close();
                };
                timer.Start();
                // what the F1 key runs, from QcFormUiHelp's message filter
                typeof(QcHelpForm).Assembly.GetType("QcMain.Services.QcFormUiHelp")
                    .GetMethod("ShowForActiveContext", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                timer.Dispose();
                Assert.Equal("راهنمای ورود", shown);
            }
        }

        /// <summary>
        /// Skips a hidden control along with everything inside it, so only controls a user could
        /// see are returned.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Visible(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (!c.Visible) continue;
                yield return c;
                foreach (Control d in Visible(c)) yield return d;
            }
        }
    }
}

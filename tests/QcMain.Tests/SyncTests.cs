/*
 * Runs the lab's sync against a hub that keeps its tables as JSON files under Data. Each sync test
 * seeds hub rows with Table, signs a fresh user up and in, claims the lab, then checks both the
 * hub's files and the local database. The two sync tests install a database of their own and, in
 * finally, point DLSQLC back at the shared connection so later tests in the SqlServer collection
 * use it again. The side-menu test drives the real main form on LoopContext, pumping its queue
 * until the report form appears. Shown and All then read that form's visible and painted texts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DBUpdate;
using Newtonsoft.Json.Linq;
using QcMain.Controls;
using QcMain.Forms;
using QcMain.Services;
using Xunit;

namespace QcMain.Tests
{
    /// <summary>The side menu's «همگام‌سازی» (QcMainFormFigma.SyncWithHub) on the web API stand-in, in a database of its own:
    /// the hub's catalogs replace the lab's instruments and work groups, which the other tests keep.</summary>
    [Collection("SqlServer")]
    [Trait("Needs", "SqlServer")]
    public class SyncTests
    {
        /// <summary>
        /// Path.Combine throws ArgumentNullException if the LordetroApiData setting is missing;
        /// Table writes under its tables subfolder, and the tests read the hub's results back from
        /// there.
        /// </summary>
        static readonly string Data = Path.Combine(Path.GetTempPath(), ConfigurationManager.AppSettings["LordetroApiData"]);
        /// <summary>
        /// xUnit injects this from the SqlServer collection; its Connection is what every test
        /// restores at the end.
        /// </summary>
        readonly InstalledDatabase _db;

        public SyncTests(InstalledDatabase db)
        {
            _db = db;
        }

        [Fact]
        public async Task SyncPushesDailyResultsAndPullsTheLabsSerumControls()
        {
            // Eight hex digits of a new Guid give each run a fresh catalog name, for example
            // QcSync3f2a9c1b, so repeated runs never reuse a database.
            var own = new SqlConnectionStringBuilder(_db.Connection) { InitialCatalog = "QcSync" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            string version, detail;
            Assert.True(DbInstaller.Create(own.ConnectionString, out version, out detail), detail);
            try
            {
                // A random nine-digit number with "0" appended makes a ten-character username, for
                // example 123456789 becomes "1234567890", so each run signs up a user the hub has
                // not seen.
                string lab = Facad.Facad.GetLabCode(), meli = new Random().Next(100000000, 999999999) + "0";
                // a daily run saved here (its tests are deleted and written again, as every save does)
                string run = Facad.Facad.QCBiochemistryGetNextCode("1");
                // The first pipe-separated field of each entry, 101 and 198, is what the check
                // below expects to find as QCBio_Value in the hub's QCBioTest file.
                Assert.True(Facad.Facad.QCBiochemistryInsert(run, "14046001", Facad.Facad.GetDateTimeNow(), new[] { "101|1001|1||", "198|1002|1||" }, "L-6001", "7", "", "1", "1"));
                // the hub: this user in this lab, and a serum control that the lab keeps
                Table("UserRole", new JObject { ["UserRole_UserName"] = meli, ["UserRole_RoleId"] = "1", ["UserRole_LabCode"] = lab });
                // Each Table call replaces that table's whole file with this one row, so rows left
                // by earlier runs are gone. L-6002 differs from the run's L-6001, and the local
                // checks below look up L-6002.
                Table("SerumControl", new JObject { ["SerumControl_Serial"] = "L-6002", ["SerumControl_Company"] = "7", ["SerumControl_Name"] = "Liquichek", ["SerumControl_Level"] = "2" });
                Table("SerumControlInLab", new JObject { ["SerumControlInLab_Serial"] = "L-6002", ["SerumControlInLab_Company"] = "7", ["SerumControlInLab_LabCode"] = lab, ["SerumControlInLab_Form"] = "1", ["SerumControlInLab_StartDate"] = "1405/01/01", ["SerumControlInLab_EndDate"] = "1499/12/29" });
                Table("IControlProgram", new JObject { ["IControlProgram_Code"] = "14046101", ["IControlProgram_ICode"] = "14046100", ["IControlProgram_LabCode"] = lab, ["IControlProgram_Name"] = "Lyphochek" });
                // Active is "0" here; the last assertion expects the pulled level to keep it.
                Table("IControlProgramLevel", new JObject { ["IControlProgramLevel_ProgramCode"] = "14046101", ["IControlProgramLevel_LabCode"] = lab, ["IControlProgramLevel_Level"] = "2", ["IControlProgramLevel_Active"] = "0" });
                // Test code 1001 and target 250 are the values read back locally after the sync.
                Table("SerumControlInLabTest", new JObject { ["SerumControlInLabTest_SCCode"] = "L-6002", ["SerumControlInLabTest_Company"] = "7", ["SerumControlInLabTest_LabCode"] = lab, ["SerumControlInLabTest_TestCode"] = "1001", ["SerumControlInLabTest_Metude"] = "1", ["SerumControlInLabTest_Target"] = "250", ["SerumControlInLabTest_2SD"] = "20", ["SerumControlInLabTest_Active"] = "True" });

                using (var api = new LordetroWebApiClient())
                {
                    // These calls run in order: sign-up creates the user named in the seeded
                    // UserRole row, sign-in opens the session, and UpdateClaimAsync sets the lab
                    // before the sync.
                    Assert.True((await api.SignUpAsync("رضا", "کریمی", meli, "09120000000", "pass-1", "")).Ok);
                    Assert.True((await api.SignInDetailedAsync(meli, "pass-1")).Ok);
                    Assert.True((await api.UpdateClaimAsync(lab)).Ok);
                    // The progress callback ignores every message; FatalError carries the failure
                    // text when Completed is false.
                    var report = await new QcSyncService(api).SyncMasterDataAsync(m => { });
                    Assert.True(report.Completed, report.FatalError);
                }

                // Keeps only the hub rows for this run's code and this lab, so rows from other
                // runs in the same file are not counted.
                var sent = JArray.Parse(File.ReadAllText(Path.Combine(Data, "tables", "QCBioTest.json")))
                    .Where(r => (string)r["QCBioTest_QCID"] == run && (string)r["QCBio_LabCode"] == lab).Select(r => (string)r["QCBio_Value"]);
                // Sorting first means the assertion does not depend on the order the hub stored
                // the rows in.
                Assert.Equal(new[] { "101", "198" }, sent.OrderBy(v => v));
                Assert.True(Facad.Facad.IsSerumControlInLab(lab, "L-6002", "7", "1"));
                // Single throws unless exactly one test row came in for this serum control.
                DataRow test = Facad.Facad.SerumControlInLabGetKhastListByTest(lab, "L-6002", "7", "1").Tables[0].Rows.Cast<DataRow>().Single();
                Assert.Equal("1001", test["SerumControlTest_TestCode"].ToString());
                Assert.Equal("250", test["SerumControlTest_Target"].ToString());
                // the program's level keeps the hub's inactive flag
                Assert.Equal("0", Facad.Facad.IControlProgramGetLevels("14046101").Tables[0].Rows.Cast<DataRow>().Single()["IControlProgramLevel_Active"].ToString());
            }
            finally
            {
                // Points the data layer back at the shared database whether the test passed or
                // failed.
                DLSQLC.DLSQLC.init(_db.Connection);
            }
        }

        /// <summary>The side menu's sync, after the web: a saved role reaches the hub and its EventLog row is marked sent;
        /// a company that the hub's journal holds for this laboratory comes in and is counted in the report.</summary>
        /// <summary>A control that the hub changed drops its own unsent events, not those of a control whose code holds its code;
        /// a serum's, not those of a serum whose serial its own matches as a LIKE pattern.</summary>
        [Fact]
        public void HubChangeCancelsOnlyThatControlsPendingEvents()
        {
            // The second code contains the first as a prefix, so a substring match on "14047101"
            // would hit both events; the assertions require that only the exact one changes.
            Assert.True(Facad.Facad.IControlinsert("14047101", "14047100", "TTest", "1", "daily", "", "1", "", "1"));
            Assert.True(Facad.Facad.IControlinsert("140471011", "14047100", "TTest", "1", "daily", "", "1", "", "2"));
            QcIControlSyncSnapshotStore.CancelPendingEventLog("IControl", "14047101");
            Assert.Equal("8", EventStatus("IControl", "14047101"));
            Assert.Equal("0", EventStatus("IControl", "140471011"));
            // In a SQL LIKE pattern "_" matches any one character, so "L_7101" used as a pattern
            // would also match "LX7101"; only the first serial's event may change.
            Assert.True(Facad.Facad.SerumControlInLabInsert("L_7101", "7", "1", "1405/01/01", "1499/12/29", "False", new string[0], "1", ""));
            Assert.True(Facad.Facad.SerumControlInLabInsert("LX7101", "7", "1", "1405/01/01", "1499/12/29", "False", new string[0], "1", ""));
            QcSerumSyncSnapshotStore.CancelPendingEventLog("L_7101", "7");
            Assert.Equal("8", EventStatus("SerumControlInLab", "L_7101"));
            Assert.Equal("0", EventStatus("SerumControlInLab", "LX7101"));
        }

        /// <summary>
        /// CHARINDEX looks for the code wrapped in single quotes (each doubled quote in the literal
        /// is one quote), so '14047101' is not found inside '140471011' because the closing quote
        /// must follow at once. Single throws unless exactly one EventLog row matches.
        /// </summary>
        static string EventStatus(string table, string code)
        {
            DataSet ds = DLSQLC.DLSQLC.sqlselect("SELECT EventStatus FROM EventLog WHERE EventTableName=N'" + table + "' AND CHARINDEX(N'''" + code + "''', EventColumnKey) > 0");
            return Convert.ToString(ds.Tables[0].Rows.Cast<DataRow>().Single()[0]);
        }

        [Fact]
        public void SideMenuSyncExchangesTheEventLogWithTheHub()
        {
            var own = new SqlConnectionStringBuilder(_db.Connection) { InitialCatalog = "QcHub" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            string version, detail;
            Assert.True(DbInstaller.Create(own.ConnectionString, out version, out detail), detail);
            // Reads the static Current property of the program's connection store by reflection,
            // so the form can be pointed at this test's database and restored afterwards.
            var store = typeof(QcMainFormFigma).Assembly.GetType("QcMain.Services.QcConnectionStore").GetProperty("Current");
            var context = SynchronizationContext.Current;
            try
            {
                string lab = Facad.Facad.GetLabCode(), meli = new Random().Next(100000000, 999999999) + "0";
                Assert.True(Facad.Facad.RoleInsert("14047001", "پذیرش", "1"));
                Table("UserRole", new JObject { ["UserRole_UserName"] = meli, ["UserRole_RoleId"] = "1", ["UserRole_LabCode"] = lab });
                string journalFile = Path.Combine(Data, "journal.json");
                // Appends to the existing journal, or starts an empty one; eventLogId is the next
                // count, so a journal holding two entries gives id 3.
                var journal = File.Exists(journalFile) ? JArray.Parse(File.ReadAllText(journalFile)) : new JArray();
                journal.Add(new JObject
                {
                    ["eventLogId"] = journal.Count + 1, ["table"] = "Laboratory", ["op"] = "i", ["labCode"] = "2000", ["receiver"] = lab,
                    ["key"] = "Where (Laboratory_Code=N'14047002')",
                    ["values"] = new JObject { ["Laboratory_Code"] = "14047002", ["Laboratory_Name"] = "پارس آزما", ["Laboratory_Type"] = "شرکت" }
                });
                File.WriteAllText(journalFile, journal.ToString());
                using (var api = new LordetroWebApiClient())
                {
                    // These block on each call before LoopContext is installed; once it is
                    // installed, nothing would run posted continuations except the pump loop
                    // further down.
                    Assert.True(api.SignUpAsync("مینا", "صالحی", meli, "09120000000", "pass-1", "").GetAwaiter().GetResult().Ok);
                    Assert.True(api.SignInDetailedAsync(meli, "pass-1").GetAwaiter().GetResult().Ok);
                    Assert.True(api.UpdateClaimAsync(lab).GetAwaiter().GetResult().Ok);
                }

                // the program's UI thread: its await continuations and the progress forms' workers post to it, and the loop below runs
                // what they post (Mono's own context, which each new control installs, posts to the thread that first used it)
                var loop = new LoopContext();
                // Stops new controls from installing their own WinForms synchronization context,
                // which would replace LoopContext as the current one.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(loop);
                // Setting the static property (hence the null target) makes the form connect to
                // this test's catalog.
                store.SetValue(null, own.ConnectionString);
                List<string> shown = null;
                using (var form = new QcMainFormFigma(new string[0]))
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // Every 100 ms the tick looks for the report form. When it finds one, it
                    // stops, captures the form's texts and closes it, and the non-null shown ends
                    // the pump loop.
                    timer.Tick += delegate
                    {
                        Form report = Application.OpenForms.OfType<QcSyncReportForm>().FirstOrDefault();
                        if (report == null) return;
                        timer.Stop();
                        shown = Shown(report).ToList();
                        report.Close();
                    };
                    timer.Start();
                    form.Show();
                    // Single throws if no rounded button, or more than one, carries the sync text.
                    All(form).OfType<FigmaRoundedButton>().Single(b => b.Text == "همگام‌سازی").PerformClick();
                    // Waits at most two minutes. Every 20 ms, DoEvents handles window messages and
                    // timer ticks, then all queued posts run on this thread. If the report never
                    // opens, shown stays null and the next assertion fails.
                    for (DateTime until = DateTime.Now.AddMinutes(2); shown == null && DateTime.Now < until; Thread.Sleep(20))
                    {
                        Application.DoEvents();
                        Action posted;
                        while (loop.Posted.TryDequeue(out posted)) posted();
                    }
                }
                Assert.NotNull(shown);
                Assert.Contains("ارسال و دریافت با مرکز", shown);
                // The report must show the count of one applied entry, matching the single journal
                // row added above.
                Assert.Contains("۱ اعمال شد", shown);

                // The journal's Laboratory row was applied locally, so the company name reads back
                // by its code.
                Assert.Equal("پارس آزما", Facad.Facad.getcompanyName("14047002"));
                // Single throws unless the hub's tables folder holds exactly one Role.json.
                var hub = JArray.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(Data, "tables")).Single(f => Path.GetFileName(f) == "Role.json")));
                Assert.Contains(hub, r => (string)r["Role_id"] == "14047001" && (string)r["Role_Name"] == "پذیرش");
                // Takes the first EventLog row whose key contains the role id.
                Assert.Equal("1", DLSQLC.DLSQLC.sqlselect("SELECT EventStatus FROM EventLog WHERE EventTableName='Role' AND EventColumnKey LIKE '%14047001%'").Tables[0].Rows[0][0].ToString());
            }
            finally
            {
                // Undoes the setup: automatic context install, the previous context, the store's
                // connection, and then the data layer's connection.
                WindowsFormsSynchronizationContext.AutoInstall = true;
                SynchronizationContext.SetSynchronizationContext(context);
                store.SetValue(null, _db.Connection);
                DLSQLC.DLSQLC.init(_db.Connection);
            }
        }

        /// <summary>
        /// Post queues work instead of running it, so only the test thread's pump executes it.
        /// CreateCopy returns this, so every copy shares one queue; the base class would return a
        /// new context whose Post runs on the thread pool.
        /// </summary>
        sealed class LoopContext : SynchronizationContext
        {
            /// <summary>
            /// A concurrent queue because posts can arrive from worker threads while the test
            /// thread dequeues.
            /// </summary>
            public readonly System.Collections.Concurrent.ConcurrentQueue<Action> Posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback d, object state) { Posted.Enqueue(() => d(state)); }
            public override SynchronizationContext CreateCopy() { return this; }
        }

        /// <summary>The texts of a form: its labels, and what its cards paint (the strings and pills that their Paint handlers draw;
        /// Mono keeps the handlers under Control.PaintEvent).</summary>
        static IEnumerable<string> Shown(Control root)
        {
            // Reads the static key under which Control stores Paint handlers in a component's
            // Events list.
            object paint = typeof(Control).GetField("PaintEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            PropertyInfo events = typeof(Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Control c in All(root))
            {
                yield return c.Text;
                // Target is the object the Paint handler's method runs on; for a multicast
                // delegate it is the last handler's target. Controls without a Paint handler yield
                // only their Text.
                object drawer = ((EventHandlerList)events.GetValue(c))[paint]?.Target;
                if (drawer == null) continue;
                // GetFields returns public fields only. Strings are yielded as they are; a list
                // yields each item's public Text field, and Convert.ToString turns a missing
                // field's null into an empty string.
                foreach (FieldInfo f in drawer.GetType().GetFields())
                {
                    object v = f.GetValue(drawer);
                    if (v is string) yield return (string)v;
                    else if (v is IList)
                        foreach (object pill in (IList)v)
                            yield return Convert.ToString(pill.GetType().GetField("Text")?.GetValue(pill));
                }
            }
        }

        /// <summary>
        /// Walks depth-first and yields a parent before its children but never the root itself; for
        /// form, panel, button it yields panel, then button.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in All(k)) yield return d;
            }
        }

        /// <summary>
        /// Creates the tables folder if it is absent, then overwrites the named file with a
        /// one-element JSON array.
        /// </summary>
        static void Table(string name, JObject row)
        {
            Directory.CreateDirectory(Path.Combine(Data, "tables"));
            File.WriteAllText(Path.Combine(Data, "tables", name + ".json"), new JArray(row).ToString());
        }
    }
}

/*
 * Starts the application. It quits if processIsRunning returns anything, sets cultures, installs
 * UI helpers, and can save a connection string passed on the command line. It then makes sure a
 * working database connection exists before anyone logs in. EnsureDatabase tries the stored
 * string, then DLSQLC's existing state, then database creation, then FormConnection, and finally
 * offers any newer *.sql schema scripts. After login, the user's access codes are read and passed
 * to the main form; any failure while reading them leaves an empty list.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using DLSQLC;

namespace QcMain
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            RunAlready r = new RunAlready();
            // A non-empty result ends startup before anything else runs.
            if (r.processIsRunning("RenriLor").Length > 0)
            {
                Application.Exit();
                return;
            }
            Facad.Facad.addEvent("QcMain App Started");
            try
            {
                // Numbers and dates use a fixed culture while UI resources use Persian; if
                // creating a culture throws, the defaults stay.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-EN");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fa-FA");
            }
            catch
            {
            }
            Facad.Facad.Initapp();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            QcMain.Services.QcFormUiHelp.Install();
            // Joins every argument after "connection" with single spaces, e.g. connection Data
            // Source=.;Initial Catalog=X gives "Data Source=.;Initial Catalog=X"; if the store
            // throws, the string goes into application settings after StripPassword.
            if (args != null && args.Length > 0 && args[0] == "connection")
            {
                string conn = "";
                for (int i = 1; i < args.Length; i++)
                    conn = conn + args[i] + " ";
                try
                {
                    QcMain.Services.QcConnectionStore.Save(conn.Trim());
                }
                catch
                {
                    QcMain.Properties.Settings.Default.LaboratoryConnectionString = QcMain.Services.QcConnectionStore.StripPassword(conn.Trim());
                    QcMain.Properties.Settings.Default.Save();
                }
            }

            QcMain.Services.QcAppUpdater.HandleStartupArgs(args);

            if (!EnsureDatabase())
            {
                Application.Exit();
                return;
            }

            try
            {
                // Writes the version reported by Facad to dbver.dmc; EnsureDatabase reads this
                // file on the next start to decide which scripts are newer.
                System.IO.File.WriteAllText(System.IO.Path.Combine(Application.StartupPath, "dbver.dmc"), Facad.Facad.getDbVer());
            }
            catch
            {
            }

            string[] UserAccessCodes = null;
            using (var loginForm = new QcMain.Forms.LoginQCFigma())
            {
                // Anything but OK from the login form ends Main without running the main form.
                DialogResult dialogResult = loginForm.ShowDialog();
                if (dialogResult != DialogResult.OK)
                    return;

                try
                {
                    string rolecode = loginForm.GetUserRoleCode();
                    if (string.IsNullOrWhiteSpace(rolecode))
                        UserAccessCodes = new string[0];
                    else
                        UserAccessCodes = loginForm.UserGetSecurityCode(rolecode) ?? new string[0];
                }
                catch
                {
                    UserAccessCodes = new string[0];
                }
            }
            Application.Run(new QcMainFormFigma(UserAccessCodes));
        }

        /// <summary>
        /// Returns false only when every way of connecting fails; errors during the schema update
        /// are swallowed, and the method still returns true.
        /// </summary>
        private static bool EnsureDatabase()
        {
            bool ok = TryConnectFromStore();
            if (!ok)
            {
                ok = DLSQLC.DLSQLC.CheckConection();
            }

            if (!ok)
            {
                // Creation is attempted with no owner window, using the stored string.
                if (QcMain.Services.QcDatabaseCreator.TryCreate(null, QcMain.Services.QcConnectionStore.Load()))
                {
                    ok = TryConnectFromStore();
                }
            }

            if (!ok)
            {
                // The dialog's result is not read; a fresh connection attempt decides whether
                // startup continues.
                using (FormConnection frm = new FormConnection())
                    frm.ShowDialog();
                ok = TryConnectFromStore();
                if (!ok)
                    ok = DLSQLC.DLSQLC.CheckConection();
            }

            if (!ok)
                return false;

            // Database schema updates from *.sql files newer than dbver.dmc
            try
            {
                string[] files = System.IO.Directory.GetFiles(Application.StartupPath, "*.sql");
                if (files.Length > 0)
                {
                    string ver = "2.0.0.0";
                    try
                    {
                        ver = System.IO.File.ReadAllText(System.IO.Path.Combine(Application.StartupPath, "dbver.dmc"));
                    }
                    catch
                    {
                    }

                    bool needUpdate = false;
                    foreach (string file in files)
                    {
                        try
                        {
                            Version fv = new Version(System.IO.Path.GetFileNameWithoutExtension(file));
                            Version dv = new Version(ver);
                            if (fv.CompareTo(dv) > 0)
                                needUpdate = true;
                            else
                                System.IO.File.Delete(file);
                        }
                        catch
                        {
                        }
                    }

                    if (needUpdate)
                    {
                        // The list is read again because older scripts were just deleted.
                        files = System.IO.Directory.GetFiles(Application.StartupPath, "*.sql");
                        string conn = QcMain.Services.QcConnectionStore.Current ?? QcMain.Services.QcConnectionStore.Load();
                        using (var upd = new QcMain.Forms.QcDbUpdateForm(ver, files, conn))
                        {
                            // Unless the update is cancelled, Facad is reinitialised on the
                            // connection and the version returned by the update form is recorded.
                            if (upd.ShowDialog() != DialogResult.Cancel)
                            {
                                Facad.Facad.InitDb(conn);
                                Facad.Facad.SetDbVer(upd.NewVersion);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// When the connection file is absent, a string found in the older application settings is
        /// first copied into the store. The stored string then initialises DLSQLC, and on a passing
        /// check MigratePlaintextIfNeeded is called. Any exception counts as failure.
        /// </summary>
        private static bool TryConnectFromStore()
        {
            try
            {
                if (!System.IO.File.Exists(QcMain.Services.QcConnectionStore.ConnectionPath))
                {
                    var legacy = QcMain.Properties.Settings.Default.LaboratoryConnectionString;
                    if (!string.IsNullOrWhiteSpace(legacy))
                    {
                        QcMain.Services.QcConnectionStore.Save(legacy);
                    }
                }

                string cs = QcMain.Services.QcConnectionStore.Load();
                if (string.IsNullOrWhiteSpace(cs))
                    return false;

                DLSQLC.DLSQLC.init(cs);
                if (DLSQLC.DLSQLC.CheckConection())
                {
                    QcMain.Services.QcConnectionStore.MigratePlaintextIfNeeded(cs);
                    return true;
                }
            }
            catch
            {
                // fall through
            }
            return false;
        }
    }
}

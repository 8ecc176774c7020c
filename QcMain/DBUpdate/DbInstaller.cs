/*
 * Creates and upgrades the SQL Server database through the DLSQLC static helper. DbInstaller
 * checks whether a connection string's server and database can be reached and finds the .sql
 * install scripts in an Install folder beside the assembly. It creates a missing database, runs
 * those scripts in name order, and appends one line per creation to a log file that
 * HasUsedDatabaseBefore and LastInstallInfo read back. DbScriptUpdater selects the version-named
 * scripts newer than the current version; Restore works only after a successful Backup on the same
 * instance. Each method calls DLSQLC.init with the connection string it needs before using the
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace DBUpdate
{
    /// <summary>نتیجه بررسی سرور و پایگاه داده رشته اتصال.</summary>
    public enum DatabaseProbeResult
    {
        /// <summary>اتصال به پایگاه داده برقرار است.</summary>
        Connected,
        /// <summary>سرور در دسترس است ولی پایگاه داده وجود ندارد.</summary>
        DatabaseMissing,
        /// <summary>سرور در دسترس نیست.</summary>
        ServerUnreachable,
        /// <summary>رشته اتصال خوانا نیست یا نام پایگاه داده ندارد.</summary>
        InvalidConnection
    }

    /// <summary>
    /// ساخت پایگاه داده از اسکریپت‌های نصب (پوشه Install کنار برنامه) با DLSQLC.
    /// </summary>
    public static class DbInstaller
    {
        const string InstallFolder = "Install";
        /// <summary>
        /// One line is appended per successful Create. The presence of this file or of DbVerFile
        /// counts as earlier use.
        /// </summary>
        const string InstallLogFile = "dbinstall.dmc";
        const string DbVerFile = "dbver.dmc";

        /// <summary>
        /// The folder of the assembly holding this class; all three file names are resolved against
        /// it.
        /// </summary>
        static string AppDir
        {
            get { return Path.GetDirectoryName(typeof(DbInstaller).Assembly.Location); }
        }

        /// <summary>بررسی سرور و پایگاه داده؛ در پایان DLSQLC دوباره با همان رشته اتصال آغاز می‌شود.</summary>
        public static DatabaseProbeResult Probe(string connectionString, out string server, out string database, out string detail)
        {
            // The outputs start empty, so every return path leaves them set.
            server = "";
            database = "";
            detail = "";
            SqlConnectionStringBuilder csb;
            try
            {
                // A null string is parsed as empty. A malformed one throws and is reported as
                // InvalidConnection with the parser's message.
                csb = new SqlConnectionStringBuilder(connectionString ?? "");
                server = csb.DataSource ?? "";
                database = csb.InitialCatalog ?? "";
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return DatabaseProbeResult.InvalidConnection;
            }
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(database))
            {
                detail = "نام سرور یا پایگاه داده در رشته اتصال نیست.";
                return DatabaseProbeResult.InvalidConnection;
            }

            try
            {
                // First try the full connection string; success means both the server and the
                // database answered.
                DLSQLC.DLSQLC.init(connectionString);
                if (DLSQLC.DLSQLC.CheckConection())
                    return DatabaseProbeResult.Connected;

                // Retry against the master catalog. If only that works, the server is up and the
                // result is DatabaseMissing; if it also fails, the server counts as unreachable.
                csb.InitialCatalog = "master";
                DLSQLC.DLSQLC.init(csb.ConnectionString);
                if (DLSQLC.DLSQLC.CheckConection())
                {
                    detail = "پایگاه داده «" + database + "» روی سرور پیدا نشد.";
                    return DatabaseProbeResult.DatabaseMissing;
                }
                detail = "سرور «" + server + "» در دسترس نیست.";
                return DatabaseProbeResult.ServerUnreachable;
            }
            finally
            {
                // This runs on every path, including returns inside try, so the helper is left
                // initialised with the caller's string rather than the master one.
                DLSQLC.DLSQLC.init(connectionString);
            }
        }

        /// <summary>فایل‌های *.sql پوشه Install کنار برنامه به ترتیب نام؛ اگر نباشد null.</summary>
        public static string[] FindInstallScripts(out string dir)
        {
            dir = Path.Combine(AppDir, InstallFolder);
            if (!Directory.Exists(dir))
                return null;
            // Only the top folder is searched. Null, not an empty array, signals that there is no
            // folder or no scripts.
            string[] files = Directory.GetFiles(dir, "*.sql");
            if (files.Length == 0)
                return null;
            // The case-insensitive ordinal sort fixes the run order by file name, so 01_tables.sql
            // runs before 02_Data.sql.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>آیا برنامه قبلاً روی همین سیستم با پایگاه داده کار کرده یا پایگاه داده ساخته است.</summary>
        public static bool HasUsedDatabaseBefore()
        {
            // Only whether the files exist is checked, not what they contain.
            return File.Exists(Path.Combine(AppDir, DbVerFile)) || File.Exists(Path.Combine(AppDir, InstallLogFile));
        }

        /// <summary>آخرین ساخت ثبت‌شده پایگاه داده روی این سیستم (زمان | سرور / پایگاه داده | نسخه).</summary>
        public static string LastInstallInfo()
        {
            try
            {
                string path = Path.Combine(AppDir, InstallLogFile);
                if (!File.Exists(path))
                    return "";
                string[] lines = File.ReadAllLines(path);
                // Scan from the end, so the newest entry appended by Create is returned trimmed. A
                // missing file or any read error yields "".
                for (int i = lines.Length - 1; i >= 0; i--)
                    if (lines[i].Trim() != "")
                        return lines[i].Trim();
            }
            catch
            {
            }
            return "";
        }

        /// <summary>ساخت پایگاه داده رشته اتصال و اجرای اسکریپت‌های نصب؛ version نسخه پایگاه داده ساخته‌شده است.</summary>
        public static bool Create(string connectionString, out string version, out string detail)
        {
            version = "";
            detail = "";
            string dir;
            string[] files = FindInstallScripts(out dir);
            if (files == null)
            {
                detail = "فایل‌های نصب پایگاه داده (پوشه Install) پیدا نشد.";
                return false;
            }

            string server, database;
            try
            {
                // Parse errors return false with the exception message. Unlike Probe, only the
                // database name is required here, not the server.
                SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(connectionString);
                server = csb.DataSource;
                database = csb.InitialCatalog;
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return false;
            }
            if (string.IsNullOrWhiteSpace(database))
            {
                detail = "نام پایگاه داده در رشته اتصال نیست.";
                return false;
            }

            DLSQLC.DLSQLC.init(connectionString);
            // An existing database is never touched; Create only builds a new one.
            if (DLSQLC.DLSQLC.DataBaseExist(database))
            {
                detail = "پایگاه داده «" + database + "» از قبل وجود دارد.";
                return false;
            }
            if (!DLSQLC.DLSQLC.CreateDataBase(database))
            {
                detail = DLSQLC.DLSQLC.ErrorHandle();
                return false;
            }

            // Initialise again with the caller's string, whose catalog is the database just
            // created, before running the scripts.
            DLSQLC.DLSQLC.init(connectionString);
            // The scripts run in sorted order. The first failure stops the loop and reports the
            // file name with the helper's error; scripts already run stay applied.
            foreach (string file in files)
            {
                if (!DLSQLC.DLSQLC.RunScript(file))
                {
                    detail = Path.GetFileName(file) + ": " + DLSQLC.DLSQLC.ErrorHandle();
                    return false;
                }
            }

            try
            {
                // The version is read from the first LabInfo row. Any failure leaves version empty
                // without failing the install.
                DataSet ds = DLSQLC.DLSQLC.sqlselect("select LabInfo_Dbver from LabInfo");
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    version = ds.Tables[0].Rows[0]["LabInfo_Dbver"].ToString();
            }
            catch
            {
            }

            try
            {
                // This appends the entry that LastInstallInfo later returns. A write failure is
                // ignored and Create still succeeds.
                File.AppendAllText(Path.Combine(AppDir, InstallLogFile),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " | " + server + " / " + database + " | " + version + Environment.NewLine);
            }
            catch
            {
            }
            return true;
        }
    }

    /// <summary>
    /// بروزرسانی پایگاه داده با اسکریپت‌های Version.sql جدیدتر از نسخه فعلی: پشتیبان، اجرا، بازگردانی.
    /// </summary>
    public class DbScriptUpdater
    {
        /// <summary>
        /// The version the database had before the update. It goes into the backup file name, and
        /// Restore puts it back into NewVersion.
        /// </summary>
        private readonly string _oldVersion;
        private readonly string _connectionString;
        /// <summary>
        /// The path of the last backup written by Backup; Restore reads it.
        /// </summary>
        private string _backupFile;

        public DbScriptUpdater(string oldVersion, string[] scriptFiles, string connectionString)
        {
            _oldVersion = oldVersion;
            _connectionString = connectionString;
            // The new version equals the old one until a script succeeds.
            NewVersion = oldVersion;

            Version old;
            // An empty or unparsable old version leaves old null, and then every script with a
            // version-shaped name is selected.
            Version.TryParse((oldVersion ?? "").Trim(), out old);
            List<KeyValuePair<Version, string>> newer = new List<KeyValuePair<Version, string>>();
            foreach (string file in scriptFiles ?? new string[0])
            {
                Version v;
                // File names must parse as a Version. With old 2.3, the files 2.3.1.sql and
                // 2.10.sql are kept, 2.2.sql is dropped, and update.sql is skipped.
                if (Version.TryParse(Path.GetFileNameWithoutExtension(file), out v) && (old == null || v.CompareTo(old) > 0))
                    newer.Add(new KeyValuePair<Version, string>(v, file));
            }
            // Sort numerically by Version, so 2.10 runs after 2.9, which a string sort would not
            // do.
            newer.Sort((a, b) => a.Key.CompareTo(b.Key));
            ScriptFiles = newer.ConvertAll(x => x.Value).ToArray();
        }

        /// <summary>اسکریپت‌هایی که اجرا می‌شوند، به ترتیب نسخه.</summary>
        public string[] ScriptFiles { get; private set; }

        public bool BackupDone { get; private set; }

        /// <summary>نسخه پایگاه داده پس از آخرین اسکریپت اجراشده.</summary>
        public string NewVersion { get; private set; }

        /// <summary>
        /// پشتیبان پایگاه داده در پوشه backup کنار برنامه (DLSQLC.CreateBackup)؛
        /// local: پایگاه داده پیش‌فرض همین سیستم، وگرنه پایگاه داده سرور شبکه.
        /// </summary>
        public bool Backup(bool local, out string error)
        {
            error = "";
            try
            {
                string database = new SqlConnectionStringBuilder(_connectionString).InitialCatalog;
                string dir = Path.Combine(Path.GetDirectoryName(typeof(DbScriptUpdater).Assembly.Location), "backup");
                Directory.CreateDirectory(dir);
                // The name is database_oldVersion_local-or-server_timestamp.bak, with a timestamp
                // to the second so repeated backups stay distinct. The local flag only changes
                // this tag; the catalog backed up is always the connection string's.
                _backupFile = Path.Combine(dir, database + "_" + _oldVersion + "_" + (local ? "local" : "server") + "_" +
                    DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak");
                DLSQLC.DLSQLC.init(_connectionString);
                // A helper failure or any exception leaves BackupDone false, which blocks Restore.
                BackupDone = DLSQLC.DLSQLC.CreateBackup(_backupFile);
                if (!BackupDone)
                    error = DLSQLC.DLSQLC.ErrorHandle();
            }
            catch (Exception ex)
            {
                BackupDone = false;
                error = ex.Message;
            }
            return BackupDone;
        }

        /// <summary>اجرای اسکریپت‌ها به ترتیب؛ progress(شماره، موفق) برای هر اسکریپت؛ با اولین خطا متوقف می‌شود.</summary>
        public bool RunScripts(Action<int, bool> progress, ref string error)
        {
            // Each script's index and result are reported before any stop, so the callback also
            // sees the index that failed.
            DLSQLC.DLSQLC.init(_connectionString);
            for (int i = 0; i < ScriptFiles.Length; i++)
            {
                bool ok = DLSQLC.DLSQLC.RunScript(ScriptFiles[i]);
                if (progress != null)
                    progress(i, ok);
                if (!ok)
                {
                    error = Path.GetFileName(ScriptFiles[i]) + ": " + DLSQLC.DLSQLC.ErrorHandle();
                    return false;
                }
                // NewVersion moves on only after a script succeeds. After a failure it holds the
                // file name of the last applied script, or the old version if none ran.
                NewVersion = Path.GetFileNameWithoutExtension(ScriptFiles[i]);
            }
            return true;
        }

        /// <summary>بازگردانی پایگاه داده از پشتیبان گرفته‌شده پیش از بروزرسانی.</summary>
        public bool Restore(out string error)
        {
            error = "";
            // Restore needs a successful Backup from this same instance.
            if (!BackupDone || string.IsNullOrEmpty(_backupFile))
            {
                error = "از پایگاه داده پشتیبان گرفته نشده است.";
                return false;
            }
            string database = new SqlConnectionStringBuilder(_connectionString).InitialCatalog;
            DLSQLC.DLSQLC.init(_connectionString);
            if (!DLSQLC.DLSQLC.RestoreBackup(_backupFile, database))
            {
                error = DLSQLC.DLSQLC.ErrorHandle();
                return false;
            }
            // Initialise again with the connection string after the restore, then mark the version
            // as the old one.
            DLSQLC.DLSQLC.init(_connectionString);
            NewVersion = _oldVersion;
            return true;
        }
    }
}

/*
 * Checks the server for a newer application version, downloads the changed files into a
 * per-version folder under Update\staging, and hands installation to a separate updater process
 * before the application exits. The public entry points show QcAppUpdateForm through Run. Stage,
 * CompleteWithoutRestart and LaunchUpdater are the install steps themselves. After a restart,
 * HandleStartupArgs reads the arguments the updater passes back and records or reports the result.
 * Every file target goes through SafePath and is compared by size and SHA-256. Protected local
 * files and folders, and SQL scripts at or below the local database version, are never queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Facad;
using QcMain.Forms;
using WSConnector;

namespace QcMain.Services
{
    /// <summary>
    /// بروزرسانی برنامه: بررسی نسخه روی سرور، دریافت فایل‌ها در پوشه مرحله‌ای و اجرای به‌روزرسان جدا.
    /// </summary>
    internal static class QcAppUpdater
    {
        /// <summary>
        /// Name of the updater executable, looked for first in the staging folder and then beside
        /// the application.
        /// </summary>
        private const string UpdaterExe = "LordetroUpdater.exe";
        /// <summary>
        /// Name of the copy that LaunchUpdater actually starts from the Update folder; it differs
        /// from UpdaterExe.
        /// </summary>
        private const string UpdaterRunExe = "LordetroUpdater.run.exe";

        /// <summary>
        /// Re-entry guard for Run: while an update dialog is open, further requests return false
        /// instead of opening a second form.
        /// </summary>
        private static bool _running;

        /// <summary>
        /// Startup folder without a trailing backslash. This keeps SafePath roots consistent. It
        /// also stops the quoted app-folder argument in LaunchUpdater from ending in \", which
        /// Windows command-line parsing reads as an escaped quote.
        /// </summary>
        private static string AppDir => Application.StartupPath.TrimEnd('\\');

        #region Public API

        /// <summary>بررسی در استارتاپ: دریافت پیام سرور در پس‌زمینه، بعد نمایش فرم بروزرسانی.</summary>
        public static async Task CheckAtStartupAsync(Form owner)
        {
            // The server call runs on a thread-pool thread, and ConfigureAwait(true) resumes on
            // the caller's UI context so the dialog can be shown. TryGetPackage returns null on
            // any failure or when nothing newer exists, and the owner may have closed while
            // waiting.
            var package = await Task.Run(() => TryGetPackage()).ConfigureAwait(true);
            if (package == null || owner.IsDisposed) return;
            Run(owner, package, manual: false);
        }

        /// <summary>
        /// Opens the update dialog without a package. Returns true only when the dialog ended with
        /// OK, in which case Application.Exit has already been called.
        /// </summary>
        public static bool InstallIfAvailable(Form owner)
        {
            return Run(owner, null, manual: false);
        }

        /// <summary>
        /// User-started check: the form gets manual set and no package, and the result is ignored.
        /// </summary>
        public static void CheckManually(Form owner)
        {
            Run(owner, null, manual: true);
        }

        /// <summary>نمایش فرم بروزرسانی؛ اگر نصب آغاز شد، برنامه بسته می‌شود.</summary>
        private static bool Run(Form owner, WsUpdatePackage package, bool manual)
        {
            // Returns false if a dialog is already shown, so a startup check and a manual check
            // cannot open two update forms.
            if (_running) return false;
            _running = true;
            try
            {
                using (var form = new QcAppUpdateForm(package, manual))
                {
                    if (form.ShowDialog(owner) != DialogResult.OK)
                        return false;
                }
            }
            finally
            {
                // Cleared even if the form throws, so later checks are not blocked.
                _running = false;
            }
            // Reached only when the dialog returned OK; the application then exits and true is
            // returned.
            Application.Exit();
            return true;
        }

        #endregion

        #region Staging / update flow (called from QcAppUpdateForm)

        /// <summary>دریافت فایل‌ها — فقط فایل‌های تغییرکرده، هش‌مطابق رد می‌شوند.<p/>
        /// اسکریپت‌های پایگاه‌داده که قبلاً روی همین سیستم اجرا شده‌اند، در صف دریافت قرار نمی‌گیرند و مخزن مرحله‌ای هم از فایل‌های اضافی پاک می‌شود.</summary>
        /// <param name="progress">(انجام‌شده، کل، نام فایل)</param>
        /// <returns>تعداد فایل‌هایی که باید نصب شوند (بدون فایل‌های یکسان با نسخه نصب‌شده)</returns>
        public static int Stage(WsUpdatePackage package, Action<int, int, string> progress)
        {
            // The staging folder is Update\staging\<version>, resolved by SafePath, so a version
            // text like "..\x" throws before anything is created.
            string stagingDir = StagingDir(package.Version);
            Directory.CreateDirectory(stagingDir);
            // Read once per call. A null version disables the applied-script filter, so every .sql
            // file stays queued.
            Version dbVer = LocalDbVersion();
            var files = new List<WsUpdateFile>();
            foreach (var f in package.Files)
            {
                // Protected files are never downloaded even if the server lists them; the skip is
                // logged.
                if (IsProtected(f.FileName))
                {
                    Log("skipped protected file " + f.FileName + " in " + package.Version);
                    continue;
                }
                if (IsAppliedScript(f.FileName, dbVer))
                    continue; // روی این سیستم قبلاً زده شده — دریافت و نصب نمی‌شود
                files.Add(f);
            }
            // در مخزن مرحله‌ای فقط همین مجموعهٔ صف می‌ماند؛ فایل‌های قدیمی دیگر پاک می‌شوند
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Staging is pruned before downloading, so leftovers from an earlier attempt that are
            // not in the current queue cannot be installed by the updater. Only files are deleted;
            // empty folders remain.
            foreach (WsUpdateFile f in files)
                keep.Add(SafePath(stagingDir, f.FileName));
            foreach (string staged in Directory.GetFiles(stagingDir, "*", SearchOption.AllDirectories))
                if (!keep.Contains(staged))
                    File.Delete(staged);
            // Counts queued files that differ from the installed copy, whether freshly downloaded
            // or already present in staging; this is the return value.
            int downloaded = 0;
            for (int i = 0; i < files.Count; i++)
            {
                WsUpdateFile file = files[i];
                // Progress is reported before each file as (index, total, name), and once more at
                // the end as (total, total, "").
                progress(i, files.Count, file.FileName);
                string appPath = SafePath(AppDir, file.FileName);
                string tempPath = SafePath(stagingDir, file.FileName);
                // همان فایلی که در برنامه نصب است: نقل لازم نیست؛ نسخه مرحله‌ای هم پاک می‌شود.
                if (Matches(appPath, file))
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                    continue;
                }
                // اگر قبلاً کامل در پوشه مرحله‌ای دریافت شده باشد، دوباره دریافت نمی‌شود
                if (!Matches(tempPath, file))
                {
                    // Requested by the file's own Version and FileName, not by the package
                    // version.
                    byte[] content = Facad.Facad.WSDownloadUpdateFile(file.Version, file.FileName);
                    if (content == null)
                        throw new InvalidOperationException("فایل روی سرور یافت نشد: " + file.FileName);
                    // A null result or a size/hash mismatch throws and aborts Stage. Files already
                    // staged are kept, and the staging check above reuses them on the next
                    // attempt.
                    if (!Matches(content, file))
                        throw new InvalidOperationException("فایل دریافتی سالم نیست (اندازه یا Hash یکسان نیست): " + file.FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(tempPath));
                    File.WriteAllBytes(tempPath, content);
                }
                downloaded++;
            }
            progress(files.Count, files.Count, "");
            return downloaded;
        }

        /// <summary>اسکریپت SQL با نام Version.sql که نسخه‌اش از نسخه پایگاه داده این سیستم بزرگ‌تر نیست.</summary>
        private static bool IsAppliedScript(string relative, Version dbVer)
        {
            // Only top-level files named as a version, e.g. "1.4.2.sql", are considered. Any path
            // with a folder, a non-.sql name or a missing DB version returns false and keeps the
            // file queued.
            string rel = (relative ?? "").Trim();
            if (dbVer == null || rel.IndexOf('\\') >= 0 || rel.IndexOf('/') >= 0 ||
                !rel.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                return false;
            // Example: with dbVer 1.4.3, "1.4.2.sql" and "1.4.3.sql" are skipped and "1.5.0.sql"
            // is queued. There is no normalization here as in IsNewer, so "1.4.sql" sorts below
            // 1.4.0.
            return Version.TryParse(Path.GetFileNameWithoutExtension(rel), out Version v) && v.CompareTo(dbVer) <= 0;
        }

        /// <summary>آخرین ورژن DB ثبت‌شده روی این سیستم (dbver.dmc، در صورت نبود از پایگاه داده).</summary>
        private static Version LocalDbVersion()
        {
            string text = null;
            try
            {
                // The local dbver.dmc wins; the database is asked only when that file is missing
                // or empty. Read errors are logged and give null, as does text that is not a valid
                // Version.
                string f = Path.Combine(AppDir, "dbver.dmc");
                if (File.Exists(f)) text = File.ReadAllText(f).Trim();
                if (string.IsNullOrEmpty(text)) text = Facad.Facad.getDbVer();
            }
            catch (Exception ex)
            {
                Log("db version read failed: " + ex.Message);
            }
            return Version.TryParse((text ?? "").Trim(), out Version v) ? v : null;
        }

        /// <summary>فایل‌هایی که هیچ‌وقت خودکار جایگزین نمی‌شوند (تنظیمات و داده‌های محلی سیستم).</summary>
        private static readonly string[] ProtectedFiles =
        {
            "Connection.txt",
            "Connection.cred",
            "Datadl.dll",
            "errorlog.txt"
        };

        /// <summary>
        /// Matched only against the first path segment, so "log\a.txt" is protected but
        /// "bin\log\a.txt" is not.
        /// </summary>
        private static readonly string[] ProtectedFolders = { "log", "Update", "backup", "Avatars" };

        private static bool IsProtected(string relative)
        {
            string rel = (relative ?? "").Replace('/', '\\').Trim();
            // A path with a folder is judged by its folder alone. A top-level name is protected
            // when it ends in .dmc or is in ProtectedFiles, ignoring case. A leading backslash
            // gives slash 0, so such a path falls through to the file-name check.
            int slash = rel.IndexOf('\\');
            if (slash > 0)
                return Array.Exists(ProtectedFolders,
                    f => string.Equals(f, rel.Substring(0, slash), StringComparison.OrdinalIgnoreCase));
            return rel.EndsWith(".dmc", StringComparison.OrdinalIgnoreCase) ||
                   Array.Exists(ProtectedFiles, f => string.Equals(f, rel, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>هیچ فایلی با این به‌روزرسانی تغییر نکرده است: همان
        /// برنامهٔ فعلی کافی است؛ نسخه ثبت می‌شود و برنامه یک‌بار دیگر باز نمی‌شود.</summary>
        public static void CompleteWithoutRestart(string version)
        {
            // Records the version locally first; a failed server report afterwards is only logged.
            Facad.Facad.SetUPVer(version);
            TryReportCompleted(version);
            Log("version " + version + " recorded without file changes");
        }

        /// <summary>به‌روزرسان جدا را از پوشه مرحله‌ای یا کنار برنامه اجرا می‌کند.</summary>
        public static void LaunchUpdater(string version)
        {
            string stagingDir = StagingDir(version);
            // An updater shipped in this version's staging folder is preferred over the installed
            // one.
            string updater = Path.Combine(stagingDir, UpdaterExe);
            if (!File.Exists(updater))
                updater = Path.Combine(AppDir, UpdaterExe);
            if (!File.Exists(updater))
                throw new FileNotFoundException("برنامه LordetroUpdater.exe کنار نرم\u200Cافزار پیدا نشد");

            // به‌روزرسان با نامی جدا در پوشه Update اجرا می‌شود تا خود فایل اصلی آن هم قابل جایگزینی باشد.
            string runningUpdater = Path.Combine(AppDir, "Update", UpdaterRunExe);
            Directory.CreateDirectory(Path.GetDirectoryName(runningUpdater));
            // Overwrites any copy left by an earlier run.
            File.Copy(updater, runningUpdater, true);

            string exe = Path.GetFileName(Application.ExecutablePath);
            // Arguments are the process id unquoted, then the version, staging folder, app folder
            // and executable file name, each in quotes so paths with spaces stay one argument.
            string args = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) +
                " " + Quote(version) + " " + Quote(stagingDir) + " " + Quote(AppDir) + " " + Quote(exe);
            // Starts the updater as its own process and returns without waiting for it.
            Process.Start(new ProcessStartInfo(runningUpdater, args) { WorkingDirectory = AppDir, UseShellExecute = true });
            Log("updater started for " + version);
        }

        #endregion

        #region Startup handoff (arguments after update)

        /// <summary>
        /// Only the first startup argument is read. "Update|1.2.3" records and reports version
        /// 1.2.3, "UpdateFailed" shows a warning that the previous version was kept, and anything
        /// else is ignored.
        /// </summary>
        public static void HandleStartupArgs(string[] args)
        {
            if (args == null || args.Length == 0) return;
            string first = args[0];
            if (first.StartsWith("Update|", StringComparison.Ordinal))
            {
                string version = first.Substring("Update|".Length).Trim();
                if (version.Length == 0) return;
                // نسخه را فوراً روی این سیستم می‌نویسیم؛ گزارش سرور بعداً در پس‌زمینه می‌رود تا اختلال API آن را عقب نیندازد.
                Facad.Facad.SetUPVer(version);
                Log("installed " + version);
                // Runs in the background after the version is already recorded; the API token is
                // set from settings before the report call.
                System.Threading.Tasks.Task.Run(() =>
                {
                    Facad.Facad.WSSetApiToken(Properties.Settings.Default.ApiAccessToken);
                    TryReportCompleted(version);
                });
            }
            else if (first == "UpdateFailed")
            {
                string reason = "";
                try
                {
                    string result = Path.Combine(AppDir, "Update", "result.txt");
                    if (File.Exists(result))
                    {
                        // result.txt is split into at most three '|' parts and only the third is
                        // shown, so "x|y|disk full" adds "\ndisk full"; with fewer parts no reason
                        // is shown. Read errors are ignored so the warning always appears.
                        string[] parts = File.ReadAllText(result, Encoding.UTF8).Split(new[] { '|' }, 3);
                        if (parts.Length == 3) reason = "\n" + parts[2];
                    }
                }
                catch { }
                MessageBox.Show("نصب بروزرسانی ناموفق بود و نسخه قبلی نرم‌افزار حفظ شد." + reason, "بروزرسانی",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
        }

        /// <summary>گزارش اجرای کامل؛ ناموفق بودن گزارش، به‌روزرسانی را ناقص ثبت نمی‌کند.</summary>
        private static void TryReportCompleted(string version)
        {
            try
            {
                // Both a false reply and an exception are only logged; nothing is retried.
                if (!Facad.Facad.WSReportUpdateCompleted(version))
                    Log("server did not accept completion of " + version);
            }
            catch (Exception ex)
            {
                Log("completion report failed: " + ex.Message);
            }
        }

        #endregion

        #region Server check

        public static WsUpdatePackage TryGetPackage()
        {
            // Wraps CheckPackage for the startup path: any error, including the server messages it
            // throws, is logged and becomes null, the same as no update.
            try { return CheckPackage(); }
            catch (Exception ex) { Log("check failed: " + ex.Message); return null; }
        }

        public static WsUpdatePackage CheckPackage()
        {
            WsUpdatePackage package = Facad.Facad.WSGetUpdatePackage();
            if (package == null)
                throw new InvalidOperationException("پاسخی از سرور دریافت نشد");
            // Result codes: "1" is success, "2" and "3" have their own messages, and any other
            // value is reported as invalid.
            if (package.Result == "2")
                throw new InvalidOperationException("کد آزمایشگاه در حساب کاربری شما مشخص نیست");
            if (package.Result == "3")
                throw new InvalidOperationException("آزمایشگاه شما روی سرور فعال نیست");
            if (package.Result != "1")
                throw new InvalidOperationException("پاسخ نامعتبر از سرور (" + package.Result + ")");
            if (string.IsNullOrWhiteSpace(package.Version))
                return null; // بروز است
            // Compared with the locally recorded version; an equal or older server version means
            // the app is up to date.
            if (!IsNewer(package.Version, Facad.Facad.GetUpVer()))
                return null;
            return package;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The version text is treated as a relative path, so it must be non-empty and stay inside
        /// the staging root.
        /// </summary>
        private static string StagingDir(string version) =>
            SafePath(Path.Combine(AppDir, "Update", "staging"), version);

        /// <summary>مسیر نسبی سالم؛ هیچ انحرافی از پوشه ریشه مجاز نیست.</summary>
        private static string SafePath(string root, string relative)
        {
            // Both slash kinds become the platform separator. Empty or rooted input such as "C:\x"
            // or "\x" throws.
            string rel = (relative ?? "").Replace('/', '\\').Replace('\\', Path.DirectorySeparatorChar).Trim();
            if (rel.Length == 0 || Path.IsPathRooted(rel))
                throw new InvalidOperationException("مسیر فایل نامعتبر است: " + relative);
            string full = Path.GetFullPath(Path.Combine(root, rel));
            // Appending the separator makes root C:\App reject C:\App2\x, and also rejects a path
            // equal to the root itself, such as ".". Example: "sub/a.dll" gives <root>\sub\a.dll,
            // while "..\a.dll" throws.
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("مسیر فایل خارج از پوشه برنامه است: " + relative);
            return full;
        }

        private static bool Matches(string path, WsUpdateFile file)
        {
            // The cheap size check comes first, and the file is hashed only when sizes agree. An
            // empty server hash means size alone decides.
            if (!File.Exists(path)) return false;
            FileInfo info = new FileInfo(path);
            if (info.Length != file.Size) return false;
            if (string.IsNullOrEmpty(file.Hash)) return true;
            using (var stream = File.OpenRead(path))
                return string.Equals(Sha256(stream), file.Hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rule as the path overload, applied to downloaded bytes before they are written to
        /// disk.
        /// </summary>
        private static bool Matches(byte[] content, WsUpdateFile file)
        {
            if (content.Length != file.Size) return false;
            if (string.IsNullOrEmpty(file.Hash)) return true;
            using (var stream = new MemoryStream(content, false))
                return string.Equals(Sha256(stream), file.Hash, StringComparison.OrdinalIgnoreCase);
        }

        private static string Sha256(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                // Lowercase hex, 64 characters; callers compare ignoring case.
                byte[] h = sha.ComputeHash(stream);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private static bool IsNewer(string candidate, string current)
        {
            // An unparsable candidate is never newer.
            if (!Version.TryParse((candidate ?? "").Trim(), out Version c)) return false;
            // نسخه فعلی نامعتبر یا ثبت‌نشده: نسخه سرور جدیدتر حساب می‌شود.
            if (!Version.TryParse((current ?? "").Trim(), out Version cur)) return true;
            return Normalize(c) > Normalize(cur);
        }

        private static Version Normalize(Version v) =>
            new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

        private static string Quote(string value) => "\"" + value + "\"";

        private static void Log(string line)
        {
            try
            {
                string dir = Path.Combine(AppDir, "log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "update.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | " + line + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }
        }

        #endregion
    }
}

/*
 * Offers to create the database when the configured server answers but the named database does not
 * exist, using DbInstaller to probe, find the install scripts and create it. TryCreate stops
 * unless the probe reports DatabaseMissing and scripts are found. When
 * DbInstaller.HasUsedDatabaseBefore is true, ConfirmStrict adds a warning, a confirmation form, a
 * second probe and a final question. Each outcome is logged through addEvent, and a true result
 * tells the caller to reconnect.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using DBUpdate;
using Facad;
using QcMain.Forms;

namespace QcMain.Services
{
    /// <summary>
    /// ساخت پایگاه داده روی سرور اتصال فعلی، وقتی سرور در دسترس است ولی پایگاه داده وجود ندارد؛
    /// ساخت با DbInstaller و فقط پس از تأیید کاربر انجام می‌شود.
    /// </summary>
    internal static class QcDatabaseCreator
    {
        private const string Caption = "پایگاه داده";
        /// <summary>
        /// Right-aligned, right-to-left reading for every message box here.
        /// </summary>
        private const MessageBoxOptions Rtl = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;

        /// <summary>
        /// اگر سرور به دلیل نبودن پایگاه داده تشخیص شود، پیشنهاد ساخت می‌دهد.
        /// true: پایگاه داده ساخته شد و اتصال باید دوباره برقرار شود.
        /// false: کاری نشد / کاربر انصراف داد / شکست ساخت.
        /// </summary>
        public static bool TryCreate(IWin32Window owner, string connectionString)
        {
            string server, database, detail;
            // Any other probe result returns false without prompting, so only a reachable server
            // with a missing database leads on.
            if (DbInstaller.Probe(connectionString, out server, out database, out detail) !=
                DatabaseProbeResult.DatabaseMissing)
                return false; // سرور اصلاً در دسترس نیست (یا پایگاه داده صحیح است)

            string dir;
            // Without install scripts nothing can be built, so the user is told and false is
            // returned.
            if (DbInstaller.FindInstallScripts(out dir) == null)
            {
                Show(owner, "پایگاه داده «" + database + "» روی سرور وجود ندارد و فایل‌های نصب پایگاه داده" +
                    " (پوشه Install) کنار برنامه پیدا نشد.", MessageBoxIcon.Error);
                return false;
            }

            // Selects the longer confirmation path; it is also tagged in the logged event.
            bool strict = DbInstaller.HasUsedDatabaseBefore();
            Facad.Facad.addEvent("Database missing: " + server + " / " + database + (strict ? " (strict)" : ""));

            if (!strict)
            {
                // Defaults to Yes here, while every strict prompt defaults to No.
                if (Ask(owner, "پایگاه داده «" + database + "» روی سرور «" + server + "» وجود ندارد.\n\n" +
                    "پایگاه داده جدید ساخته شود؟", MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)
                    != DialogResult.Yes)
                    return false;
            }
            else if (!ConfirmStrict(owner, connectionString, server, database))
            {
                Facad.Facad.addEvent("Database creation cancelled: " + server + " / " + database);
                return false;
            }

            bool ok;
            string version;
            Cursor old = Cursor.Current;
            // Wait cursor during the blocking create; the finally block restores it even if Create
            // throws.
            Cursor.Current = Cursors.WaitCursor;
            try { ok = DbInstaller.Create(connectionString, out version, out detail); }
            finally { Cursor.Current = old; }

            // The version and detail from Create are logged for both outcomes.
            Facad.Facad.addEvent("Database creation " + (ok ? "succeeded" : "failed") + ": " + server + " / " + database +
                " " + version + " " + detail);
            if (!ok)
            {
                Show(owner, "ساخت پایگاه داده انجام نشد.\n\n" + detail, MessageBoxIcon.Error);
                return false;
            }

            Show(owner, "پایگاه داده «" + database + "» با نسخه " + version + " ساخته شد.",
                MessageBoxIcon.Information);
            return true;
        }

        /// <summary>تأیید چندمرحله‌ای وقتی این سیستم قبلاً به پایگاه داده متصل بوده است.</summary>
        private static bool ConfirmStrict(IWin32Window owner, string connectionString, string server, string database)
        {
            // Step one: a warning that defaults to No.
            if (Ask(owner, "هشدار: این برنامه قبلاً روی همین سیستم به پایگاه داده متصل بوده است، اما" +
                " اکنون پایگاه داده «" + database + "» روی سرور «" + server + "» پیدا نمی‌شود.\n\n" +
                "ممکن است سرور یا پایگاه داده موقتاً از دسترس خارج شده باشد. پیش از هر کاری سرور را بررسی کنید.\n\n" +
                "آیا می‌خواهید وارد مراحل ساخت پایگاه داده جدید شوید؟",
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;

            // Step two: a confirmation form showing the last install info; anything but OK
            // cancels.
            using (QcCreateDatabaseConfirmForm form = new QcCreateDatabaseConfirmForm(server, database,
                DbInstaller.LastInstallInfo()))
            {
                if (form.ShowDialog(owner) != DialogResult.OK) return false;
            }

            string s2, d2, det2;
            // Step three: probe again, since the server may have changed while the dialogs were
            // open. Creation goes on only if the database is still missing.
            if (DbInstaller.Probe(connectionString, out s2, out d2, out det2) != DatabaseProbeResult.DatabaseMissing)
            {
                Show(owner, "وضعیت سرور تغییر کرده است؛ ساخت پایگاه داده انجام نشد. دوباره اتصال را بررسی کنید.",
                    MessageBoxIcon.Warning);
                return false;
            }
            // Step four: a final question that defaults to No; only Yes returns true.
            return Ask(owner, "تأیید نهایی:\n\n" +
                "یک پایگاه داده جدید با نام «" + database + "» روی سرور «" + server + "» ساخته می‌شود و برنامه از این پس با آن کار می‌کند.\n\n" +
                "ادامه می‌دهید؟", MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private static DialogResult Ask(IWin32Window owner, string text, MessageBoxIcon icon, MessageBoxDefaultButton def)
        {
            // Shared Yes/No box with the fixed caption and RTL options.
            return MessageBox.Show(owner, text, Caption, MessageBoxButtons.YesNo, icon, def, Rtl);
        }

        private static void Show(IWin32Window owner, string text, MessageBoxIcon icon)
        {
            MessageBox.Show(owner, text, Caption, MessageBoxButtons.OK, icon,
                MessageBoxDefaultButton.Button1, Rtl);
        }
    }
}

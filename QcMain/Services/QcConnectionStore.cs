/*
 * Keeps the database connection string in two parts. The string without its password goes to
 * Connection.txt beside the executable and to the settings. The SQL login password is encrypted
 * with DPAPI in Connection.cred. Load and Save rebuild the full string through MergeCredential and
 * leave it in Current, and MigratePlaintextIfNeeded moves an older plain-text password out through
 * Save. If Connection.txt is missing or empty, the stored setting is used instead.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Facad;

namespace QcMain.Services
{
    /// <summary>
    /// رشته اتصال نرم‌افزار (Connection.txt ــ بدون رمز) و رمز (Connection.cred ــ DPAPI برای همین سیستم).
    /// وقتی فایل اتصال نباشد، تنظیمات برنامه استفاده می‌شود.
    /// </summary>
    internal static class QcConnectionStore
    {
        public const string ConnectionFileName = "Connection.txt";
        public const string CredentialFileName = "Connection.cred";

        /// <summary>
        /// Fixed extra entropy for Protect and Unprotect. Both must use the same bytes, or reading
        /// the credential fails and gives an empty password.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenriLor.Connection.v1");

        /// <summary>
        /// Last full connection string produced by Load, Save or MigratePlaintextIfNeeded; it still
        /// holds the password. Load leaves it unchanged when no connection is stored.
        /// </summary>
        public static string Current { get; private set; }

        public static string ConnectionPath =>
            Path.Combine(System.Windows.Forms.Application.StartupPath, ConnectionFileName);

        public static string CredentialPath =>
            Path.Combine(System.Windows.Forms.Application.StartupPath, CredentialFileName);

        public static string Load()
        {
            string path = ConnectionPath;
            string text = "";
            // Read errors are ignored and treated like a missing file.
            try { if (File.Exists(path)) text = File.ReadAllText(path).Trim(); }
            catch { /* فایل اتصال قابل خواندن نیست — پایین‌تر */ }

            if (string.IsNullOrWhiteSpace(text))
            {
                text = (Properties.Settings.Default.LaboratoryConnectionString ?? "").Trim();
                if (string.IsNullOrWhiteSpace(text))
                    return ""; // اتصال ثبت نشده
            }

            // A legacy file that still contains a password passes through unchanged; otherwise the
            // password comes from Connection.cred.
            string merged = MergeCredential(text);
            Current = merged;
            return merged;
        }

        public static void Save(string fullConnectionString)
        {
            if (string.IsNullOrWhiteSpace(fullConnectionString))
                throw new ArgumentException("connection string is empty", nameof(fullConnectionString));
            // Throws for a string the builder cannot parse, before anything is written.
            var full = new SqlConnectionStringBuilder(fullConnectionString);
            string password = full.Password ?? "";
            // The credential file is kept only for SQL logins, meaning no integrated security, a
            // user name and a non-empty password; in every other case an old credential file is
            // deleted.
            bool sql = !full.IntegratedSecurity && !string.IsNullOrEmpty(full.UserID);
            string publicOnly = StripPassword(full);

            // The password-free string goes to Connection.txt and to the settings, so neither
            // holds the password.
            File.WriteAllText(ConnectionPath, publicOnly, Encoding.UTF8);
            if (sql && !string.IsNullOrEmpty(password))
                WriteCredential(password);
            else
                DeleteCredential();

            Properties.Settings.Default.LaboratoryConnectionString = publicOnly;
            Properties.Settings.Default.Save();

            Current = MergeCredential(publicOnly);
        }

        /// <summary>
        /// اگر در Connection.txt رمز به‌صورت متن ساده بود، با فراخوانی Save جدا می‌شود.
        /// </summary>
        public static void MigratePlaintextIfNeeded(string fullConnectionString)
        {
            if (string.IsNullOrWhiteSpace(fullConnectionString)) return;
            // Any failure, including a parse error, falls back to just setting Current.
            try
            {
                var disk = File.Exists(ConnectionPath) ? File.ReadAllText(ConnectionPath) : "";
                bool hasPw = disk.IndexOf("Password=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             !string.IsNullOrEmpty(new SqlConnectionStringBuilder(fullConnectionString).Password);
                if (!hasPw && disk.IndexOf("Password=", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Current = fullConnectionString;
                    return;
                }
                // Save runs when the file on disk still contains Password=, or when the given
                // string has a password but no credential file exists yet; otherwise only Current
                // is set.
                if (disk.IndexOf("Password=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (!string.IsNullOrEmpty(new SqlConnectionStringBuilder(fullConnectionString).Password) &&
                     !File.Exists(CredentialPath)))
                    Save(fullConnectionString);
                else
                    Current = fullConnectionString;
            }
            catch { Current = fullConnectionString; }
        }

        public static string StripPassword(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) return "";
            // An unparsable string is returned unchanged.
            try { return StripPassword(new SqlConnectionStringBuilder(connectionString)); }
            catch { return connectionString; }
        }

        private static string StripPassword(SqlConnectionStringBuilder builder)
        {
            // After the builder clears the password, any Password= or Pwd= segment left in the
            // text is dropped. For example, "Data Source=s;User ID=u;Password=p" becomes "Data
            // Source=s;User ID=u".
            var b = new SqlConnectionStringBuilder(builder.ConnectionString) { Password = "" };
            return RemovePasswordKey(b.ConnectionString);
        }

        private static string MergeCredential(string publicOrLegacy)
        {
            SqlConnectionStringBuilder b;
            // Unparsable input is returned as given. Integrated security, an existing password or
            // no user ID return the builder's text without reading the credential.
            try { b = new SqlConnectionStringBuilder(publicOrLegacy); }
            catch { return publicOrLegacy; }

            if (b.IntegratedSecurity) return b.ConnectionString;
            if (!string.IsNullOrEmpty(b.Password)) return b.ConnectionString;   // فایل قدیمی: همان مسیر قبلی
            if (string.IsNullOrEmpty(b.UserID)) return b.ConnectionString;

            var pwd = ReadCredential();
            // An unreadable or empty credential leaves the password empty rather than failing.
            if (!string.IsNullOrEmpty(pwd))
                b.Password = pwd;
            return b.ConnectionString;
        }

        private static void WriteCredential(string password)
        {
            var raw = Encoding.UTF8.GetBytes(password);
            // LocalMachine scope ties the encrypted blob to this computer, which is then stored as
            // Base64. The plaintext byte copy is cleared afterwards.
            var enc = ProtectedData.Protect(raw, Entropy, DataProtectionScope.LocalMachine);
            File.WriteAllText(CredentialPath, Convert.ToBase64String(enc), Encoding.UTF8);
            Array.Clear(raw, 0, raw.Length);
        }

        private static string ReadCredential()
        {
            try
            {
                // Missing, empty, malformed or undecryptable data all return "".
                if (!File.Exists(CredentialPath)) return "";
                var b64 = File.ReadAllText(CredentialPath).Trim();
                if (string.IsNullOrEmpty(b64)) return "";
                var enc = Convert.FromBase64String(b64);
                var raw = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return ""; }
        }

        private static void DeleteCredential()
        {
            try { if (File.Exists(CredentialPath)) File.Delete(CredentialPath); } catch { }
        }

        private static string RemovePasswordKey(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString)) return connectionString;
            // Splits on ';' and drops empty entries, so the result has no trailing separator.
            var parts = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            foreach (var part in parts)
            {
                var t = part.Trim();
                if (t.StartsWith("Password=", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("Pwd=", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(t);
            }
            return sb.ToString();
        }
    }
}

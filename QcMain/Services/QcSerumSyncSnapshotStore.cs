/*
 * Keeps one content hash per serum in QcSerumSyncSnapshot and checks EventLog for serum edits not
 * yet sent. ComputeContentHash condenses a server serum and its tests into a SHA-256 hex string.
 * GetHash and Save read and upsert that hash under the FormId, Serial and Company triple. The
 * EventLog helpers find, or mark with status 8, status '0' rows on the serum and serum test
 * tables, matching serial and company inside EventColumnKey through KeyLike.
 */
using System;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DLSQLC;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>جدول QcSerumSyncSnapshot — هم-خوانی سرور↔دستگاه</summary>
    public static class QcSerumSyncSnapshotStore
    {
        public static string ComputeContentHash(WebSerumDto item)
        {
            // A null item hashes to "" instead of throwing.
            if (item == null)
                return "";
            // Header fields are trimmed and joined with '|', and each test's fields with ';' plus
            // a closing '|'. Any change in a value, apart from surrounding whitespace, gives a
            // different string.
            StringBuilder sb = new StringBuilder(512);
            sb.Append(Nz(item.StartDate)).Append('|');
            sb.Append(Nz(item.EndDate)).Append('|');
            sb.Append(Nz(item.State)).Append('|');
            sb.Append(item.Default ? "1" : "0").Append('|');
            sb.Append(Nz(item.Description)).Append('|');
            sb.Append(Nz(item.Level)).Append('|');
            sb.Append(Nz(item.Sd)).Append('|');
            if (item.Tests != null)
            {
                // Tests are taken in list order and null entries are skipped, so the same tests in
                // another order give a different hash.
                foreach (WebSerumTestDto t in item.Tests)
                {
                    if (t == null)
                        continue;
                    sb.Append(Nz(t.TestCode)).Append(';');
                    sb.Append(Nz(t.Metude)).Append(';');
                    sb.Append(Nz(t.Unit)).Append(';');
                    sb.Append(Nz(t.Target)).Append(';');
                    sb.Append(Nz(t.Min)).Append(';');
                    sb.Append(Nz(t.Max)).Append(';');
                    sb.Append(Nz(t.Sd2)).Append(';');
                    sb.Append(Nz(t.Cv)).Append(';');
                    sb.Append(Nz(t.Bias)).Append(';');
                    sb.Append(t.Active ? "1" : "0").Append(';');
                    sb.Append(t.Order.ToString(CultureInfo.InvariantCulture)).Append('|');
                }
            }
            // The UTF-8 bytes are hashed and written as two lowercase hex digits per byte, giving
            // 64 characters.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        public static string GetHash(string formId, string serial, string company)
        {
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect(
                    "SELECT ContentHash FROM QcSerumSyncSnapshot WHERE FormId=N'" + Esc(formId) +
                    "' AND Serial=N'" + Esc(serial) + "' AND Company=N'" + Esc(company) + "'");
                // Both a missing row and a failed query return null.
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    return null;
                return Convert.ToString(ds.Tables[0].Rows[0]["ContentHash"]);
            }
            catch
            {
                return null;
            }
        }

        public static void Save(string formId, string serial, string company, string contentHash)
        {
            // A blank key part makes the call do nothing, so no row is stored under an incomplete
            // key.
            if (string.IsNullOrWhiteSpace(formId) || string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(company))
                return;
            string h = Nz(contentHash);
            // One batch updates the hash and stamps PulledAt with the UTC time when the key
            // exists; otherwise it inserts a new row.
            string sql =
                "IF EXISTS (SELECT 1 FROM QcSerumSyncSnapshot WHERE FormId=N'" + Esc(formId) +
                "' AND Serial=N'" + Esc(serial) + "' AND Company=N'" + Esc(company) + "') " +
                "UPDATE QcSerumSyncSnapshot SET ContentHash=N'" + Esc(h) +
                "', PulledAt=SYSUTCDATETIME() WHERE FormId=N'" + Esc(formId) +
                "' AND Serial=N'" + Esc(serial) + "' AND Company=N'" + Esc(company) + "'; ELSE " +
                "INSERT INTO QcSerumSyncSnapshot (FormId, Serial, Company, ContentHash) VALUES (N'" +
                Esc(formId) + "',N'" + Esc(serial) + "',N'" + Esc(company) + "',N'" + Esc(h) + "')";
            // Write errors are ignored, and any stored hash stays as it was.
            try
            {
                DLSQLC.DLSQLC.ExecuteSql(sql);
            }
            catch
            {
            }
        }

        /// <summary>EventLog هنوز برای سرم پاک نشده — پُل نباید آن را بازنویسی کند.</summary>
        public static bool HasPendingEventLog(string serial, string company)
        {
            // A blank serial or company returns false without querying.
            if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(company))
                return false;
            string s = Esc(serial);
            string c = Esc(company);
            // Both spellings of each table name are listed. For the serum table the serial is
            // matched in SerumControlInLab_Serial, for the test table in
            // SerumControlInLabTest_SCCode, and each case also needs the company.
            string sql =
                "SELECT TOP 1 EventlogId FROM EventLog WHERE EventStatus='0' AND (" +
                "(EventTableName IN (N'SerumControlInLab', N'SerumControlinlab') AND " + KeyLike("SerumControlInLab_Serial", s) + " AND " + KeyLike("SerumControlInLab_Company", c) + ") OR " +
                "(EventTableName IN (N'SerumControlInLabTest', N'SerumControlinlabTest') AND " + KeyLike("SerumControlInLabTest_SCCode", s) + " AND " + KeyLike("SerumControlInLabTest_Company", c) + "))";
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect(sql);
                // A failed query reports false, as if nothing were pending.
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>هر EventLog سرم/تست پاک‌نشده — قبل از هر Pull از سرور.</summary>
        public static bool HasAnyPendingEventLog()
        {
            // Uses the same status and table filter as HasPendingEventLog, with no key condition.
            string sql =
                "SELECT TOP 1 EventlogId FROM EventLog WHERE EventStatus='0' AND EventTableName IN (" +
                "N'SerumControlInLab', N'SerumControlinlab', N'SerumControlInLabTest', N'SerumControlinlabTest')";
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect(sql);
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>حذف EventLog سرم در انتظار — بعد از ثبت از پل (بدون ارسال با آمار غلط).</summary>
        public static void CancelPendingEventLog(string serial, string company)
        {
            if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(company))
                return;
            string s = Esc(serial);
            string c = Esc(company);
            // Status '0' rows matching the HasPendingEventLog filter are set to 8, so that check
            // returns false for this serum afterwards.
            string sql =
                "UPDATE EventLog SET EventStatus=8 WHERE EventStatus='0' AND (" +
                "(EventTableName IN (N'SerumControlInLab', N'SerumControlinlab') AND " + KeyLike("SerumControlInLab_Serial", s) + " AND " + KeyLike("SerumControlInLab_Company", c) + ") OR " +
                "(EventTableName IN (N'SerumControlInLabTest', N'SerumControlinlabTest') AND " + KeyLike("SerumControlInLabTest_SCCode", s) + " AND " + KeyLike("SerumControlInLabTest_Company", c) + "))";
            try
            {
                DLSQLC.DLSQLC.ExecuteSql(sql);
            }
            catch
            {
            }
        }

        private static string Nz(string v)
        {
            return v != null ? v.Trim() : "";
        }

        /// <summary>One column's value as the EventLog key holds it: Col='v' or Col=N'v' (v already escaped).</summary>
        private static string KeyLike(string column, string v)
        {
            // '!' is doubled first, then %, _ and [ are prefixed with '!', so value characters
            // match literally under ESCAPE '!'; for example, "A_1" becomes "A!_1". Doubled quotes
            // in the result stand for one quote inside the SQL literal, giving patterns like
            // %SerumControlInLab_Serial='A!_1'% plus the N'...' form.
            v = v.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_").Replace("[", "![");
            return "(EventColumnKey LIKE N'%" + column + "=''" + v + "''%' ESCAPE '!' OR EventColumnKey LIKE N'%" + column + "=N''" + v + "''%' ESCAPE '!')";
        }

        private static string Esc(string v)
        {
            // Doubling single quotes lets the value sit inside an N'...' literal; null becomes "".
            return (v ?? "").Replace("'", "''");
        }
    }
}

/*
 * Builds a case-insensitive set of instrument codes whose sync-state row has a non-blank deletion
 * description, and uses it to filter instrument lists. Codes on both sides pass through
 * NormalizeCode, so a lookup matches however the digits were typed. HideDeleted reloads the set on
 * every call and removes matching rows from the given DataSet in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using QcMain.Forms;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>دستگاه‌های حذف‌شده (DeleteDescribtion پر) از لیست‌ها حذف می‌شوند.</summary>
    internal static class QcInstrumentVisibility
    {
        public static HashSet<string> LoadDeletedCodes()
        {
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                DataSet ds = Facad.Facad.InstrumentGetSyncState();
                if (ds == null || ds.Tables.Count == 0)
                    return codes;
                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    // Stored in normalized form so that IsDeleted, which normalizes its argument,
                    // finds it; "007" and "7.0" are both stored as "7".
                    string code = NormalizeCode(Convert.ToString(r["Instrument_Code"]));
                    string del = r["DeleteDescribtion"] == DBNull.Value
                        ? ""
                        : Convert.ToString(r["DeleteDescribtion"]);
                    // Rows with an empty code or a blank description are ignored, so only an
                    // explicit deletion hides an instrument.
                    if (code.Length > 0 && !string.IsNullOrWhiteSpace(del))
                        codes.Add(code);
                }
            }
            catch
            {
                // best-effort
            }

            // On any failure the set holds whatever rows were read before it, possibly none, and
            // callers then hide fewer instruments or none.
            return codes;
        }

        public static bool IsDeleted(HashSet<string> deletedCodes, string instrumentCode)
        {
            if (deletedCodes == null || deletedCodes.Count == 0)
                return false;
            return deletedCodes.Contains(NormalizeCode(instrumentCode));
        }

        public static DataSet HideDeleted(DataSet ds, string codeColumn = "Instrument_Code")
        {
            // Only the first table is filtered; a DataSet without the code column is returned
            // untouched.
            if (ds == null || ds.Tables.Count == 0 || !ds.Tables[0].Columns.Contains(codeColumn))
                return ds;

            HashSet<string> deleted = LoadDeletedCodes();
            if (deleted.Count == 0)
                return ds;

            DataTable t = ds.Tables[0];
            // Walking from the end keeps the indexes of unvisited rows valid while RemoveAt shifts
            // later rows down.
            for (int i = t.Rows.Count - 1; i >= 0; i--)
            {
                string code = Convert.ToString(t.Rows[i][codeColumn]);
                if (IsDeleted(deleted, code))
                    t.Rows.RemoveAt(i);
            }

            // Commits every pending change in the table, so the remaining rows read as unchanged
            // afterwards.
            t.AcceptChanges();
            return ds;
        }

        /// <summary>7 و ۷ و 7.0 یک دستگاه هستند؛ ارقام فارسی به ASCII تبدیل می‌شوند.</summary>
        public static string NormalizeCode(string value)
        {
            string s = ToAsciiDigits((value ?? "").Trim());
            if (s.Length == 0)
                return "";

            decimal d;
            // NumberStyles.Any also accepts signs, thousands separators and exponents, so "1,000"
            // becomes "1000"; the "0" format rounds away fractions, so "7.6" becomes "8".
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return d.ToString("0", CultureInfo.InvariantCulture);

            return s;
        }

        private static string ToAsciiDigits(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Each digit is shifted by its distance from its script's zero, so U+06F7 becomes
                // '7'; all other characters pass through unchanged.
                if (c >= '\u06F0' && c <= '\u06F9')
                    sb.Append((char)('0' + (c - '\u06F0')));
                else if (c >= '\u0660' && c <= '\u0669')
                    sb.Append((char)('0' + (c - '\u0660')));
                else
                    sb.Append(c);
            }

            return sb.ToString();
        }
    }
}

/*
 * Decides which instruments the signed-in user may record QC for, using the worker-to-instrument
 * assignment list. A null set means no limit and an empty set means no instrument. Managers get
 * null, restricted users get exactly their assigned codes, and other users are limited only when
 * they have at least one assignment.
 */
using System;
using System.Data;
using System.Linq;

namespace QcMain.Services
{
    /// <summary>
    /// محدودسازی ثبت QC روی دستگاه\u200Cهای مجاز کارمند از روی IWorker.
    /// </summary>
    public static class QcWorkerDeviceFilter
    {
        public static System.Collections.Generic.HashSet<string>
            GetAssignedInstrumentCodesOrNullForAll()
        {
            // Managers are detected through the cached flag or a fresh role lookup, so this works
            // before any Resolve call.
            if (QcSessionAccess.IsOrganizationManager
                || QcSessionAccess.HasLocalOrganizationManagerRole())
                return null;

            string user = "";
            try { user = (Facad.Facad.UserGetOnlineUser() ?? "").Trim(); }
            catch { }
            // With no signed-in user, nothing is restricted.
            if (string.IsNullOrEmpty(user))
                return null;

            var codes = CollectWorkerInstrumentCodes(user);
            if (QcSessionAccess.RestrictToTrainedDevicesOnly)
                return codes ?? new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.OrdinalIgnoreCase);
            // Users who hold some role but have no assignment are not limited.
            if (codes == null || codes.Count == 0)
                return null;
            return codes;
        }

        private static System.Collections.Generic.HashSet<string> CollectWorkerInstrumentCodes(string user)
        {
            var codes = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            try
            {
                DataSet ds = Facad.Facad.IWorkerGetAllList();
                if (ds == null || ds.Tables.Count == 0)
                    return codes;
                DataTable t = ds.Tables[0];
                // Column names vary between sources, so the first name present is used. If either
                // column is missing, the set stays empty.
                string colPersonel = FindCol(t, "IWorker_PersonelCode", "Personel_MeliCode", "PersonelCode");
                string colInstrument = FindCol(t, "IWorker_ICode", "Instrument_Code", "ICode");
                if (colPersonel == null || colInstrument == null)
                    return codes;

                foreach (DataRow row in t.Rows)
                {
                    string person = (Convert.ToString(row[colPersonel]) ?? "").Trim();
                    // Rows are matched against the user name in the personnel column, ignoring
                    // case.
                    if (!string.Equals(person, user, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string code = NormalizeCode(Convert.ToString(row[colInstrument]));
                    if (!string.IsNullOrWhiteSpace(code))
                        codes.Add(code);
                }
            }
            catch
            {
                return codes;
            }
            return codes;
        }

        /// <summary>
        /// Numeric codes are reduced to one integer form, so "012", "12.0" and "12" all become
        /// "12". Parsing tries the invariant culture first and then the current culture;
        /// non-numeric text is returned trimmed and otherwise unchanged.
        /// </summary>
        public static string NormalizeCode(string value)
        {
            string raw = (value ?? "").Trim();
            if (raw.Length == 0)
                return "";
            decimal d;
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out d))
                return d.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            if (decimal.TryParse(raw, out d))
                return d.ToString("0");
            return raw;
        }

        private static string FindCol(DataTable table, params string[] names)
        {
            foreach (string n in names)
                if (table.Columns.Contains(n))
                    return n;
            return null;
        }
    }
}

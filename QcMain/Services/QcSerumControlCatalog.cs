/*
 * Collects the serum controls registered in the lab across a fixed set of device form ids, and
 * works out whether each one is still usable. LoadAll queries each form and skips rows with no
 * serial or company, as well as repeats of the same form, serial and company. It derives a state
 * from the stored state and end date, then sorts by form, name and serial. Dates are compared as
 * ordinal strings after hyphens become slashes, so the comparisons depend on a zero-padded
 * year/month/day layout.
 */
using System;
using System.Collections.Generic;
using System.Data;

/// <summary>
/// Serum controls each lab keeps, per device form (biochemistry, hormones, hematology...), and whether each one is still usable.
/// </summary>
namespace QcMain.Services
{
    public static class QcSerumControlCatalog
    {
        /// <summary>
        /// Queried one by one. A form whose query throws or returns no rows is skipped.
        /// </summary>
        private static readonly string[] FormIds = { "1", "2", "3", "4", "5", "6", "7" };

        public sealed class Item
        {
            public string Serial { get; set; }
            public string Company { get; set; }
            public string CompanyName { get; set; }
            public string Name { get; set; }
            public string Level { get; set; }
            public string Type { get; set; }
            public string FormId { get; set; }
            public string FormTitle { get; set; }
            public string StartDate { get; set; }
            public string EndDate { get; set; }
            public string Description { get; set; }
            public string State { get; set; }
            public bool IsDefault { get; set; }
            public bool IsValid { get; set; }

            public string StatusLabel { get { return IsValid ? "معتبر" : "نامعتبر"; } }
        }

        public static List<Item> LoadAll()
        {
            var list = new List<Item>();
            // Today is read once, so every item is judged against the same date.
            string today = NormalizeDate(Facad.Facad.GetDateTimeNow());
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string formId in FormIds)
            {
                DataSet ds;
                try { ds = Facad.Facad.SerumControlInLabGetAllList(formId); }
                catch { continue; }
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) continue;

                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    string serial = Cell(r, "SerumControl_Serial");
                    string company = Cell(r, "SerumControl_Company");
                    if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(company)) continue;
                    // Duplicates are counted per form, so the same serial and company under two
                    // forms gives two items.
                    string key = formId + "|" + serial + "|" + company;
                    if (!seen.Add(key)) continue;

                    string end = NormalizeDate(Cell(r, "SerumControlInLab_EndDate"));
                    string state = EffectiveState(Cell(r, "SerumControlInLab_State"), end, today);
                    bool isDefault = ParseBool(Cell(r, "SerumControlInLab_Defualt"));

                    // Only an Active state counts as valid, so Added and Stopped items are both
                    // shown as invalid.
                    list.Add(new Item
                    {
                        Serial = serial,
                        Company = company,
                        CompanyName = Cell(r, "Company_Name"),
                        Name = Cell(r, "SerumControl_Name"),
                        Level = Cell(r, "SerumControl_Level"),
                        Type = Cell(r, "SerumControl_Type"),
                        FormId = formId,
                        FormTitle = QcFormMetadata.ToPersianName(formId),
                        StartDate = NormalizeDate(Cell(r, "SerumControlInLab_StartDate")),
                        EndDate = end,
                        Description = Cell(r, "SerumControlInLab_Description"),
                        State = state,
                        IsDefault = isDefault,
                        IsValid = string.Equals(state, "Active", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }

            // Form ids compare ordinally, which orders these single-digit ids correctly. Names and
            // serials ignore case.
            list.Sort(delegate(Item a, Item b)
            {
                int cmp = string.Compare(a.FormId, b.FormId, StringComparison.Ordinal);
                if (cmp != 0) return cmp;
                cmp = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp;
                return string.Compare(a.Serial, b.Serial, StringComparison.OrdinalIgnoreCase);
            });

            return list;
        }

        /// <summary>
        /// A stored state keeps its own casing, and a stored Active stays Active even after its end
        /// date. Only an unknown or empty state looks at the date. For example, state '' with end
        /// 1402/01/01 and today 1403/05/10 gives Stopped.
        /// </summary>
        public static string EffectiveState(string state, string endDate, string todayShamsi = null)
        {
            string s = (state ?? "").Trim();
            // A known stored state is kept as it is.
            if (string.Equals(s, "Added", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "Active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "Stopped", StringComparison.OrdinalIgnoreCase))
                return s;

            // Otherwise the end date decides.
            if (!IsEndDateValid(endDate, todayShamsi))
                return "Stopped";
            return "Active";
        }

        /// <summary>
        /// Only the first ten characters are compared, which drops any time part, and the end day
        /// itself is still valid. For example, end '1403/05/10 14:00' against today '1403/05/10'
        /// gives true.
        /// </summary>
        public static bool IsEndDateValid(string endDate, string todayShamsi = null)
        {
            string end = NormalizeDate(endDate);
            if (string.IsNullOrEmpty(end) || end == "//" || end == "\\") return true; // no expiry set
            string today = NormalizeDate(todayShamsi ?? Facad.Facad.GetDateTimeNow());
            string endDay = end.Length >= 10 ? end.Substring(0, 10) : end;
            string todayDay = today.Length >= 10 ? today.Substring(0, 10) : today;
            return string.CompareOrdinal(endDay, todayDay) >= 0;
        }

        /// <summary>
        /// Null gives empty. A lone backslash or '//' becomes '//', which IsEndDateValid reads as
        /// no end date.
        /// </summary>
        public static string NormalizeDate(string value)
        {
            if (value == null) return "";
            string s = value.Trim().Replace('-', '/');
            if (s == "\\" || s == "//") return "//";
            return s;
        }

        public static string Cell(DataRow row, string col)
        {
            // A null row, a missing column or DBNull all read as empty, so callers never get null.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value) return "";
            return Convert.ToString(row[col]) ?? "";
        }

        /// <summary>
        /// Accepts '1' or true/false in any case. Anything else, including '0', 'yes' or blank, is
        /// false.
        /// </summary>
        public static bool ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string s = value.Trim();
            if (string.Equals(s, "1", StringComparison.OrdinalIgnoreCase)) return true;
            bool b;
            if (bool.TryParse(s, out b)) return b;
            return false;
        }
    }
}

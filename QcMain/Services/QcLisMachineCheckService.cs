/*
 * Checks whether the analyzer name found in a lab journal plausibly belongs to the instrument the
 * user picked. Check gathers identifying texts for the instrument with DeviceTexts and passes
 * them, with the trimmed journal name, to QcLisMachineIdentity.Compare. It also asks which other
 * instruments already have settings naming the same journal machine. The resulting
 * QcLisMachineCheck tells the caller whether to ask for confirmation and what message to show.
 * Database lookups swallow exceptions, so a failed read gives fewer texts or no duplicates instead
 * of an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QcMain.Lis;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// نتیجه مقایسه دستگاه ژورنال با دستگاه انتخاب\u200Cشده.
    /// </summary>
    public sealed class QcLisMachineCheck
    {
        public string JournalMachine { get; set; }
        public QcLisMachineMatch Match { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Titles of other instruments whose saved journal machine equals this one; empty when
        /// there are none or when the lookup failed.
        /// </summary>
        public IList<string> OtherInstruments { get; set; }

        public bool HasDuplicate
        {
            get { return OtherInstruments != null && OtherInstruments.Count > 0; }
        }

        public bool NeedsConfirm
        {
            // Confirmation is required for any result other than a full match. It is also required
            // for a full match when another instrument already uses the same journal machine.
            get { return Match != QcLisMachineMatch.Match || HasDuplicate; }
        }

        /// <summary>
        /// Joins the reason and, if present, a duplicate warning listing the other instruments,
        /// separated by a space; returns "" when there is neither.
        /// </summary>
        public string Describe()
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Reason))
                parts.Add(Reason);
            if (HasDuplicate)
                parts.Add("دستگاه ژورنال «" + JournalMachine + "» قبلاً برای "
                          + string.Join("، ", OtherInstruments) + " ثبت شده است.");
            return string.Join(" ", parts);
        }
    }

    public static class QcLisMachineCheckService
    {
        /// <summary>
        /// Columns read from the instrument's first row. Each non-empty value becomes one more text
        /// to compare against the journal machine name.
        /// </summary>
        private static readonly string[] IdentityColumns =
        {
            "Instrument_Name",
            "Instrument_AliasName",
            "Instrument_Model",
            "Instrument_Recognition",
            "Company_Name",
            "InsType_NameEn",
            "InsType_NameFa"
        };

        public static QcLisMachineCheck Check(QcDeviceSummary device, string journalMachine)
        {
            // A null journal name becomes "", which OtherInstruments treats as no machine,
            // returning an empty list.
            string machine = (journalMachine ?? "").Trim();
            string reason;
            QcLisMachineMatch match = QcLisMachineIdentity.Compare(machine, DeviceTexts(device), out reason);
            return new QcLisMachineCheck
            {
                JournalMachine = machine,
                Match = match,
                Reason = reason,
                OtherInstruments = OtherInstruments(machine, device != null ? device.InstrumentCode : "")
            };
        }

        /// <summary>
        /// Starts with the summary's name and type, then adds the identity columns, the company
        /// code and the name Facad resolves for that code. Blank entries are dropped and the rest
        /// are trimmed and de-duplicated with case-sensitive equality. If a lookup throws, the
        /// texts gathered so far are still returned.
        /// </summary>
        public static IList<string> DeviceTexts(QcDeviceSummary device)
        {
            var texts = new List<string>();
            if (device == null)
                return texts;
            texts.Add(device.InstrumentName);
            texts.Add(device.InstrumentType);
            try
            {
                DataSet ds = Facad.Facad.InstrumentGetKhastListByCode(device.InstrumentCode ?? "", "");
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    foreach (string col in IdentityColumns)
                        texts.Add(Str(row, col));
                    string company = Str(row, "Instrument_Company");
                    if (!string.IsNullOrEmpty(company))
                    {
                        texts.Add(company);
                        string companyName = null;
                        try { companyName = Facad.Facad.getcompanyName(company); }
                        catch { }
                        // A failed name lookup leaves null here; the final filter removes it.
                        texts.Add(companyName);
                    }
                }
            }
            catch
            {
            }
            return texts
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct()
                .ToList();
        }

        private static IList<string> OtherInstruments(string machine, string instrumentCode)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(machine))
                return list;
            try
            {
                DataSet ds = Facad.Facad.ILisSettingGetByJournalMachine(machine);
                if (ds == null || ds.Tables.Count == 0)
                    return list;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    string code = Str(row, "ILisSetting_ICode");
                    if (string.IsNullOrEmpty(code))
                        continue;
                    // The current instrument is skipped by a case-insensitive code comparison, so
                    // only different instruments count as duplicates.
                    if (!string.Equals(code, instrumentCode ?? "", StringComparison.OrdinalIgnoreCase))
                        list.Add(InstrumentTitle(code));
                }
            }
            catch
            {
            }
            return list;
        }

        private static string InstrumentTitle(string code)
        {
            try
            {
                DataSet ds = Facad.Facad.InstrumentGetKhastListByCode(code, "");
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    string name = Str(ds.Tables[0].Rows[0], "Instrument_Name");
                    if (!string.IsNullOrEmpty(name))
                        return "دستگاه «" + name + "» (کد " + code + ")";
                }
            }
            catch
            {
            }
            // Falls back to a code-only title when the instrument row or its name cannot be read.
            return "دستگاه کد " + code;
        }

        /// <summary>
        /// Unlike Col in the other stores, this trims the value and turns any exception into "".
        /// </summary>
        private static string Str(DataRow row, string col)
        {
            try
            {
                if (row == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                    return "";
                return Convert.ToString(row[col]).Trim();
            }
            catch
            {
                return "";
            }
        }
    }
}

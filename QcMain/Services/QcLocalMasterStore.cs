/*
 * Applies lab master data received from a server to the local store through Facad calls:
 * instruments, work groups, work-group personnel and serum control registrations. Each public
 * entry point switches the sync write mode on, hands off to a private Core method and switches it
 * off in a finally block. Outcomes go into a SyncPersistResult, and callers can pass one result
 * through several calls to add up the counts. Items are filtered to the lab from SafeLab and then
 * inserted or updated depending on whether they already exist locally. Exceptions for a single
 * item are caught and counted as failures. The two RemoveXMissingOnServer methods logically delete
 * local rows whose codes the server did not send.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Facad;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// Has no fields; every call reads the lab code afresh through SafeLab, so counts live only in
    /// the SyncPersistResult passed around.
    /// </summary>
    public class QcLocalMasterStore
    {
        public SyncPersistResult PersistInstruments(IEnumerable<WebInstrumentDto> items, SyncPersistResult into = null)
        {
            // The mode is reset in finally so an exception thrown out of the core method cannot
            // leave it switched on; the Core methods never change the mode themselves.
            Facad.Facad.SetSyncWriteMode(true);
            try { return PersistInstrumentsCore(items, into); }
            finally { Facad.Facad.SetSyncWriteMode(false); }
        }

        public SyncPersistResult PersistWorkGroups(IEnumerable<WebWorkGroupDto> items, SyncPersistResult into = null)
        {
            Facad.Facad.SetSyncWriteMode(true);
            try { return PersistWorkGroupsCore(items, into); }
            finally { Facad.Facad.SetSyncWriteMode(false); }
        }

        /// <summary>
        /// With replaceAll true, local personnel of the group that are not in items are deleted
        /// after the upserts; with false, only inserts and updates happen.
        /// </summary>
        public SyncPersistResult PersistWorkGroupPersonel(
            string workGroupCode,
            IList<WebWorkGroupPersonelDto> items,
            bool replaceAll,
            SyncPersistResult counts = null)
        {
            Facad.Facad.SetSyncWriteMode(true);
            try { return PersistWorkGroupPersonelCore(workGroupCode, items, replaceAll, counts); }
            finally { Facad.Facad.SetSyncWriteMode(false); }
        }

        /// <summary>
        /// Returns an empty string once the delete loop has run, or a message when it stops before
        /// deleting anything. When serverRowCount is zero or negative, serverCodes stays empty, so
        /// every non-deleted local work group of the lab is removed. Example: server reports 3 rows
        /// naming A, B and C, local holds A to D; only D has its personnel cleared and is logically
        /// deleted, giving WorkGroupsDeleted 1.
        /// </summary>
        public string RemoveWorkGroupsMissingOnServer(
            IList<WebWorkGroupDto> items,
            int serverRowCount,
            SyncPersistResult into)
        {
            var result = into ?? new SyncPersistResult();
            var lab = SafeLab();
            var serverCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (serverRowCount > 0)
            {
                // A positive row count with no parsed items means the response was not read, so
                // nothing is deleted rather than treating the server list as empty.
                if (items == null || items.Count == 0)
                    return "پاسخ سرور برای بخش\u200Cها قابل خواندن نبود؛ هیچ بخشی حذف نشد.";
                foreach (var item in items)
                {
                    // Items with no LabCode are treated as belonging to this lab; codes are
                    // trimmed and compared ignoring case.
                    if (item != null && !string.IsNullOrWhiteSpace(item.Code)
                        && (string.IsNullOrWhiteSpace(item.LabCode)
                            || string.Equals(item.LabCode.Trim(), lab, StringComparison.OrdinalIgnoreCase)))
                        serverCodes.Add(item.Code.Trim());
                }
                // Every item named another lab, so no local group can be matched; returning here
                // keeps the loop below from deleting all of them.
                if (serverCodes.Count == 0)
                    return "بخش\u200Cهای دریافتی از سرور مربوط به آزمایشگاه دیگری بود؛ هیچ بخشی حذف نشد.";
            }

            DataSet localWorkGroups = null;
            // A throwing read is handled the same as a null result.
            try { localWorkGroups = Facad.Facad.workgroupGetAllList(lab); } catch { }
            if (localWorkGroups == null || localWorkGroups.Tables.Count == 0)
                return "فهرست بخش\u200Cهای محلی خوانده نشد؛ هیچ بخشی حذف نشد.";

            Facad.Facad.SetSyncWriteMode(true);
            try
            {
                foreach (DataRow row in localWorkGroups.Tables[0].Rows)
                {
                    var code = GetRowStr(row, "WG_Code", "wg_Code");
                    var delDesc = GetRowStr(row, "DeleteDescribtion", "deleteDescribtion");
                    // Rows with a delete description are already logically deleted and are left
                    // alone.
                    if (code.Length == 0 || !string.IsNullOrWhiteSpace(delDesc))
                        continue;
                    if (serverCodes.Contains(code))
                        continue;
                    // Personnel are removed before the group itself, and their counts go into the
                    // same result.
                    ClearWorkGroupPersonel(code, lab, result);
                    var deleted = false;
                    try { deleted = Facad.Facad.WorkGroupDeleteLogical(code, lab); } catch { }
                    if (deleted)
                        result.WorkGroupsDeleted++;
                    else
                        result.WorkGroupsFailed++;
                }
            }
            finally
            {
                Facad.Facad.SetSyncWriteMode(false);
            }

            return "";
        }

        /// <summary>
        /// Uses overwriteExisting false, so a serum that already exists both as a shared record and
        /// as a lab registration is counted as skipped.
        /// </summary>
        public SyncPersistResult PersistSerumInLabRegistrations(IEnumerable<WebSerumDto> items, SyncPersistResult into = null)
        {
            Facad.Facad.SetSyncWriteMode(true);
            try { return PersistSerumInLabRegistrationsCore(items, into, overwriteExisting: false); }
            finally { Facad.Facad.SetSyncWriteMode(false); }
        }

        /// <summary>Hub-driven add/update; overwriteExisting replaces matching local registrations.</summary>
        public SyncPersistResult UpsertSerumInLabFromHub(
            WebSerumDto item,
            bool forceUpdate,
            SyncPersistResult counts = null)
        {
            Facad.Facad.SetSyncWriteMode(true);
            try
            {
                // A null item becomes an empty array, so the counts come back unchanged;
                // forceUpdate decides whether existing lab registrations are overwritten.
                return PersistSerumInLabRegistrationsCore(
                    item == null ? new WebSerumDto[0] : new[] { item },
                    counts,
                    forceUpdate);
            }
            finally { Facad.Facad.SetSyncWriteMode(false); }
        }

        private SyncPersistResult PersistWorkGroupsCore(IEnumerable<WebWorkGroupDto> items, SyncPersistResult into)
        {
            var result = into ?? new SyncPersistResult();
            if (items == null) return result;
            var lab = SafeLab();

            foreach (var item in items)
            {
                try
                {
                    // A group needs both a code and a name to be inserted or renamed; anything
                    // else is counted as skipped.
                    if (item == null || string.IsNullOrWhiteSpace(item.Code) || string.IsNullOrWhiteSpace(item.Name))
                    {
                        result.WorkGroupsSkipped++;
                        continue;
                    }
                    // Groups of another lab are passed over without touching any counter.
                    if (!string.IsNullOrWhiteSpace(item.LabCode)
                        && !string.Equals(item.LabCode.Trim(), lab, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var code = item.Code.Trim();
                    var name = item.Name.Trim();
                    // A non-blank DeleteDescribtion from the server means the group is deleted
                    // there: the local copy loses its personnel and is logically deleted, or the
                    // item is skipped if no local copy exists.
                    var isDeleted = !string.IsNullOrWhiteSpace(item.DeleteDescribtion);
                    var existsLocally = false;
                    // A failed existence check counts as absent, so an insert is attempted.
                    try { existsLocally = Facad.Facad.IsWorkGroup(code, lab); } catch { }

                    if (isDeleted)
                    {
                        if (!existsLocally)
                        {
                            result.WorkGroupsSkipped++;
                            continue;
                        }
                        ClearWorkGroupPersonel(code, lab, result);
                        var deleted = false;
                        try { deleted = Facad.Facad.WorkGroupDeleteLogical(code, lab); } catch { }
                        if (deleted)
                            result.WorkGroupsDeleted++;
                        else
                            result.WorkGroupsFailed++;
                        continue;
                    }

                    // The update passes code as both the first and the last argument.
                    bool ok;
                    if (!existsLocally)
                        ok = Facad.Facad.WorkGroupInsert(code, lab, name);
                    else
                        ok = Facad.Facad.WorkGroupUpdate(code, lab, name, code);

                    if (ok)
                    {
                        if (existsLocally)
                            result.WorkGroupsUpdated++;
                        else
                            result.WorkGroupsInserted++;
                    }
                    else
                        result.WorkGroupsFailed++;
                }
                catch
                {
                    // Any exception from insert or update counts as one failure and the loop moves
                    // on to the next item.
                    result.WorkGroupsFailed++;
                }
            }

            return result;
        }

        private SyncPersistResult PersistWorkGroupPersonelCore(
            string workGroupCode,
            IList<WebWorkGroupPersonelDto> items,
            bool replaceAll,
            SyncPersistResult into)
        {
            var result = into ?? new SyncPersistResult();
            // A blank group code counts as a single personnel skip and nothing is read or written.
            if (string.IsNullOrWhiteSpace(workGroupCode))
            {
                result.WorkGroupPersonelSkipped++;
                return result;
            }

            var lab = SafeLab();
            var code = workGroupCode.Trim();
            // localCodes is loaded once and grows as inserts succeed. If the same code appears
            // twice in items, the second copy is therefore updated, not inserted again: Inserted
            // 1, Updated 1.
            var localCodes = LoadLocalPersonelCodes(code, lab);
            var serverCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (items != null)
            {
                foreach (var item in items)
                {
                    try
                    {
                        if (item == null || string.IsNullOrWhiteSpace(item.PersonnelMeliCode))
                        {
                            result.WorkGroupPersonelSkipped++;
                            continue;
                        }
                        // The item is skipped without counting only when both the normalized and
                        // the trimmed lab comparisons differ.
                        if (!string.IsNullOrWhiteSpace(item.LabCode)
                            && !string.Equals(QcInstrumentVisibility.NormalizeCode(item.LabCode), QcInstrumentVisibility.NormalizeCode(lab), StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(item.LabCode.Trim(), lab, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // A raw code that is non-blank can still normalize to empty; that case is
                        // counted as skipped.
                        var meli = QcInstrumentVisibility.NormalizeCode(item.PersonnelMeliCode);
                        if (meli.Length == 0)
                        {
                            result.WorkGroupPersonelSkipped++;
                            continue;
                        }

                        var title = Nz(item.RoleTitle, "");
                        serverCodes.Add(meli);

                        var exists = localCodes.Contains(meli);
                        bool ok;
                        if (!exists)
                        {
                            // If the insert fails, an update is tried. When the update succeeds
                            // the row evidently existed, so it is counted as updated, not
                            // inserted.
                            ok = Facad.Facad.WorkGroupPersonelInsert(code, meli, lab, title);
                            if (!ok)
                            {
                                ok = Facad.Facad.WorkGroupPersonelUpdate(code, meli, lab, title);
                                if (ok)
                                    exists = true;
                            }
                        }
                        else
                            ok = Facad.Facad.WorkGroupPersonelUpdate(code, meli, lab, title);

                        if (ok)
                        {
                            localCodes.Add(meli);
                            if (exists)
                                result.WorkGroupPersonelUpdated++;
                            else
                                result.WorkGroupPersonelInserted++;
                        }
                        else
                            result.WorkGroupPersonelFailed++;
                    }
                    catch
                    {
                        result.WorkGroupPersonelFailed++;
                    }
                }
            }

            // Deletion pass, only with replaceAll. Example: local {A, B}, server {B, C} gives C
            // inserted, B updated and A deleted. If items is null and replaceAll is true, every
            // local code is deleted.
            foreach (var meli in localCodes)
            {
                if (!replaceAll || serverCodes.Contains(meli))
                    continue;
                var deleted = false;
                try { deleted = Facad.Facad.WorkGroupPersonelDelete(code, meli, lab); } catch { }
                if (deleted)
                    result.WorkGroupPersonelDeleted++;
                else
                    result.WorkGroupPersonelFailed++;
            }

            return result;
        }

        /// <summary>
        /// Removes every personnel row of a group and counts them. It tries a bulk delete first and
        /// falls back to deleting one code at a time.
        /// </summary>
        private static void ClearWorkGroupPersonel(string workGroupCode, string lab,
            SyncPersistResult result)
        {
            var localCodes = LoadLocalPersonelCodes(workGroupCode, lab);
            // With no codes known locally, the bulk delete still runs, but nothing is counted.
            if (localCodes.Count == 0)
            {
                try { Facad.Facad.WorkGroupPersonelDeleteAll(workGroupCode, lab); } catch { }
                return;
            }

            var bulkDeleted = false;
            try { bulkDeleted = Facad.Facad.WorkGroupPersonelDeleteAll(workGroupCode, lab); } catch { }
            if (bulkDeleted)
            {
                // A successful bulk delete is counted as the number of codes read beforehand; with
                // 4 local codes, Deleted rises by 4.
                result.WorkGroupPersonelDeleted += localCodes.Count;
                return;
            }

            // Reached only when the bulk delete failed or threw; each code is then deleted and
            // counted on its own.
            foreach (var meli in localCodes)
            {
                var deleted = false;
                try { deleted = Facad.Facad.WorkGroupPersonelDelete(workGroupCode, meli, lab); } catch { }
                if (deleted)
                    result.WorkGroupPersonelDeleted++;
                else
                    result.WorkGroupPersonelFailed++;
            }
        }

        /// <summary>
        /// Returns the group's personnel codes, normalized and compared ignoring case. The set is
        /// empty when the read throws or returns no table, and blank codes are dropped.
        /// </summary>
        private static HashSet<string> LoadLocalPersonelCodes(string workGroupCode, string lab)
        {
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DataSet ds = null;
            try { ds = Facad.Facad.WorkGroupGetPersonelCodes(workGroupCode, lab); } catch { }
            if (ds == null || ds.Tables.Count == 0)
                return codes;
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var meli = QcInstrumentVisibility.NormalizeCode(GetPersonelMeli(row));
                if (meli.Length > 0)
                    codes.Add(meli);
            }
            return codes;
        }

        private static string GetPersonelMeli(DataRow row)
        {
            // Returns the first non-blank value among these column names, in this order.
            return GetRowStr(row,
                "Personel_MeliCode",
                "personel_meliCode",
                "PersonnelMeliCode",
                "WGPersonel_Pcode",
                "wgPersonel_Pcode");
        }

        /// <summary>
        /// Returns the trimmed text of the first listed column with a non-blank value, or "" when
        /// the row is detached or nothing matches.
        /// </summary>
        private static string GetRowStr(DataRow row, params string[] names)
        {
            if (row == null || row.Table == null) return "";
            foreach (var n in names)
            {
                // First pass follows the order of names; null, DBNull and blank cells fall through
                // to the next name.
                if (string.IsNullOrWhiteSpace(n) || !row.Table.Columns.Contains(n)) continue;
                if (row[n] != null && row[n] != DBNull.Value)
                {
                    var s = CellInvariant(row[n]);
                    if (!string.IsNullOrWhiteSpace(s))
                        return s.Trim();
                }
            }
            // Second pass walks the table's columns in column order and matches names ignoring
            // case.
            foreach (DataColumn c in row.Table.Columns)
            {
                foreach (var n in names)
                    if (c.ColumnName.Equals(n, StringComparison.OrdinalIgnoreCase)
                        && row[c] != null && row[c] != DBNull.Value)
                    {
                        var s = CellInvariant(row[c]);
                        if (!string.IsNullOrWhiteSpace(s))
                            return s.Trim();
                    }
            }
            return "";
        }

        private static string CellInvariant(object value)
        {
            if (value == null || value == DBNull.Value)
                return "";
            // Formatting values through the invariant culture keeps the text fixed, so a decimal
            // 12.5 renders as "12.5" whatever the current culture.
            return value is IFormattable formattable
                ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? ""
                : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }

        private SyncPersistResult PersistInstrumentsCore(IEnumerable<WebInstrumentDto> items, SyncPersistResult into)
        {
            var result = into ?? new SyncPersistResult();
            if (items == null) return result;
            var lab = SafeLab();
            // The deleted-code list is read once before the loop and is not refreshed as rows are
            // restored.
            var deletedCodes = QcInstrumentVisibility.LoadDeletedCodes();

            foreach (var item in items)
            {
                try
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Code))
                    {
                        result.InstrumentsSkipped++;
                        continue;
                    }
                    var code = item.Code.Trim();
                    var serial = Nz(item.SerialNo, "");
                    var type = Nz(item.Type, "0");
                    // Missing fields get defaults: the name falls back to the code, type and price
                    // to "0", and the rest to "".
                    var name = Nz(item.Name, code);
                    var alias = Nz(item.AliasName, "");
                    var model = Nz(item.Model, "");
                    var reco = Nz(item.Recognition, "");
                    var comp = Nz(item.Company, "");
                    var coun = Nz(item.Country, "");
                    var price = Nz(item.Price, "0");
                    var tcComp = Nz(item.TreatyCompany, "");
                    var tcTel = Nz(item.TcTel, "");
                    var scComp = Nz(item.SupportCompany, "");
                    var scTel = Nz(item.ScTel, "");
                    var warr = Nz(item.Warranty, "");
                    var wPeri = Nz(item.WPeriod, "");
                    var supp = Nz(item.Support, "");
                    var sPeri = Nz(item.SPeriod, "");
                    var calib = Nz(item.Calibration, "");
                    var volt = Nz(item.Voltage, "");
                    var amper = Nz(item.Ampere, "");
                    var volume = Nz(item.Volume, "");
                    var scale = Nz(item.Scale, "");
                    var branch = Nz(item.BranchCount, "");
                    var brRad = Nz(item.BranchRadius, "");
                    var conf = Nz(item.InstrumentRelated, "");
                    var station = ResolveStation(item, lab);
                    var docId = Nz(item.DocumentId, "");
                    var buyDate = Nz(item.BuyDate, "");
                    var enterDate = Nz(item.EnterDate, "");
                    var condition = Nz(item.Condition, "");
                    var instal = Nz(item.Installer, "");
                    var instTel = Nz(item.InstallerTel, "");
                    var instDate = Nz(item.InstallDate, "");
                    var worked = Nz(item.WorkedDate, "");
                    var special = Nz(item.Special, "");
                    var remarks = Nz(item.Description, "");
                    // With no description, the work group name is kept in remarks, e.g.
                    // WorkGroupName "Hematology" becomes "WG:Hematology".
                    if (!string.IsNullOrWhiteSpace(item.WorkGroupName) && string.IsNullOrWhiteSpace(remarks))
                        remarks = "WG:" + item.WorkGroupName;

                    // This call is not wrapped on its own; if it throws, the outer catch counts
                    // the item as failed.
                    var exists = Facad.Facad.IsInstrument(code, lab);
                    // For an existing instrument, an empty incoming station keeps the locally
                    // stored Instrument_Station value.
                    if (exists)
                        station = PreserveIfEmpty(station, code, lab, "Instrument_Station");

                    if (!exists)
                    {
                        if (Facad.Facad.Instrumentinsert(code, serial, type, name, alias, model, reco, comp, coun, price,
                            tcComp, tcTel, scComp, scTel, warr, wPeri, supp, sPeri, calib,
                            volt, amper, volume, scale, branch, brRad, conf, station, docId,
                            buyDate, enterDate, condition, instal, instTel, instDate, worked, special, remarks))
                            result.InstrumentsInserted++;
                        else
                            result.InstrumentsFailed++;
                    }
                    else
                    {
                        // The code is passed again as the last argument, after the remarks.
                        var ok = Facad.Facad.InstrumentUpdate(code, serial, type, name, alias, model, reco, comp, coun, price,
                            tcComp, tcTel, scComp, scTel, warr, wPeri, supp, sPeri, calib, volt, amper, volume, scale,
                            branch, brRad, conf, station, docId, buyDate, enterDate, condition, instal, instTel, instDate,
                            worked, special, remarks, code);
                        if (ok)
                        {
                            result.InstrumentsUpdated++;
                        }
                        else
                            result.InstrumentsFailed++;

                        // A successful update of a code found in the deleted list also restores
                        // it. It is counted in InstrumentsRestored as well as InstrumentsUpdated.
                        if (ok && QcInstrumentVisibility.IsDeleted(deletedCodes, code)
                            && Facad.Facad.InstrumentRestore(code))
                            result.InstrumentsRestored++;
                    }
                }
                catch
                {
                    result.InstrumentsFailed++;
                }
            }
            return result;
        }

        public string RemoveInstrumentsMissingOnServer(
            IList<WebInstrumentDto> items,
            int serverRowCount,
            SyncPersistResult into)
        {
            var result = into ?? new SyncPersistResult();
            var lab = SafeLab();
            var serverCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Works like the work-group version, except that codes on both sides go through
            // NormalizeCode and the lab is read from LaboratoryCode.
            if (serverRowCount > 0)
            {
                if (items == null || items.Count == 0)
                    return "پاسخ سرور برای تجهیزات قابل خواندن نبود؛ هیچ دستگاهی حذف نشد.";
                foreach (var item in items)
                {
                    if (item != null && !string.IsNullOrWhiteSpace(item.Code)
                        && (string.IsNullOrWhiteSpace(item.LaboratoryCode)
                            || string.Equals(item.LaboratoryCode.Trim(), lab, StringComparison.OrdinalIgnoreCase)))
                        serverCodes.Add(QcInstrumentVisibility.NormalizeCode(item.Code));
                }
                if (serverCodes.Count == 0)
                    return "تجهیزات دریافتی از سرور مربوط به آزمایشگاه دیگری بود؛ هیچ دستگاهی حذف نشد.";
            }

            DataSet localState = null;
            // The local state is read without a lab code, so every row it returns is checked
            // against serverCodes.
            try { localState = Facad.Facad.InstrumentGetSyncState(); } catch { }
            if (localState == null || localState.Tables.Count == 0)
                return "فهرست تجهیزات محلی خوانده نشد؛ هیچ دستگاهی حذف نشد.";

            Facad.Facad.SetSyncWriteMode(true);
            try
            {
                foreach (DataRow row in localState.Tables[0].Rows)
                {
                    // The column is indexed directly; if it is absent, the exception leaves the
                    // method after finally resets the mode.
                    var code = QcInstrumentVisibility.NormalizeCode(
                        row["Instrument_Code"] is IFormattable f
                            ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                            : Convert.ToString(row["Instrument_Code"], System.Globalization.CultureInfo.InvariantCulture));
                    // A DBNull description is read as "", so the row counts as not deleted.
                    var delDesc = row["DeleteDescribtion"] == DBNull.Value
                        ? ""
                        : Convert.ToString(row["DeleteDescribtion"]);
                    if (code.Length == 0 || !string.IsNullOrWhiteSpace(delDesc))
                        continue;
                    if (serverCodes.Contains(code))
                        continue;
                    var deleted = false;
                    try { deleted = Facad.Facad.InstrumentDeleteLogical(code); } catch { }
                    if (deleted)
                        result.InstrumentsDeleted++;
                    else
                        result.InstrumentsFailed++;
                }
            }
            finally
            {
                Facad.Facad.SetSyncWriteMode(false);
            }

            return "";
        }

        /// <summary>
        /// Each serum has two layers: a shared record keyed by serial, company and form, and this
        /// lab's registration of it. A new item missing from both layers adds 2 to SerumInserted,
        /// one for each insert.
        /// </summary>
        private SyncPersistResult PersistSerumInLabRegistrationsCore(IEnumerable<WebSerumDto> items, SyncPersistResult into,
            bool overwriteExisting)
        {
            var result = into ?? new SyncPersistResult();
            if (items == null) return result;
            var lab = SafeLab();

            foreach (var item in items)
            {
                try
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Serial) || string.IsNullOrWhiteSpace(item.Company))
                    {
                        result.SerumSkipped++;
                        continue;
                    }
                    var serial = item.Serial.Trim();
                    var company = item.Company.Trim();
                    var formId = Nz(item.FormId, "1");
                    var level = Nz(item.Level, "1");
                    var sName = Nz(item.Name, serial);
                    var sType = Nz(item.Type, "N");
                    var sd = Nz(item.Sd, "2");
                    var desc = Nz(item.Description, "");
                    // The fallback is evaluated before Nz is called, so the current time is
                    // fetched for every item, even one that has a StartDate.
                    var start = Nz(item.StartDate, Facad.Facad.GetDateTimeNow());
                    var end = Nz(item.EndDate, "");
                    var isDefault = item.Default ? "True" : "False";

                    var sharedExists = Facad.Facad.IsSerumControlByCompany(serial, company, formId);
                    var inLab = Facad.Facad.IsSerumControlInLab(lab, serial, company, formId);

                    // Existing in both layers is skipped unless overwriting. If the shared record
                    // is missing but the lab registration exists, only the shared insert runs.
                    if (sharedExists && inLab && !overwriteExisting)
                    {
                        result.SerumSkipped++;
                        continue;
                    }

                    var testPayload = BuildTestPayloadFromDto(item.Tests);

                    // If the shared insert fails, the lab step is skipped, because the
                    // registration would have no shared record.
                    if (!sharedExists)
                    {
                        if (Facad.Facad.SerumControlInsert(serial, level, sName, company, sType, "", "", sd, "False", testPayload, formId, desc))
                        {
                            result.SerumInserted++;
                        }
                        else
                        {
                            result.SerumFailed++;
                            continue;
                        }
                    }

                    if (!inLab)
                    {
                        if (Facad.Facad.SerumControlInLabInsert(serial, company, level, start, end, isDefault, testPayload, formId, desc))
                        {
                            // Hub fields are written only after the lab insert or update succeeds.
                            // Their own failures are swallowed, so the item still counts as a
                            // success.
                            ApplyInLabHubFields(lab, serial, company, item);
                            result.SerumInserted++;
                        }
                        else
                            result.SerumFailed++;
                    }
                    else if (overwriteExisting)
                    {
                        // Serial and company are passed twice, before the test payload.
                        if (Facad.Facad.SerumControlInLabUpdate(serial, company, level, start, end, isDefault, formId, desc,
                            serial, company, testPayload))
                        {
                            ApplyInLabHubFields(lab, serial, company, item);
                            result.SerumUpdated++;
                        }
                        else
                            result.SerumFailed++;
                    }
                }
                catch
                {
                    result.SerumFailed++;
                }
            }
            return result;
        }

        private static void ApplyInLabHubFields(string lab, string serial, string company, WebSerumDto item)
        {
            if (item == null)
                return;
            // Adds a SET clause only for fields that carry a value. If none do, no SQL runs.
            var sets = new List<string>();
            var st = (item.State ?? "").Trim();
            // Only these three states are written, matched ignoring case and stored as received
            // after trimming. Any other value leaves the column unchanged.
            if (string.Equals(st, "Active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(st, "Stopped", StringComparison.OrdinalIgnoreCase)
                || string.Equals(st, "Added", StringComparison.OrdinalIgnoreCase))
                sets.Add("SerumControlInLab_State=N'" + st.Replace("'", "''") + "'");
            if (!string.IsNullOrWhiteSpace(item.AddedByUserId))
                sets.Add("SerumControlInLab_AddedByUserId=N'" + item.AddedByUserId.Trim().Replace("'", "''") + "'");
            if (!string.IsNullOrWhiteSpace(item.AddedByName))
                sets.Add("SerumControlInLab_AddedByName=N'" + item.AddedByName.Trim().Replace("'", "''") + "'");
            // TRY_CONVERT gives NULL for text that does not parse as datetime2, so an unreadable
            // timestamp clears the column instead of failing the statement.
            if (!string.IsNullOrWhiteSpace(item.AddedAt))
                sets.Add("SerumControlInLab_AddedAt=TRY_CONVERT(datetime2, N'" + item.AddedAt.Trim().Replace("'", "''") + "')");
            if (sets.Count == 0)
                return;
            try
            {
                // Every value has its single quotes doubled so it stays inside its N'...' literal.
                // Exceptions are swallowed.
                DLSQLC.DLSQLC.ExecuteSql(
                    "UPDATE SerumControlInLab SET " + string.Join(", ", sets) +
                    " WHERE SerumControlInLab_LabCode=N'" + (lab ?? "").Replace("'", "''") +
                    "' AND SerumControlInLab_Serial=N'" + (serial ?? "").Replace("'", "''") +
                    "' AND SerumControlInLab_Company=N'" + (company ?? "").Replace("'", "''") + "'");
            }
            catch { }
        }

        /// <summary>
        /// Each test becomes one row of 11 pipe-joined fields. Example: TestCode "GLU", Target
        /// "1/5", Active true, Order 0 at index 0 gives "GLU|||1.5||||||True|0".
        /// </summary>
        private static string[] BuildTestPayloadFromDto(IList<WebSerumTestDto> tests)
        {
            if (tests == null || tests.Count == 0)
                return new string[0];

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<string>(tests.Count);
            for (var i = 0; i < tests.Count; i++)
            {
                // A null entry becomes an empty DTO; it has no test code, so it is skipped on the
                // next check.
                var t = tests[i] ?? new WebSerumTestDto();
                var testCode = Nz(t.TestCode, "");
                var metude = Nz(t.Metude, "");
                if (string.IsNullOrWhiteSpace(testCode)) continue;
                // Duplicates are keyed on test code and method, ignoring case, and only the first
                // occurrence is kept.
                var key = testCode + "\u001F" + metude;
                if (!seen.Add(key)) continue;
                // A non-positive Order falls back to the entry's index in the input list, and
                // skipped entries still use up their index.
                var order = t.Order > 0 ? t.Order.ToString() : i.ToString();
                rows.Add(string.Join("|",
                    testCode,
                    metude,
                    Nz(t.Unit, ""),
                    Nz(t.Target, "").Replace("/", "."),
                    Nz(t.Min, "").Replace("/", "."),
                    Nz(t.Max, "").Replace("/", "."),
                    Nz(t.Sd2, "").Replace("/", "."),
                    Nz(t.Cv, "").Replace("/", "."),
                    Nz(t.Bias, "").Replace("/", "."),
                    t.Active ? "True" : "False",
                    order));
            }
            return rows.ToArray();
        }

        private static string ResolveStation(WebInstrumentDto item, string lab)
        {
            // An explicit station wins. Without one, the work group name is looked up as a code in
            // this lab, and a failed or blank lookup gives "".
            var station = Nz(item.Station, "");
            if (!string.IsNullOrWhiteSpace(station))
                return station;
            if (!string.IsNullOrWhiteSpace(item.WorkGroupName))
            {
                try
                {
                    var code = Facad.Facad.workgroupGetCodebyName(item.WorkGroupName.Trim(), lab);
                    if (!string.IsNullOrWhiteSpace(code))
                        return code.Trim();
                }
                catch { }
            }
            return "";
        }

        private static string PreserveIfEmpty(string incoming, string code, string lab, string column)
        {
            if (!string.IsNullOrWhiteSpace(incoming))
                return incoming;
            try
            {
                // Reads the first local row of the instrument and returns that column's trimmed
                // value when it is non-blank. Otherwise the incoming value, or "", is returned.
                var local = Facad.Facad.InstrumentGetKhastListByCode(code, lab);
                if (local != null && local.Tables.Count > 0 && local.Tables[0].Rows.Count > 0
                    && local.Tables[0].Columns.Contains(column))
                {
                    var cur = Convert.ToString(local.Tables[0].Rows[0][column]);
                    if (!string.IsNullOrWhiteSpace(cur)) return cur.Trim();
                }
            }
            catch { }
            return incoming ?? "";
        }

        private static string SafeLab()
        {
            try
            {
                // If the lab code read throws or is blank, this fixed code is used instead.
                var lab = Facad.Facad.GetLabCode();
                if (!string.IsNullOrWhiteSpace(lab)) return lab;
            }
            catch { }
            return "1004";
        }

        private static string Nz(string value, string fallback = "")
        {
            // Whitespace-only input counts as missing. A present value is trimmed, while the
            // fallback is returned exactly as given.
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return fallback;
        }
    }
}

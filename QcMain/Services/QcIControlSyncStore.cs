/*
 * Writes instrument controls pulled from the server into the local database, and removes local
 * controls the server no longer lists. UpsertFromHub routes each item by its entity kind: programs
 * go to a path that also rewrites their level lines, and simple controls go to a plain row path.
 * Both paths skip items with no code, no instrument code or another lab's code, and add their
 * inserts, updates, skips and failures to a shared SyncPersistResult. RemoveMissingOnServer checks
 * the complete server list against the current lab's local codes and deletes what is missing,
 * together with its snapshot row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Facad;
using DLSQLC;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// همگام‌سازی کنترل دستگاه/برنامهٔ کنترل از سرور به پایگاه دستگاه.
    /// برنامهٔ کنترل = IControlProgram؛ کنترل ساده = IControl.
    /// </summary>
    public sealed class QcIControlSyncStore
    {
        public SyncPersistResult UpsertFromHub(WebInstrumentControlDto item, bool forceUpdate, SyncPersistResult counts = null)
        {
            // Passing the same counts object across many calls adds up totals for a whole sync
            // run; without one, a fresh result is started.
            SyncPersistResult result = counts ?? new SyncPersistResult();
            // A null item or a blank code is counted as skipped before sync write mode is touched.
            if (item == null || string.IsNullOrWhiteSpace(item.Code))
            {
                result.IControlsSkipped++;
                return result;
            }

            // Sync write mode stays on only while this item is written; the finally block turns it
            // off even if an insert or update throws.
            Facad.Facad.SetSyncWriteMode(true);
            try
            {
                // IsProgram on the entity kind picks the target: IControlProgram with its levels,
                // or the simple IControl row.
                if (QcIControlSyncSnapshotStore.IsProgram(item.EntityKind))
                    UpsertProgram(item, forceUpdate, result);
                else
                    UpsertLegacy(item, forceUpdate, result);
            }
            finally
            {
                Facad.Facad.SetSyncWriteMode(false);
            }

            return result;
        }

        /// <summary>حذف کنترل‌های محلی که دیگر در فهرست سرور نیستند.</summary>
        public string RemoveMissingOnServer(
            IList<WebInstrumentControlDto> hubItems,
            int serverRowCount,
            SyncPersistResult into)
        {
            SyncPersistResult result = into ?? new SyncPersistResult();
            // A null list or a negative row count means the server answer could not be read, so a
            // message is returned and nothing is deleted; a null return at the end means the
            // removal pass ran.
            if (hubItems == null || serverRowCount < 0)
                return "پاسخ سرور برای کنترل دستگاه فهرست نبود؛ هیچ کنترلی حذف نشد.";
            // The list must hold exactly as many items as the server says it sent. For example, 12
            // reported rows but 11 items returns a message instead of deleting a control that may
            // only be absent from a short answer.
            if (hubItems.Count != serverRowCount)
                return "تعداد کنترل‌های سرور با فهرست هم‌خوان نیست؛ حذفی انجام نشد.";

            // Keys are "P|" or "L|" plus the normalized code, compared without case. A program and
            // a simple control sharing a code stay distinct, and "ab1" on the server matches local
            // "AB1".
            HashSet<string> serverCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (WebInstrumentControlDto item in hubItems)
            {
                // Items without a code cannot protect any local row, so they are left out of the
                // set.
                if (item == null || string.IsNullOrWhiteSpace(item.Code))
                    continue;
                string prefix = QcIControlSyncSnapshotStore.IsProgram(item.EntityKind)
                    ? "P"
                    : "L";
                serverCodes.Add(prefix + "|" + Normalize(item.Code));
            }

            Facad.Facad.SetSyncWriteMode(true);
            try
            {
                // Only codes of the current lab are loaded, so controls of other labs are never
                // deletion candidates.
                List<LocalKey> locals = LoadLocalKeys();
                foreach (LocalKey local in locals)
                {
                    if (serverCodes.Contains(local.Key))
                        continue;

                    // An exception from the delete call leaves deleted false, so it counts as a
                    // failure instead of ending the loop.
                    bool deleted = false;
                    try
                    {
                        if (local.IsProgram)
                            deleted = Facad.Facad.IControlProgramDelete(local.Code);
                        else
                            deleted = Facad.Facad.IControlDelete(local.Code);
                    }
                    catch
                    {
                    }

                    if (deleted)
                    {
                        result.IControlsDeleted++;
                        // The snapshot row is dropped only after the local delete succeeded, under
                        // the table name matching the control's kind.
                        QcIControlSyncSnapshotStore.Delete(local.IsProgram ? "IControlProgram" : "IControl", local.Code);
                    }
                    else
                        result.IControlsFailed++;
                }
            }
            finally
            {
                Facad.Facad.SetSyncWriteMode(false);
            }

            return null;
        }

        /// <summary>
        /// Writes one control program and its levels. When the program already exists,
        /// overwriteExisting decides between updating it and counting it as skipped.
        /// </summary>
        private void UpsertProgram(WebInstrumentControlDto item, bool overwriteExisting, SyncPersistResult result)
        {
            string code = Normalize(item.Code);
            string deviceCode = Normalize(item.InstrumentCode);
            string lab = SafeLab();
            if (code.Length == 0 || deviceCode.Length == 0)
            {
                result.IControlsSkipped++;
                return;
            }
            // A blank lab code on the item counts as the current lab; see SameLab.
            if (!SameLab(item.LabCode, lab))
            {
                result.IControlsSkipped++;
                return;
            }

            bool exists = false;
            // If the existence check throws, exists stays false and an insert is tried.
            try
            {
                exists = Facad.Facad.IsIControlProgram(code);
            }
            catch
            {
            }
            if (exists && !overwriteExisting)
            {
                result.IControlsSkipped++;
                return;
            }

            // The name falls back to the control kind and then to the code; for example, a blank
            // name with kind "Daily" stores "Daily".
            string name = Nz(item.Name);
            if (name.Length == 0)
                name = Nz(item.ControlKind);
            if (name.Length == 0)
                name = code;
            string kind = Nz(item.ControlKind);
            string interval = Nz(item.Interval);
            string executor = Nz(item.Executor);
            string active = NormalizeActive(item.Active);
            string note = Nz(item.Note);
            // A missing order is stored as "0", formatted with invariant culture.
            string order = (item.Order ?? 0).ToString(CultureInfo.InvariantCulture);

            bool ok;
            if (!exists)
                ok = Facad.Facad.IControlProgramInsert(code, deviceCode, name, kind, interval, executor, active, note, order);
            else
                ok = Facad.Facad.IControlProgramUpdate(code, deviceCode, name, kind, interval, executor, active, note, order, code);

            // When the header write fails, the levels are not touched and the item counts as
            // failed.
            if (!ok)
            {
                result.IControlsFailed++;
                return;
            }

            // Each non-blank level becomes "level|active", with the level trimmed and active
            // normalized to "1" or "0"; for example, " L2 " with active "no" gives "L2|0".
            List<string> lines = new List<string>();
            if (item.Levels != null)
            {
                foreach (WebInstrumentControlLevelDto lv in item.Levels)
                {
                    if (lv == null || string.IsNullOrWhiteSpace(lv.Level))
                        continue;
                    lines.Add(lv.Level.Trim() + "|" + NormalizeActive(lv.Active));
                }
            }
            try
            {
                // This is called even when the list is empty. A throw here is ignored, so the item
                // is still counted as inserted or updated on the strength of the header write
                // alone.
                Facad.Facad.IControlProgramReplaceLevels(code, lines, "1");
            }
            catch
            {
            }

            if (exists)
                result.IControlsUpdated++;
            else
                result.IControlsInserted++;
        }

        /// <summary>
        /// Uses the same guards and skip rules as UpsertProgram, but a simple control keeps a
        /// single Level column and has no level lines to replace.
        /// </summary>
        private void UpsertLegacy(WebInstrumentControlDto item, bool overwriteExisting, SyncPersistResult result)
        {
            string code = Normalize(item.Code);
            string deviceCode = Normalize(item.InstrumentCode);
            string lab = SafeLab();
            if (code.Length == 0 || deviceCode.Length == 0)
            {
                result.IControlsSkipped++;
                return;
            }
            if (!SameLab(item.LabCode, lab))
            {
                result.IControlsSkipped++;
                return;
            }

            bool exists = false;
            try
            {
                exists = Facad.Facad.IsIControl(code);
            }
            catch
            {
            }
            if (exists && !overwriteExisting)
            {
                result.IControlsSkipped++;
                return;
            }

            string controlKind = Nz(item.ControlKind);
            string level = Nz(item.Level);
            string interval = Nz(item.Interval);
            string executor = Nz(item.Executor);
            string active = NormalizeActive(item.Active);
            string note = Nz(item.Note);
            string order = (item.Order ?? 0).ToString(CultureInfo.InvariantCulture);

            bool ok;
            if (!exists)
                ok = Facad.Facad.IControlinsert(code, deviceCode, controlKind, level, interval, executor, active, note, order);
            else
                ok = Facad.Facad.IControlUpdate(code, deviceCode, controlKind, level, interval, executor, active, note, order, code);

            if (ok)
            {
                if (exists)
                    result.IControlsUpdated++;
                else
                    result.IControlsInserted++;
            }
            else
                result.IControlsFailed++;
        }

        /// <summary>
        /// Collects the current lab's program and simple control codes, each tagged "P|" or "L|" to
        /// match the server key set. Each query has its own try, so a failed program query still
        /// returns the simple controls. If both fail, the list is empty and nothing is deleted.
        /// </summary>
        private static List<LocalKey> LoadLocalKeys()
        {
            List<LocalKey> keys = new List<LocalKey>();
            string lab = SafeLab();
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect(
                    "SELECT IControlProgram_Code AS Code FROM IControlProgram WHERE IControlProgram_LabCode=N'" + Esc(lab) + "'");
                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        string code = Normalize(Convert.ToString(row["Code"]));
                        if (code.Length > 0)
                            keys.Add(new LocalKey { Code = code, IsProgram = true, Key = "P|" + code });
                    }
                }
            }
            catch
            {
            }
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect(
                    "SELECT IControl_Code AS Code FROM IControl WHERE IControl_LabCode=N'" + Esc(lab) + "'");
                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        string code = Normalize(Convert.ToString(row["Code"]));
                        if (code.Length > 0)
                            keys.Add(new LocalKey { Code = code, IsProgram = false, Key = "L|" + code });
                    }
                }
            }
            catch
            {
            }
            return keys;
        }

        private static bool SameLab(string rowLab, string lab)
        {
            // A row without a lab code is accepted for any lab.
            if (string.IsNullOrWhiteSpace(rowLab))
                return true;
            return string.Equals(Normalize(rowLab), Normalize(lab), StringComparison.OrdinalIgnoreCase);
        }

        private static string SafeLab()
        {
            try
            {
                // If the lab code cannot be read, "" is used: then only items with a blank lab
                // pass SameLab, and only rows whose lab code equals N'' are loaded for removal.
                return Normalize(Facad.Facad.GetLabCode());
            }
            catch
            {
                return "";
            }
        }

        private static string Normalize(string v)
        {
            // Null becomes "" before NormalizeCode, so every caller gets a non-null string and can
            // test Length.
            return QcInstrumentVisibility.NormalizeCode(v ?? "");
        }

        private static string NormalizeActive(string active)
        {
            // The input is trimmed first. Then "1", "true" and "yes" (the English words in any
            // case) and the Persian literal shown map to "1". Blank or null also yields "1", so a
            // missing flag means active. Anything else, such as "0" or "no", yields "0".
            string a = Nz(active);
            if (a == "1" || a.Equals("true", StringComparison.OrdinalIgnoreCase) || a == "فعال" || a.Equals("yes", StringComparison.OrdinalIgnoreCase))
                return "1";
            if (a.Length == 0)
                return "1";
            return "0";
        }

        private static string Nz(string v)
        {
            return v != null ? v.Trim() : "";
        }

        private static string Esc(string v)
        {
            // Doubling single quotes lets the value sit inside the N'...' literal; null becomes
            // "".
            return (v ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Key holds the same prefix-and-code form as the server set, so one Contains call decides
        /// whether the row survives.
        /// </summary>
        private sealed class LocalKey
        {
            public string Code;
            public bool IsProgram;
            public string Key;
        }
    }
}

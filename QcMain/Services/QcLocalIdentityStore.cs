/*
 * Copies roles, personnel/users and I-Worker grants received from the server into the local
 * database through the static Facad API, and counts the outcome of each row in a
 * SyncPersistResult. Each public Persist method turns Facad's sync write mode on, hands off to its
 * private Core method, and turns the mode off in a finally block, so the mode is cleared even when
 * the core throws. Passing one SyncPersistResult as into to several calls lets all their counts
 * add up in one object. Exceptions on a single row are caught and counted, so one bad row does not
 * stop the rest. Codes and lab values are compared through NormalizeCode, which maps Persian and
 * Arabic-Indic digits to ASCII and collapses different numeric spellings to one form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Facad;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// Persists roles, users and I-Workers received from the server into the
    /// local database through Facad:
    ///   personelInsert, RoleInsert/RoleUpdate,
    ///   UserInsert/UserUpdate, IWorkerinsert/IWorkerUpdate/IWorkerDelete.
    /// </summary>
    public class QcLocalIdentityStore
    {
        /// <summary>
        /// The finally block makes sure SetSyncWriteMode(false) runs whether PersistRolesCore
        /// returns or throws.
        /// </summary>
        public SyncPersistResult PersistRoles(IEnumerable<WebRoleDto> roles, SyncPersistResult into = null)
        {
            Facad.Facad.SetSyncWriteMode(true);
            try { return PersistRolesCore(roles, into); }
            finally { Facad.Facad.SetSyncWriteMode(false); }
        }
        /// <summary>
        /// Two lists work together here: personels gives each person's identity and password, and
        /// userInRoles gives the role ids keyed by national code.
        /// </summary>
        public SyncPersistResult PersistUsers(IEnumerable<WebPersonelDto> personels, IEnumerable<WebUserInRoleDto> userInRoles, SyncPersistResult into = null)
        {
            Facad.Facad.SetSyncWriteMode(true);
            try { return PersistUsersCore(personels, userInRoles, into); }
            finally { Facad.Facad.SetSyncWriteMode(false); }
        }
        /// <summary>
        /// Same sync-mode wrapper as the other Persist methods, around PersistIWorkersCore.
        /// </summary>
        public SyncPersistResult PersistIWorkers(IEnumerable<WebIWorkerDto> workers, SyncPersistResult into = null)
        {
            Facad.Facad.SetSyncWriteMode(true);
            try { return PersistIWorkersCore(workers, into); }
            finally { Facad.Facad.SetSyncWriteMode(false); }
        }

        /// <summary>
        /// Deletes local I-Worker rows whose normalised code is not in the list
        /// received from the server for this laboratory.
        ///
        /// When the server reported rows (serverRowCount &gt; 0), an empty list or
        /// a list holding no rows for this laboratory aborts without deleting.
        /// Codes are compared in normalised form so integer, decimal and
        /// stringified forms all match the same local row.
        ///
        /// Returns "" on success, otherwise a human-readable reason no deletion
        /// was carried out.
        /// </summary>
        public string RemoveIWorkersMissingOnServer(IList<WebIWorkerDto> workers, int serverRowCount, SyncPersistResult into)
        {
            var r = into ?? new SyncPersistResult();
            var lab = SafeLab();

            var fetched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // When serverRowCount is 0, fetched stays empty and the guards below are skipped, so
            // every local row with a non-blank code gets deleted.
            if (serverRowCount > 0)
            {
                if (workers == null || workers.Count == 0)
                    return "پاسخ سرور برای کاربران آموزش\u200Cدیده قابل خواندن نبود؛ هیچ کاربری حذف نشد.";

                // Restrict consideration to this laboratory
                foreach (var w in workers)
                {
                    if (w == null || string.IsNullOrWhiteSpace(w.Code)) continue;
                    if (!SameLab(w.LabCode, lab)) continue;
                    // Codes are stored in normalised form, so "012", "12.0" and "۱۲" all become
                    // "12" and match one local row.
                    fetched.Add(NormalizeCode(w.Code));
                }
                // Every entry was blank or belonged to another lab; treating that as the full
                // server list would delete every local row.
                if (fetched.Count == 0)
                    return "کاربران آموزش\u200Cدیده دریافتی از سرور مربوط به آزمایشگاه دیگری بود؛ هیچ کاربری حذف نشد.";
            }

            DataSet localSet = null;
            try { localSet = Facad.Facad.IWorkerGetCodesByLab(); } catch { }
            // A failed or table-less read aborts the removal, while a table with zero rows goes on
            // and simply deletes nothing.
            if (localSet == null || localSet.Tables.Count == 0)
                return "فهرست کاربران آموزش\u200Cدیده محلی خوانده نشد؛ هیچ کاربری حذف نشد.";

            // Write mode is switched on only around the delete loop, after all the early returns.
            Facad.Facad.SetSyncWriteMode(true);
            try
            {
                foreach (DataRow row in localSet.Tables[0].Rows)
                {
                    // CellInvariant formats numbers without culture, so a decimal cell 12.00m
                    // reads as "12.00", which NormalizeCode then turns into "12".
                    var localCode = NormalizeCode(CellInvariant(row, "IWorker_Code"));
                    if (localCode.Length == 0) continue;            // cannot target a blank code
                    if (fetched.Contains(localCode)) continue;      // present on server — leave alone

                    bool deleted = false;
                    // A throw counts the same as a false return: one added to WorkersFailed.
                    try { deleted = Facad.Facad.IWorkerDelete(localCode); } catch { }
                    if (deleted) r.WorkersDeleted++;
                    else r.WorkersFailed++;
                }
            }
            finally { Facad.Facad.SetSyncWriteMode(false); }
            // An empty string means the removal ran, even if some deletes failed; those show up
            // only in WorkersFailed.
            return "";
        }
        // ------------------------------------------------------------------
        private SyncPersistResult PersistRolesCore(IEnumerable<WebRoleDto> roles, SyncPersistResult into)
        {
            var r = into ?? new SyncPersistResult();
            // A null list returns the result unchanged, with no lab lookup.
            if (roles == null) return r;
            var lab = SafeLab();

            foreach (var role in roles)
            {
                try
                {
                    if (role == null || string.IsNullOrWhiteSpace(role.RoleId) || string.IsNullOrWhiteSpace(role.Name)) { r.RolesFailed++; continue; }
                    // A role whose LabCode names another lab is skipped without touching any
                    // counter, while a blank LabCode or "0" is accepted for every lab. This check
                    // compares trimmed text only, not NormalizeCode forms.
                    if (!string.IsNullOrWhiteSpace(role.LabCode)
                        && !string.Equals(role.LabCode.Trim(), lab, StringComparison.OrdinalIgnoreCase)
                        && role.LabCode.Trim() != "0") continue;

                    var id = role.RoleId.Trim();
                    var name = role.Name.Trim();
                    // Permissions are stored as comma-separated text, with "0" when there are
                    // none.
                    var perms = BuildPermissionCsv(role.PermissionIds);

                    bool exists = false;
                    // If IsRole throws, the role is treated as new and RoleInsert is tried.
                    try { exists = Facad.Facad.IsRole(id); } catch { }
                    bool ok = !exists ? Facad.Facad.RoleInsert(id, name, perms) : Facad.Facad.RoleUpdate(id, name, perms);
                    if (ok) { if (exists) r.RolesUpdated++; else r.RolesInserted++; }
                    else r.RolesFailed++;
                }
                catch { r.RolesFailed++; }
            }
            return r;
        }

        private SyncPersistResult PersistUsersCore(IEnumerable<WebPersonelDto> personels, IEnumerable<WebUserInRoleDto> userInRoles, SyncPersistResult into)
        {
            var r = into ?? new SyncPersistResult();
            if (personels == null) return r;
            var lab = SafeLab();
            // The role map is built once, filtered to this lab, before the people are walked.
            var rolesByUser = BuildUserRoleMap(userInRoles, lab);

            foreach (var p in personels)
            {
                try
                {
                    if (p == null || string.IsNullOrWhiteSpace(p.MeliCode)) { r.UsersSkipped++; continue; }
                    var national = p.MeliCode.Trim();
                    // A blank first name falls back to the national code, and so does a blank
                    // mobile below.
                    var first = Nz(p.FirstName, national);
                    var last = Nz(p.LastName, "");
                    var mobile = string.IsNullOrWhiteSpace(p.Mobile) ? national : p.Mobile.Trim();
                    var webPassword = (p.Password ?? "").Trim();

                    // This result is ignored and runs for each row that has a national code, even
                    // rows later skipped for having no password or no roles.
                    try { Facad.Facad.personelInsert(first, last, national, lab, mobile, webPassword); } catch { }

                    var roleIds = ResolveRoleIds(national, rolesByUser);

                    string existingId, existingPw;
                    bool exists = TryReadLocalUser(national, lab, out existingId, out existingPw);

                    // A password from the server wins; otherwise the stored local password is
                    // reused. A new user with no server password therefore ends up skipped.
                    var password = !string.IsNullOrWhiteSpace(webPassword) ? webPassword : existingPw;
                    if (string.IsNullOrWhiteSpace(password)) { r.UsersSkipped++; continue; }
                    // With no local id, one is derived from the national code and mobile, so the
                    // same inputs always give the same id.
                    if (string.IsNullOrWhiteSpace(existingId)) existingId = GenerateUserID(national, mobile);
                    // A user with no role rows for this lab is skipped rather than written without
                    // roles.
                    if (roleIds == null || roleIds.Length == 0) { r.UsersSkipped++; continue; }

                    // The three flags are always passed as "true", "false", "false"; UserUpdate
                    // also gets lab and national again as its last two arguments.
                    bool ok = !exists
                        ? Facad.Facad.UserInsert(existingId, national, lab, password, "true", "false", "false", roleIds)
                        : Facad.Facad.UserUpdate(existingId, national, lab, password, "true", "false", "false", roleIds, lab, national);

                    if (ok) { if (exists) r.UsersUpdated++; else r.UsersInserted++; }
                    else r.UsersFailed++;
                }
                catch { r.UsersFailed++; }
            }
            return r;
        }

        private SyncPersistResult PersistIWorkersCore(IEnumerable<WebIWorkerDto> workers, SyncPersistResult into)
        {
            var r = into ?? new SyncPersistResult();
            if (workers == null) return r;
            var lab = SafeLab();

            foreach (var w in workers)
            {
                try
                {
                    if (w == null || string.IsNullOrWhiteSpace(w.Code)
                        || string.IsNullOrWhiteSpace(w.InstrumentCode)
                        || string.IsNullOrWhiteSpace(w.PersonelCode)) { r.WorkersSkipped++; continue; }
                    // SameLab treats a blank LabCode as this lab, and a mismatched row is skipped
                    // without being counted.
                    if (!SameLab(w.LabCode, lab)) continue;

                    // Code and instrument are normalised, but the personnel code is only trimmed.
                    var code = NormalizeCode(w.Code);
                    var instr = NormalizeCode(w.InstrumentCode);
                    var persCode = w.PersonelCode.Trim();
                    // Limit to 50 characters to fit the column.
                    var isMaster = string.IsNullOrWhiteSpace(w.IsMaster)
                        ? "کاربر آموزش دیده"
                        : w.IsMaster.Trim();
                    if (isMaster.Length > 50) isMaster = isMaster.Substring(0, 50);
                    // Placeholder dates such as "/" or "null" become empty strings.
                    var start = NormalizeDate(w.StartDate);
                    var end = NormalizeDate(w.EndDate);

                    bool exists = false;
                    // If IsIWorker throws, the row is treated as new and an insert is tried.
                    try { exists = Facad.Facad.IsIWorker(code, lab); } catch { }

                    bool ok = !exists
                        ? Facad.Facad.IWorkerinsert(code, instr, persCode, isMaster, start, end)
                        : Facad.Facad.IWorkerUpdate(code, instr, persCode, isMaster, start, end, code);

                    if (ok)
                    {
                        // Remove any leftover deleted-marker so the re-added grant is live.
                        try { Facad.Facad.IWorkerClearDeletedFlag(code); } catch { }
                        if (exists) r.WorkersUpdated++; else r.WorkersInserted++;
                    }
                    else r.WorkersFailed++;
                }
                catch { r.WorkersFailed++; }
            }
            return r;
        }

        /// <summary>
        /// Returns the distinct role ids for the national code, or an empty array when there are
        /// none, which makes PersistUsersCore skip that user.
        /// </summary>
        private static string[] ResolveRoleIds(string meli, Dictionary<string, List<string>> rolesByUser)
        {
            List<string> ids;
            if (rolesByUser != null && rolesByUser.TryGetValue(meli, out ids) && ids != null && ids.Count > 0)
                return ids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return Array.Empty<string>();
        }

        private static string[] EnsureFallbackRoleIds()
        {
            try
            {
                var ds = Facad.Facad.RoleGetKhasListByName("مدیر سیستم");
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    var id = Convert.ToString(ds.Tables[0].Rows[0]["Role_id"]);
                    if (!string.IsNullOrWhiteSpace(id)) return new[] { id.Trim() };
                }
            }
            catch { }
            try
            {
                var id = Facad.Facad.RoleGetNextCode("1");
                if (!Facad.Facad.IsRole(id)) Facad.Facad.RoleInsert(id, "مدیر سیستم", "0");
                return new[] { id };
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Groups role ids by trimmed UserName, ignoring case, using the same lab filter as roles.
        /// For example, rows (U1,R1), (u1,r1) and (U1,R2) give U1 → [R1, R2].
        /// </summary>
        private static Dictionary<string, List<string>> BuildUserRoleMap(IEnumerable<WebUserInRoleDto> rows, string lab)
        {
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (rows == null) return map;
            foreach (var row in rows)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.UserName) || string.IsNullOrWhiteSpace(row.RoleId)) continue;
                if (!string.IsNullOrWhiteSpace(row.LabCode)
                    && !string.Equals(row.LabCode.Trim(), lab, StringComparison.OrdinalIgnoreCase)
                    && row.LabCode.Trim() != "0") continue;
                var national = row.UserName.Trim();
                List<string> list;
                if (!map.TryGetValue(national, out list)) { list = new List<string>(); map[national] = list; }
                var rid = row.RoleId.Trim();
                if (!list.Any(x => string.Equals(x, rid, StringComparison.OrdinalIgnoreCase))) list.Add(rid);
            }
            return map;
        }

        /// <summary>
        /// Returns true when any row is found, even if the id or password column is missing, in
        /// which case those outputs stay "". A throw returns false, and the caller then treats the
        /// user as new.
        /// </summary>
        private static bool TryReadLocalUser(string meli, string lab, out string userId, out string password)
        {
            userId = ""; password = "";
            try
            {
                var ds = Facad.Facad.UserGetKhasList(meli);
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return false;
                var row = ds.Tables[0].Rows[0];
                if (ds.Tables[0].Columns.Contains("User_Id")) userId = Convert.ToString(row["User_Id"]) ?? "";
                if (ds.Tables[0].Columns.Contains("User_Password")) password = Convert.ToString(row["User_Password"]) ?? "";
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// For example, [" 3", "3", null, "5"] gives "3,5"; null input or only blank entries give
        /// "0".
        /// </summary>
        private static string BuildPermissionCsv(IEnumerable<string> permissionIds)
        {
            if (permissionIds == null) return "0";
            var ids = permissionIds
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return ids.Length == 0 ? "0" : string.Join(",", ids);
        }

        /// <summary>
        /// Takes the first 16 uppercase hex characters of the SHA-256 of national code plus mobile,
        /// which is the first 8 bytes of the hash.
        /// </summary>
        private static string GenerateUserID(string nationalCode, string mobile)
        {
            string combined = nationalCode + mobile;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
            }
        }

        /// <summary>
        /// Parses with NumberStyles.Any in the invariant culture, so "1,000" becomes "1000" and
        /// "0012" becomes "12". Text that does not parse, such as "A12", is returned after digit
        /// mapping only.
        /// </summary>
        private static string NormalizeCode(string value)
        {
            var s = ToAsciiDigits((value ?? "").Trim());
            if (s.Length == 0) return "";
            decimal n;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out n))
                return n.ToString("0", CultureInfo.InvariantCulture);
            return s;
        }

        /// <summary>
        /// Returns "" when the column is missing or the cell holds DBNull. Formattable values are
        /// rendered without the current culture, so decimal separators stay ".".
        /// </summary>
        private static string CellInvariant(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column)) return "";
            var value = row[column];
            if (value == null || value == DBNull.Value) return "";
            var fmt = value as IFormattable;
            if (fmt != null) return fmt.ToString(null, CultureInfo.InvariantCulture) ?? "";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// A blank a matches any lab. Otherwise the normalised forms are compared, for example
        /// "01004" matches "1004", with plain trimmed text as a last check.
        /// </summary>
        private static bool SameLab(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a)) return true;
            var na = NormalizeCode(a);
            var nb = NormalizeCode(b);
            if (na.Length > 0 && nb.Length > 0 && string.Equals(na, nb, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty, "/", "//" and "null" mean no date; any other value is trimmed and cut to 50
        /// characters.
        /// </summary>
        private static string NormalizeDate(string value)
        {
            var s = Nz(value, "");
            if (s.Length == 0 || s == "/" || s == "//" || s == "null") return "";
            if (s.Length > 50) s = s.Substring(0, 50);
            return s;
        }

        private static string ToAsciiDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
                else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the configured lab code, or the fixed "1004" when GetLabCode throws or gives a
        /// blank value.
        /// </summary>
        private static string SafeLab()
        {
            try { var l = Facad.Facad.GetLabCode(); if (!string.IsNullOrWhiteSpace(l)) return l; } catch { }
            return "1004";
        }

        /// <summary>
        /// Returns the trimmed value, or fallback untrimmed when the value is null or whitespace.
        /// </summary>
        private static string Nz(string value, string fallback = "")
        {
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
        }
}
}

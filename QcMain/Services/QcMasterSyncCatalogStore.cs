/*
 * Keeps the last content hash and row count pulled from the hub per lab, entity and scope in the
 * QcMasterSyncCatalog table, so callers can compare a hub hash with the stored one. Matches reads
 * through GetHash; Save and SaveAll upsert; InvalidateEntity removes every scope of an entity so
 * its next comparison fails. Database errors are swallowed: reads then return null or false, and
 * writes do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QcMain.Services
{
    /// <summary>Last-synced content hash per (EntityKey, ScopeKey), local lab DB.</summary>
    public static class QcMasterSyncCatalogStore
    {
        /// <summary>
        /// Returns null both when no row exists and when the query fails. A null scope is looked up
        /// as the empty scope.
        /// </summary>
        public static string GetHash(string labCode, string entity, string scopeKey)
        {
            try
            {
                var ds = DLSQLC.DLSQLC.sqlselect(
                    "SELECT ContentHash FROM QcMasterSyncCatalog WHERE LabCode=N'" + Esc(labCode) +
                    "' AND EntityKey=N'" + Esc(entity) + "' AND ScopeKey=N'" + Esc(scopeKey ?? "") + "'");
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    return null;
                return Convert.ToString(ds.Tables[0].Rows[0]["ContentHash"]);
            }
            catch
            {
                return null;
            }
        }

        public static void Save(string labCode, string entity, string scopeKey, string contentHash, long rowCount)
        {
            // A blank lab, entity or hash means nothing is written. Hashes are stored trimmed and
            // lower-cased, so ' AB12 ' becomes ab12.
            if (string.IsNullOrWhiteSpace(labCode) || string.IsNullOrWhiteSpace(entity)) return;
            if (string.IsNullOrWhiteSpace(contentHash))
                return;

            var scope = scopeKey ?? "";
            var hash = contentHash.Trim().ToLowerInvariant();
            // One batch either updates the existing row, refreshing PulledAt, or inserts a new
            // one; the insert leaves PulledAt to the table.
            var sql =
                "IF EXISTS (SELECT 1 FROM QcMasterSyncCatalog WHERE LabCode=N'" + Esc(labCode) +
                "' AND EntityKey=N'" + Esc(entity) + "' AND ScopeKey=N'" + Esc(scope) + "') " +
                "UPDATE QcMasterSyncCatalog SET ContentHash=N'" + Esc(hash) + "', EntityRowCount=" +
                rowCount.ToString(CultureInfo.InvariantCulture) + ", PulledAt=SYSUTCDATETIME() " +
                "WHERE LabCode=N'" + Esc(labCode) + "' AND EntityKey=N'" + Esc(entity) + "' AND ScopeKey=N'" + Esc(scope) + "'; " +
                "ELSE INSERT INTO QcMasterSyncCatalog (EntityKey, ScopeKey, LabCode, ContentHash, EntityRowCount) VALUES (" +
                "N'" + Esc(entity) + "',N'" + Esc(scope) + "',N'" + Esc(labCode) + "',N'" + Esc(hash) + "'," +
                rowCount.ToString(CultureInfo.InvariantCulture) + ")";
            try
            {
                DLSQLC.DLSQLC.ExecuteSql(sql);
            }
            catch
            {
                // best-effort
            }
        }

        public static void SaveAll(string labCode, IEnumerable<CatalogHashEntry> entries)
        {
            if (entries == null) return;
            foreach (var entry in entries)
            {
                if (entry != null)
                    Save(labCode, entry.Entity, entry.ScopeKey, entry.ContentHash, entry.RowCount);
            }
        }

        public static bool Matches(string labCode, string entity, string scopeKey, string hubHash)
        {
            // The comparison ignores case and surrounding spaces. A missing stored hash never
            // matches, so a failed read counts as a mismatch.
            if (string.IsNullOrWhiteSpace(hubHash)) return false;
            var local = GetHash(labCode, entity, scopeKey ?? "");
            if (string.IsNullOrWhiteSpace(local)) return false;
            return string.Equals(local.Trim(), hubHash.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static void InvalidateEntity(string labCode, string entity)
        {
            if (string.IsNullOrWhiteSpace(labCode) || string.IsNullOrWhiteSpace(entity)) return;
            try
            {
                DLSQLC.DLSQLC.ExecuteSql(
                    "DELETE FROM QcMasterSyncCatalog WHERE LabCode=N'" + Esc(labCode) +
                    "' AND EntityKey=N'" + Esc(entity) + "'");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Doubles single quotes for the N'...' literals above, and turns null into an empty
        /// string.
        /// </summary>
        private static string Esc(string s) => (s ?? "").Replace("'", "''");
    }

    public sealed class CatalogHashEntry
    {
        public string Entity { get; set; }
        public string ScopeKey { get; set; }
        public string ContentHash { get; set; }
        public long RowCount { get; set; }
    }
}

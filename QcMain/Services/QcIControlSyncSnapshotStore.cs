/*
 * Computes a SHA-256 fingerprint of an instrument-control DTO and keeps one fingerprint per
 * (EntityKind, Code) in the QcIControlSyncSnapshot table. A caller can compare a fresh
 * ComputeContentHash result against GetHash to see whether a control changed, then call Save after
 * writing it or Delete after removing it. HasPendingEventLog and CancelPendingEventLog find or
 * retire EventLog rows still at status '0' for the same control. All SQL is built by string
 * concatenation, with Esc doubling quotes. Database errors are swallowed and come back as null,
 * false or a silent no-op.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DLSQLC;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>جدول QcIControlSyncSnapshot — هم-خوانی سرور↔دستگاه</summary>
    public static class QcIControlSyncSnapshotStore
    {
        /// <summary>
        /// Builds one pipe-terminated string from trimmed fields, appends the sorted levels, and
        /// returns the SHA-256 as 64 lowercase hex characters. LabCode is not part of the string,
        /// so a change only to LabCode leaves the hash unchanged. A null item returns an empty
        /// string.
        /// </summary>
        public static string ComputeContentHash(WebInstrumentControlDto item)
        {
            if (item == null)
                return "";
            StringBuilder sb = new StringBuilder(256);
            sb.Append(Nz(item.EntityKind)).Append('|');
            sb.Append(Nz(item.Code)).Append('|');
            sb.Append(Nz(item.InstrumentCode)).Append('|');
            sb.Append(Nz(item.Name)).Append('|');
            sb.Append(Nz(item.ControlKind)).Append('|');
            sb.Append(Nz(item.Level)).Append('|');
            sb.Append(Nz(item.Interval)).Append('|');
            sb.Append(Nz(item.Executor)).Append('|');
            sb.Append(Nz(item.Active)).Append('|');
            sb.Append(Nz(item.Note)).Append('|');
            // A null Order and an Order of 0 both give "0", so they hash the same.
            sb.Append((item.Order ?? 0).ToString(CultureInfo.InvariantCulture)).Append('|');
            if (item.Levels != null)
            {
                List<string> parts = new List<string>();
                foreach (WebInstrumentControlLevelDto lv in item.Levels)
                {
                    // Levels that are null or blank are dropped, so they never affect the hash.
                    if (lv == null || string.IsNullOrWhiteSpace(lv.Level))
                        continue;
                    parts.Add(Nz(lv.Level) + ";" + Nz(lv.Active));
                }
                // Sorting makes the hash independent of the order the server sends levels in. For
                // example, levels L2 and L1 (both active "1") always end the string as
                // "L1;1|L2;1|".
                parts.Sort(StringComparer.Ordinal);
                foreach (string p in parts)
                    sb.Append(p).Append('|');
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                // "x2" writes two lowercase hex digits per byte, so the 32-byte digest becomes 64
                // characters.
                for (int i = 0; i < hash.Length; i++)
                    hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Returns null both when no snapshot row exists and when the query fails, so a caller
        /// cannot tell the two cases apart. The keys are escaped but not trimmed here.
        /// </summary>
        public static string GetHash(string entityKind, string code)
        {
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect(
                    "SELECT ContentHash FROM QcIControlSyncSnapshot WHERE EntityKind=N'" + Esc(entityKind) +
                    "' AND Code=N'" + Esc(code) + "'");
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    return null;
                return Convert.ToString(ds.Tables[0].Rows[0]["ContentHash"]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Acts as an upsert through IF EXISTS. The UPDATE branch refreshes PulledAt with
        /// SYSUTCDATETIME(), while the INSERT branch does not set PulledAt. A null hash is stored
        /// as an empty string, and a blank key makes the call do nothing.
        /// </summary>
        public static void Save(string entityKind, string code, string contentHash)
        {
            if (string.IsNullOrWhiteSpace(entityKind) || string.IsNullOrWhiteSpace(code))
                return;
            string h = Nz(contentHash);
            string sql =
                "IF EXISTS (SELECT 1 FROM QcIControlSyncSnapshot WHERE EntityKind=N'" + Esc(entityKind) +
                "' AND Code=N'" + Esc(code) + "') " +
                "UPDATE QcIControlSyncSnapshot SET ContentHash=N'" + Esc(h) +
                "', PulledAt=SYSUTCDATETIME() WHERE EntityKind=N'" + Esc(entityKind) +
                "' AND Code=N'" + Esc(code) + "'; ELSE " +
                "INSERT INTO QcIControlSyncSnapshot (EntityKind, Code, ContentHash) VALUES (N'" +
                Esc(entityKind) + "',N'" + Esc(code) + "',N'" + Esc(h) + "')";
            try
            {
                DLSQLC.DLSQLC.ExecuteSql(sql);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the snapshot row for one key. A blank key, or a failed statement, leaves the
        /// table unchanged without any signal.
        /// </summary>
        public static void Delete(string entityKind, string code)
        {
            if (string.IsNullOrWhiteSpace(entityKind) || string.IsNullOrWhiteSpace(code))
                return;
            try
            {
                DLSQLC.DLSQLC.ExecuteSql(
                    "DELETE FROM QcIControlSyncSnapshot WHERE EntityKind=N'" + Esc(entityKind) +
                    "' AND Code=N'" + Esc(code) + "'");
            }
            catch
            {
            }
        }

        /// <summary>EventLog کنترل دستگاه هنوز ارسال‌نشده — پُل نباید آن را بازنویسی کند.</summary>
        public static bool HasPendingEventLog(string entityKind, string code)
        {
            // A blank code returns false at once. Any entityKind that IsProgram rejects, including
            // null, is checked against the IControl table name.
            if (string.IsNullOrWhiteSpace(code))
                return false;
            string c = Esc(code);
            string sql;
            if (IsProgram(entityKind))
            {
                // Program controls have pending rows in two tables: the program itself and its
                // levels, whose keys hold ProgramCode. Doubled quotes in the C# literal become
                // single quotes in SQL. For example, code C1 yields the pattern
                // %IControlProgram_Code = N'C1'%.
                sql =
                    "SELECT TOP 1 EventlogId FROM EventLog WHERE EventStatus='0' AND (" +
                    "(EventTableName=N'IControlProgram' AND EventColumnKey LIKE N'%IControlProgram_Code = N''" + c + "''%') OR " +
                    "(EventTableName=N'IControlProgramLevel' AND EventColumnKey LIKE N'%IControlProgramLevel_ProgramCode = N''" + c + "''%'))";
            }
            else
            {
                sql =
                    "SELECT TOP 1 EventlogId FROM EventLog WHERE EventStatus='0' AND EventTableName=N'IControl' " +
                    "AND EventColumnKey LIKE N'%IControl_Code = N''" + c + "''%'";
            }
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect(sql);
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
            }
            catch
            {
                // A failed query reads as "nothing pending".
                return false;
            }
        }

        /// <summary>
        /// Uses the same filters as HasPendingEventLog. It moves matching status-'0' rows to status
        /// 8, so HasPendingEventLog stops finding them afterwards.
        /// </summary>
        public static void CancelPendingEventLog(string entityKind, string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return;
            string c = Esc(code);
            string sql;
            if (IsProgram(entityKind))
            {
                sql =
                    "UPDATE EventLog SET EventStatus=8 WHERE EventStatus='0' AND (" +
                    "(EventTableName=N'IControlProgram' AND EventColumnKey LIKE N'%IControlProgram_Code = N''" + c + "''%') OR " +
                    "(EventTableName=N'IControlProgramLevel' AND EventColumnKey LIKE N'%IControlProgramLevel_ProgramCode = N''" + c + "''%'))";
            }
            else
            {
                sql =
                    "UPDATE EventLog SET EventStatus=8 WHERE EventStatus='0' AND EventTableName=N'IControl' " +
                    "AND EventColumnKey LIKE N'%IControl_Code = N''" + c + "''%'";
            }
            try
            {
                DLSQLC.DLSQLC.ExecuteSql(sql);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only "IControlProgram" or "Program", in any letter case, count as program kinds.
        /// Anything else, null included, is treated as a plain IControl.
        /// </summary>
        public static bool IsProgram(string entityKind)
        {
            return string.Equals(entityKind, "IControlProgram", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(entityKind, "Program", StringComparison.OrdinalIgnoreCase);
        }

        private static string Nz(string v)
        {
            return v != null ? v.Trim() : "";
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside an N'...' literal. For example, O'Neil
        /// becomes O''Neil.
        /// </summary>
        private static string Esc(string v)
        {
            return (v ?? "").Replace("'", "''");
        }
    }
}

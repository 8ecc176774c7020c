/*
 * Reads the pending EventLog queue for the IControl, IControlProgram and IControlProgramLevel
 * tables and turns each event into an upsert or delete item. It sends the whole batch in one
 * lab-sync call through the web client, then writes a status back to every event it handled.
 * Insert and update events reread the current local row, while delete events use key/value pairs
 * parsed from the stored key clause. Program level changes are sent as a full replacement:
 * AppendProgramLevelReplace emits every local level, plus deletes for hub levels that are no
 * longer local. A HashSet keeps that replacement to once per program per push. Status 1 means sent
 * and 8 means skipped or invalid; events whose local read fails stay pending for a later push.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// صف EventLog جداول دست‌نخورده (IControl / IControlProgram / IControlProgramLevel) را با
    /// همان PUT lab-sync (client-data) ارسال می‌کند. Replace سطوح برنامه با دادهٔ Facad.
    /// </summary>
    public sealed class QcIControlPushService
    {
        /// <summary>
        /// Accepts only identifier-shaped names: a letter or underscore, then letters, digits or
        /// underscores. Names containing spaces, brackets or dots are rejected before they are
        /// concatenated into SQL text.
        /// </summary>
        private static readonly Regex SafeName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        /// <summary>
        /// Pulls name='value' pairs out of a stored key clause, allowing optional brackets and an N
        /// prefix; group 2 keeps doubled quotes, which ParseKeyClause collapses. Example:
        /// "[IControl_Code] = N'A''B'" yields IControl_Code → A'B.
        /// </summary>
        private static readonly Regex KeyPair =
            new Regex(@"\[?(\w+)\]?\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.Compiled);

        private readonly LordetroWebApiClient _client;

        public QcIControlPushService(LordetroWebApiClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<LabSyncPushResult> PushPendingAsync(IList<WebInstrumentControlDto> hubControls = null)
        {
            var outcome = new LabSyncPushResult { Ok = true };
            // The token check comes before the queue is read, so without a web login no event
            // status is changed.
            if (_client == null || !_client.HasToken)
            {
                outcome.Ok = false;
                outcome.Error = "ورود وب برای ارسال کنترل دستگاه انجام نشده است.";
                return outcome;
            }

            DataTable pending;
            try
            {
                // Ordering by EventlogId processes events in logged order, so the first event
                // touching a program triggers its level replacement and later events for that
                // program ride on it.
                pending = DLSQLC.DLSQLC
                    .sqlselect("SELECT * FROM EventLog WHERE EventStatus='0' AND EventTableName IN (N'IControl', N'IControlProgram', N'IControlProgramLevel') ORDER BY EventlogId")
                    .Tables[0];
            }
            catch (Exception ex)
            {
                outcome.Ok = false;
                outcome.Error = "خواندن صف ارسال کنترل دستگاه ناموفق بود. " + ex.Message;
                return outcome;
            }

            // An empty queue returns Ok with Attempted still false.
            if (pending == null || pending.Rows.Count == 0)
                return outcome;

            outcome.Attempted = true;

            string labCode = "";
            try
            {
                // If the lab code cannot be read, it stays empty and is still written into the
                // generated level rows.
                labCode = Facad.Facad.GetLabCode();
            }
            catch
            {
            }

            labCode = (labCode ?? "").Trim();

            IList<WebInstrumentControlDto> hub = hubControls;
            if (hub == null)
            {
                try
                {
                    // If the hub fetch fails, the list is empty, so the push sends local levels as
                    // upserts but generates no server-side level deletes.
                    hub = QcSyncService.MapInstrumentControls(await _client.GetInstrumentControlsAsync().ConfigureAwait(false));
                }
                catch
                {
                    hub = new List<WebInstrumentControlDto>();
                }
            }

            // appliedIds and appliedTables are parallel lists: index i in both describes the same
            // event, and they are read together after the server replies.
            var items = new List<object>();
            var appliedIds = new List<long>();
            var appliedTables = new List<string>();

            // Holds program codes whose levels are already queued for replacement in this push,
            // compared case-insensitively.
            var programs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int invalidSkipped = 0;

            foreach (DataRow row in pending.Rows)
            {
                var tableEvent = Convert.ToString(row["EventTableName"]);
                var command = Convert.ToString(row["EventCommandIndex"]);
                var keyClause = Convert.ToString(row["EventColumnKey"]);
                long eventLogId = 0;
                // An unparseable or non-positive id leaves the row untouched, so it stays at
                // status 0.
                long.TryParse(Convert.ToString(row["EventlogId"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out eventLogId);
                if (eventLogId <= 0)
                    continue;

                // Rows with a non-identifier table name are skipped without a status change.
                if (!SafeName.IsMatch(tableEvent ?? ""))
                    continue;

                var canon = CanonicalTable(tableEvent);
                var keys = ParseKeyClause(keyClause);

                if (string.Equals(canon, "IControlProgramLevel", StringComparison.OrdinalIgnoreCase))
                {
                    // A level event is keyed only by its program code, because the whole level set
                    // of that program is resent regardless of which level changed.
                    var pcode = Lookup(keys, "IControlProgramLevel_ProgramCode");
                    if (pcode.Length == 0)
                    {
                        MarkStatus(eventLogId, 8);
                        invalidSkipped++;
                        continue;
                    }

                    // A repeated program code adds no items; the event is still recorded as
                    // applied, so its status follows the batch result.
                    if (!programs.Add(pcode))
                    {
                        appliedIds.Add(eventLogId);
                        appliedTables.Add(canon);
                        continue;
                    }

                    if (!AppendProgramLevelReplace(items, labCode, pcode, hub))
                    {
                        programs.Remove(pcode); // levels unread: the event stays pending for the next push
                        continue;
                    }
                    appliedIds.Add(eventLogId);
                    appliedTables.Add(canon);
                    continue;
                }

                // Insert and update both send the current local row with command "u". The server
                // upserts the row's latest state, not whatever the event originally recorded.
                if (command == "i" || command == "u")
                {
                    DataRow localRow;
                    try
                    {
                        localRow = SelectLocalRow(canon, keyClause);
                    }
                    catch (InvalidOperationException)
                    {
                        continue; // read failed: the event stays pending
                    }
                    // The row no longer exists locally, so there is nothing to send; the event is
                    // marked 8.
                    if (localRow == null)
                    {
                        MarkStatus(eventLogId, 8);
                        invalidSkipped++;
                        continue;
                    }

                    items.Add(new
                    {
                        eventLogId,
                        eventTableName = canon,
                        commandIndex = "u",
                        columns = RowValues(localRow),
                        keys = (Dictionary<string, string>)null
                    });
                    appliedIds.Add(eventLogId);
                    appliedTables.Add(canon);

                    // برنامهٔ تازه/ویرایش‌شده: سطوح آن را هم بفرست (سطوح قبلی حذف + جایگزین).
                    if (string.Equals(canon, "IControlProgram", StringComparison.OrdinalIgnoreCase))
                    {
                        // Adding the code to programs stops a later level event of the same
                        // program from queueing a second replacement; those events are marked
                        // applied instead.
                        var pc = Cell(localRow, "IControlProgram_Code");
                        if (pc.Length > 0 && programs.Add(pc) && !AppendProgramLevelReplace(items, labCode, pc, hub))
                            programs.Remove(pc); // levels unread: a pending level event of this program is not marked sent
                    }
                    continue;
                }

                if (command == "d")
                {
                    // A delete without parseable keys cannot identify a server row, so it is
                    // marked invalid.
                    if (keys.Count == 0)
                    {
                        MarkStatus(eventLogId, 8);
                        invalidSkipped++;
                        continue;
                    }

                    items.Add(new
                    {
                        eventLogId,
                        eventTableName = canon,
                        commandIndex = "d",
                        columns = (Dictionary<string, string>)null,
                        keys
                    });
                    appliedIds.Add(eventLogId);
                    appliedTables.Add(canon);
                    continue;
                }

                // Any command index other than i, u or d falls through to here and is marked
                // invalid.
                MarkStatus(eventLogId, 8);
                invalidSkipped++;
            }

            outcome.Skipped += invalidSkipped;

            if (items.Count == 0 && appliedIds.Count == 0)
                return outcome;

            // Applied events can exist without items when a program has no local levels and no hub
            // levels. Those events are marked sent without calling the server.
            if (items.Count == 0)
            {
                foreach (var eid in appliedIds)
                {
                    MarkStatus(eid, 1);
                    outcome.Sent++;
                }

                return outcome;
            }

            try
            {
                var data = await _client.SendLabSyncClientDataAsync(items).ConfigureAwait(false);
                // The success flag is accepted in either casing. A Result value, when present,
                // must be exactly "1" or the whole batch counts as failed and nothing is marked.
                var okFlag = data != null &&
                             (data.Value<bool?>("Success") == true || data.Value<bool?>("success") == true);
                var res = Tok(data, "Result", "result");
                if (!okFlag || (!string.IsNullOrEmpty(res) && res != "1"))
                {
                    var err = Tok(data, "Error", "error");
                    outcome.Ok = false;
                    outcome.Error = string.IsNullOrWhiteSpace(err) ? "ارسال کنترل دستگاه به سرور ناموفق بود." : err;
                    return outcome;
                }

                // The server may list EventLogIds it skipped; those get status 8 instead of 1.
                // Synthetic level items carry id 0 and never match, because only ids above 0 are
                // collected.
                var skippedToken = data?["Skipped"] ?? data?["skipped"];
                var skippedIds = new HashSet<long>();
                if (skippedToken is JArray skipArr)
                {
                    foreach (var sk in skipArr)
                    {
                        var eid = sk.Value<long?>("EventLogId") ?? sk.Value<long?>("eventLogId") ?? 0;
                        if (eid > 0) skippedIds.Add(eid);
                    }
                }

                for (int i = 0; i < appliedIds.Count; i++)
                {
                    var eid = appliedIds[i];
                    var tbl = appliedTables[i];
                    if (skippedIds.Contains(eid))
                    {
                        MarkStatus(eid, 8);
                        outcome.Skipped++;
                    }
                    else
                    {
                        MarkStatus(eid, 1);
                        outcome.Sent++;
                        // Sent events are also counted per table, with anything other than the two
                        // program tables counted as IControl.
                        if (string.Equals(tbl, "IControlProgram", StringComparison.OrdinalIgnoreCase))
                            outcome.IControlProgramSent++;
                        else if (string.Equals(tbl, "IControlProgramLevel", StringComparison.OrdinalIgnoreCase))
                            outcome.IControlProgramLevelSent++;
                        else
                            outcome.IControlSent++;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception no event is marked, so all of them stay pending and are retried
                // by the next push.
                outcome.Ok = false;
                outcome.Error = "ارسال کنترل دستگاه به سرور ناموفق بود. " + ex.Message;
                return outcome;
            }

            return outcome;
        }

        /// <summary>سطوح برنامه: snapshot از Facad؛ سطوح hub که محلی نیستند برای حذف سمت سرور.</summary>
        private static bool AppendProgramLevelReplace(
            List<object> items,
            string labCode,
            string programCode,
            IList<WebInstrumentControlDto> hub)
        {
            // Returns false only when the local levels cannot be read, which lets the caller leave
            // the event pending. It returns true otherwise, even when it added no items.
            var localLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            DataSet ds = null;
            try
            {
                ds = Facad.Facad.IControlProgramGetLevels(programCode);
            }
            catch
            {
                return false;
            }

            if (ds != null && ds.Tables.Count > 0)
            {
                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    // Rows without a level value are ignored, and a missing Active value defaults
                    // to "1".
                    var level = Cell(r, "IControlProgramLevel_Level");
                    if (level.Length == 0) continue;
                    localLevels.Add(level);
                    var active = Cell(r, "IControlProgramLevel_Active");
                    if (active.Length == 0) active = "1";

                    // Each local level becomes an upsert with eventLogId 0, so it is not tied to
                    // any queued event's status.
                    items.Add(new
                    {
                        eventLogId = (long)0,
                        eventTableName = "IControlProgramLevel",
                        commandIndex = "u",
                        columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["IControlProgramLevel_ProgramCode"] = programCode,
                            ["IControlProgramLevel_LabCode"] = labCode,
                            ["IControlProgramLevel_Level"] = level,
                            ["IControlProgramLevel_Active"] = active
                        },
                        keys = (Dictionary<string, string>)null
                    });
                }
            }
            else
                return false; // sqlselect swallows errors: a failed read has no table, and no server level is deleted

            // With no hub list, only upserts are produced and no server level is deleted.
            if (hub == null) return true;

            // Only the first hub entry that is a program with the same trimmed code is used,
            // because every path inside the loop returns.
            foreach (var inst in hub)
            {
                if (inst == null) continue;
                if (!QcIControlSyncSnapshotStore.IsProgram(inst.EntityKind)) continue;
                if (!string.Equals(Nz(inst.Code), programCode, StringComparison.OrdinalIgnoreCase)) continue;

                if (inst.Levels == null) return true;
                foreach (var lv in inst.Levels)
                {
                    if (lv == null) continue;
                    if (string.IsNullOrWhiteSpace(lv.Level)) continue;
                    var lvl = lv.Level.Trim();
                    // Hub levels missing locally become deletes. Example: the hub has levels 1, 2
                    // and 3 and local has 1 and 2, which gives upserts for 1 and 2 and a delete
                    // for 3.
                    if (localLevels.Contains(lvl)) continue;
                    items.Add(new
                    {
                        eventLogId = (long)0,
                        eventTableName = "IControlProgramLevel",
                        commandIndex = "d",
                        columns = (Dictionary<string, string>)null,
                        keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["IControlProgramLevel_ProgramCode"] = programCode,
                            ["IControlProgramLevel_LabCode"] = labCode,
                            ["IControlProgramLevel_Level"] = lvl
                        }
                    });
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// The queue query yields only the three table names, so the names are normalized to one
        /// casing. Any name other than the two program tables maps to IControl.
        /// </summary>
        private static string CanonicalTable(string name)
        {
            if (string.Equals(name, "IControlProgramLevel", StringComparison.OrdinalIgnoreCase))
                return "IControlProgramLevel";
            if (string.Equals(name, "IControlProgram", StringComparison.OrdinalIgnoreCase))
                return "IControlProgram";
            return "IControl";
        }

        /// <summary>
        /// Errors are swallowed, so a failed update leaves the previous status in place and the
        /// event may be sent again.
        /// </summary>
        private static void MarkStatus(long eventLogId, int status)
        {
            try
            {
                DLSQLC.DLSQLC.ExecuteSql(
                    "UPDATE EventLog SET EventStatus=" + status.ToString(CultureInfo.InvariantCulture) +
                    " WHERE EventlogId=" + eventLogId.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for an unusable table name, an empty clause or no matching row. It throws
        /// InvalidOperationException, carrying DLSQLC's error text, when the read comes back
        /// without a table. A "Where" prefix is added when the stored clause lacks one.
        /// </summary>
        private static DataRow SelectLocalRow(string table, string where)
        {
            if (!SafeName.IsMatch(table ?? "") || string.IsNullOrWhiteSpace(where))
                return null;
            var w = where.Trim();
            if (!w.StartsWith("Where", StringComparison.OrdinalIgnoreCase) &&
                !w.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase))
                w = "Where " + w;

            // sqlselect swallows errors: a failed read has no table and is not a missing row.
            var ds = DLSQLC.DLSQLC.sqlselect("SELECT * FROM " + table + " " + w);
            if (ds == null || ds.Tables.Count == 0)
                throw new InvalidOperationException(DLSQLC.DLSQLC.ErrorHandle());
            if (ds.Tables[0].Rows.Count == 0)
                return null;
            // Only the first matching row is used.
            return ds.Tables[0].Rows[0];
        }

        /// <summary>
        /// Binary columns are left out and nulls become empty strings. Dates use a fixed ISO-style
        /// format with milliseconds, bools become True/False, and numbers use invariant culture, so
        /// 3.5 is always "3.5" even where the local culture uses a comma.
        /// </summary>
        private static Dictionary<string, string> RowValues(DataRow row)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn c in row.Table.Columns)
            {
                if (c.DataType == typeof(byte[])) continue;
                var o = row[c];
                if (o == null || o == DBNull.Value)
                {
                    d[c.ColumnName] = "";
                    continue;
                }

                if (o is DateTime dt)
                    d[c.ColumnName] = dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                else if (o is bool b)
                    d[c.ColumnName] = b ? "True" : "False";
                else if (o is IFormattable numf)
                    d[c.ColumnName] = numf.ToString(null, CultureInfo.InvariantCulture);
                else
                    d[c.ColumnName] = o.ToString();
            }

            return d;
        }

        /// <summary>
        /// An empty or null clause gives an empty dictionary, and a repeated name keeps the last
        /// value found.
        /// </summary>
        private static Dictionary<string, string> ParseKeyClause(string where)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(where))
                return d;

            foreach (Match m in KeyPair.Matches(where))
                d[m.Groups[1].Value] = m.Groups[2].Value.Replace("''", "'");

            return d;
        }

        private static string Lookup(Dictionary<string, string> keys, string name)
        {
            if (keys == null) return "";
            // Missing keys and null values both come back as an empty string, with surrounding
            // whitespace trimmed.
            return keys.TryGetValue(name, out var v) ? Nz(v) : "";
        }

        private static string Cell(DataRow row, string col)
        {
            // A missing column or null row gives an empty string instead of throwing, so optional
            // columns can be read safely.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(col))
                return "";

            var o = row[col];
            if (o == null || o == DBNull.Value)
                return "";

            if (o is IFormattable f)
                return (f.ToString(null, CultureInfo.InvariantCulture) ?? "").Trim();

            return Convert.ToString(o, CultureInfo.InvariantCulture).Trim();
        }

        private static string Nz(string v)
        {
            return v == null ? "" : v.Trim();
        }

        /// <summary>
        /// Returns the text of the first listed property that is present and not JSON null, or an
        /// empty string when none is.
        /// </summary>
        private static string Tok(JToken data, params string[] names)
        {
            if (data == null) return "";
            foreach (var n in names)
            {
                var v = data[n];
                if (v != null && v.Type != JTokenType.Null)
                    return v.ToString();
            }

            return "";
        }
    }
}

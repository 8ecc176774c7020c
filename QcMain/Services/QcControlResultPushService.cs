/*
 * Pushes pending control/QC result edits from the local EventLog queue to the hub, then marks each
 * queue row as synced or skipped. PushPendingAsync reads rows with EventStatus 0 for the listed
 * result tables. TryPack turns each row into either an upsert item that carries the current local
 * row, or a delete item that carries keys parsed from the stored WHERE text. The items are sorted
 * by table layer and sent in chunks of 400 through SendChunkAsync. Each chunk's reply sets the new
 * status of its rows and updates the counters in the shared LabSyncPushResult. The first failed
 * chunk ends the run, and later rows stay at status 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DLSQLC;
using Newtonsoft.Json.Linq;
using QcMain.Models;

namespace QcMain.Services
{
    public sealed class QcControlResultPushService
    {
        /// <summary>
        /// Maximum number of items per hub request, so 401 packed items go out as one request of
        /// 400 and one of 1.
        /// </summary>
        private const int ChunkSize = 400;

        /// <summary>
        /// Guards table names that are concatenated into SQL: a letter or underscore followed by
        /// letters, digits or underscores, so names with spaces, brackets or dots fail.
        /// </summary>
        private static readonly Regex SafeName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);
        /// <summary>
        /// Matches one col = 'value' pair, with optional square brackets around the column and an
        /// optional N prefix. Group 2 keeps doubled quotes as written, so [Code] = N'a''b' yields
        /// Code and a''b.
        /// </summary>
        private static readonly Regex KeyPair = new Regex(@"\[?(\w+)\]?\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.Compiled);

        /// <summary>Every control/QC result table pushed to the hub.</summary>
        private static readonly string[] ResultTables =
        {
            "QCBiochemistry", "QCBioTest",
            "PercisionSetting", "Percision", "PercisionValue",
            "tbrittinSetting", "tbrittin", "tbrittinValue", "TBRStatus",
            "QCBilirubinometer", "QCBilirubinometerSetting", "QCBilirubinometerValue",
            "QCESRReader", "QCESRReaderSetting", "QCESRReaderValue",
            "QCCentrifiug", "QCCentrifiugSetting", "QCCentrifiugValue",
            "QCDistilledWater", "QCSSAQual", "QCSampler", "QCSamplerSetting", "QCSamplerValue"
        };

        /// <summary>
        /// Set once by the constructor, which rejects null, and used only for the send in
        /// SendChunkAsync.
        /// </summary>
        private readonly LordetroWebApiClient _client;

        public QcControlResultPushService(LordetroWebApiClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Returns true when at least one status-0 event exists for any result table. Any exception
        /// yields false, so a failed query looks the same as an empty queue.
        /// </summary>
        public static bool HasAnyPendingEventLog()
        {
            try
            {
                var ds = DLSQLC.DLSQLC.sqlselect(
                    "SELECT TOP 1 EventlogId FROM EventLog WHERE EventStatus='0' AND EventTableName IN (" +
                    SqlInList(ResultTables) + ")");
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns Ok true with Attempted false when nothing is pending. On the first failure Ok
        /// and Error are set, and rows already marked before that failure keep their new status.
        /// </summary>
        public async Task<LabSyncPushResult> PushPendingAsync()
        {
            // Contract: a pending local edit (EventStatus = 0) is written on the hub
            // before its EventStatus flips to 1 (synced) or 8 (skipped).
            var outcome = new LabSyncPushResult { Ok = true };
            // Without a token nothing is read or marked, so the queue stays intact for a later
            // call.
            if (_client == null || !_client.HasToken)
            {
                outcome.Ok = false;
                outcome.Error = "ورود وب برای ارسال نتایج کنترل انجام نشده است.";
                return outcome;
            }

            DataTable pending;
            try
            {
                // Rows are read in EventlogId order, so items of equal rank keep that order after
                // the stable sort below.
                pending = DLSQLC.DLSQLC.sqlselect(
                    "SELECT * FROM EventLog WHERE EventStatus='0' AND EventTableName IN (" +
                    SqlInList(ResultTables) + ") ORDER BY EventlogId").Tables[0];
            }
            catch (Exception ex)
            {
                outcome.Ok = false;
                outcome.Error = "خواندن صف ارسال نتایج کنترل ناموفق بود. " + ex.Message;
                return outcome;
            }

            if (pending == null || pending.Rows.Count == 0)
                return outcome;

            outcome.Attempted = true;
            var packed = new List<PackedItem>();
            var unknownTable = 0;
            // Packing an upsert reads the local row, so a database error here aborts the whole run
            // before anything is sent.
            foreach (DataRow ev in pending.Rows)
            {
                PackedItem item;
                bool packedOk;
                try
                {
                    packedOk = TryPack(ev, out item);
                }
                catch (Exception ex)
                {
                    outcome.Ok = false;
                    outcome.Error = "خواندن صف ارسال نتایج کنترل ناموفق بود. " + ex.Message;
                    return outcome;
                }
                if (!packedOk)
                {
                    // Malformed/unknown event row — close it so it cannot retry forever.
                    long id;
                    // A row whose id does not parse to a positive number is counted as skipped but
                    // stays at status 0, so it is read again on each run.
                    long.TryParse(Convert.ToString(ev["EventlogId"]), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out id);
                    if (id > 0) MarkStatus(id, 8);
                    unknownTable++;
                    continue;
                }
                packed.Add(item);
            }
            outcome.Skipped += unknownTable;

            if (packed.Count == 0)
                return outcome;

            // Settings before their values, deletes before updates (a saved run deletes its rows, then writes them again).
            packed = packed.OrderBy(p => SortRank(p.Table, p.Op)).ThenBy(p => p.EventLogId).ToList();

            // Chunks are sent in order. When one fails the method returns at once, so later chunks
            // are neither sent nor marked.
            for (var offset = 0; offset < packed.Count; offset += ChunkSize)
            {
                var take = Math.Min(ChunkSize, packed.Count - offset);
                var chunk = packed.GetRange(offset, take);
                if (!await SendChunkAsync(chunk, outcome).ConfigureAwait(false))
                    return outcome;
            }

            return outcome;
        }

        /// <summary>
        /// Sends one chunk and, on success, marks every item in it. Returns false on any failure
        /// after writing Ok and Error into outcome.
        /// </summary>
        private async Task<bool> SendChunkAsync(List<PackedItem> chunk, LabSyncPushResult outcome)
        {
            var payload = new List<object>(chunk.Count);
            foreach (var item in chunk) payload.Add(item.Payload);

            try
            {
                JToken response = await _client.SendLabSyncClientDataAsync(payload).ConfigureAwait(false);

                // Both PascalCase and camelCase keys are checked. The reply fails when Success is
                // not true, or when a non-empty Result is anything other than 1; a missing Result
                // is accepted.
                var success = response != null &&
                              (response.Value<bool?>("Success") == true || response.Value<bool?>("success") == true);
                var result = Tok(response, "Result", "result");
                if (!success || (!string.IsNullOrEmpty(result) && result != "1"))
                {
                    var error = Tok(response, "Error", "error");
                    outcome.Ok = false;
                    outcome.Error = string.IsNullOrWhiteSpace(error)
                        ? "ارسال نتایج کنترل به سرور ناموفق بود."
                        : error;
                    return false;
                }

                // Items the hub lists as skipped are matched by EventLogId. Entries with a missing
                // or non-positive id are ignored, so their items get marked as sent.
                var skipped = response["Skipped"] ?? response["skipped"];
                var skippedIds = new HashSet<long>();
                var skippedArr = skipped as JArray;
                if (skippedArr != null)
                {
                    foreach (var s in skippedArr)
                    {
                        var eventLogId = s.Value<long?>("EventLogId") ?? s.Value<long?>("eventLogId") ?? 0;
                        if (eventLogId > 0)
                            skippedIds.Add(eventLogId);
                    }
                }

                // Every item not named in Skipped gets status 1, including items the reply does
                // not mention at all.
                foreach (var item in chunk)
                {
                    if (skippedIds.Contains(item.EventLogId))
                    {
                        MarkStatus(item.EventLogId, 8);
                        outcome.Skipped++;
                        continue;
                    }

                    MarkStatus(item.EventLogId, 1);
                    outcome.Sent++;
                    outcome.ControlResultSent++;
                    CountGroup(outcome, item.Table);
                    // SentKeys collects distinct labels in first-sent order; the Contains check
                    // keeps a label from being added twice across chunks.
                    if (!string.IsNullOrWhiteSpace(item.KeyLabel) &&
                        !outcome.SentKeys.Contains(item.KeyLabel))
                    {
                        outcome.SentKeys.Add(item.KeyLabel);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                outcome.Ok = false;
                outcome.Error = "ارسال نتایج کنترل به سرور ناموفق بود. " + ex.Message;
                return false;
            }
        }

        // ------------------------------------------------------------------
        // EventLog -> lab-sync client_data item
        // ------------------------------------------------------------------

        private static bool TryPack(DataRow ev, out PackedItem packed)
        {
            // Returns false when a row cannot be packed: a non-positive id, a table name failing
            // SafeName, an unknown command, an upsert whose local row is gone, or a delete whose
            // key text yields no pairs. The caller marks these rows with status 8.
            packed = null;
            var tableName = Convert.ToString(ev["EventTableName"]);
            var commandIndex = Convert.ToString(ev["EventCommandIndex"]);
            var filter = Convert.ToString(ev["EventColumnKey"]);
            long eventLogId = 0;
            long.TryParse(Convert.ToString(ev["EventlogId"]), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out eventLogId);
            if (eventLogId <= 0 || !SafeName.IsMatch(tableName ?? ""))
                return false;

            // The name is matched case-insensitively against the known list, so the hub receives
            // the listed spelling; names not on the list pass through unchanged.
            var table = CanonicalTable(tableName);
            var op = NormalizeOp(commandIndex);
            if (op == null) return false;

            // Inserts and updates both send the whole current local row, not the change itself, so
            // several events for one row each carry its latest state.
            if (op == "u")
            {
                var row = SelectLocalRow(table, filter);
                if (row == null) return false;
                var values = RowValues(row);
                packed = new PackedItem
                {
                    EventLogId = eventLogId,
                    Table = table,
                    Op = op,
                    KeyLabel = DescribeKey(table, values, null),
                    Payload = new
                    {
                        eventLogId,
                        table,
                        op = "u",
                        values,
                        keys = (Dictionary<string, string>)null
                    }
                };
                return true;
            }

            // A deleted row cannot be read back, so its keys come from the stored WHERE text
            // instead.
            var keys = ParseKeyClause(filter);
            if (keys.Count == 0) return false;
            packed = new PackedItem
            {
                EventLogId = eventLogId,
                Table = table,
                Op = "d",
                KeyLabel = DescribeKey(table, null, keys),
                Payload = new
                {
                    eventLogId,
                    table,
                    op = "d",
                    values = (Dictionary<string, string>)null,
                    keys
                }
            };
            return true;
        }

        /// <summary>
        /// Maps i, u and 1 to the upsert op u, and d to delete. Any other command, including an
        /// empty one, returns null and the event is closed as skipped.
        /// </summary>
        private static string NormalizeOp(string index)
        {
            var op = (index ?? "").Trim().ToLowerInvariant();
            if (op == "i" || op == "u" || op == "1") return "u";
            if (op == "d") return "d";
            return null;
        }

        private static string CanonicalTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            foreach (var known in ResultTables)
            {
                if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase))
                    return known;
            }
            return name;
        }

        /// <summary>Upserts order: settings (10) → results (20) → value rows (30).
        /// Deletes run first, in reverse so values go before their settings.</summary>
        private static int SortRank(string table, string op)
        {
            // For an upsert on QCSamplerValue the rank is 30; for a delete on it the rank is -30,
            // which sorts ahead of every other item.
            var layer = TableLayer(table);
            return string.Equals(op, "d", StringComparison.OrdinalIgnoreCase) ? -layer : layer;
        }

        private static int TableLayer(string table)
        {
            // Setting tables are checked first. QCBioTest, TBRStatus and tables ending in Value
            // form the innermost layer, and all others, such as QCBiochemistry or tbrittin, rank
            // 20.
            if (table.EndsWith("Setting", StringComparison.OrdinalIgnoreCase)) return 10;
            if (string.Equals(table, "QCBioTest", StringComparison.OrdinalIgnoreCase) ||
                table.EndsWith("Value", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(table, "TBRStatus", StringComparison.OrdinalIgnoreCase)) return 30;
            return 20;
        }

        private static void CountGroup(LabSyncPushResult outcome, string table)
        {
            // Exactly one group counter is raised per sent item. Tables outside the daily,
            // precision and t-test families, such as QCSampler or QCDistilledWater, count as
            // special.
            if (string.Equals(table, "QCBiochemistry", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(table, "QCBioTest", StringComparison.OrdinalIgnoreCase))
            {
                outcome.ControlResultDailySent++;
                return;
            }
            if (table.StartsWith("Percision", StringComparison.OrdinalIgnoreCase))
            {
                outcome.ControlResultPrecisionSent++;
                return;
            }
            if (table.StartsWith("tbrittin", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(table, "TBRStatus", StringComparison.OrdinalIgnoreCase))
            {
                outcome.ControlResultTTestSent++;
                return;
            }
            outcome.ControlResultSpecialSent++;
        }

        /// <summary>Human label only (e.g. QCBiochemistry ABC123 @ 2025-01-20).</summary>
        private static string DescribeKey(
            string table,
            Dictionary<string, string> values,
            Dictionary<string, string> keys)
        {
            // Pick tries the names in this order, so a row that holds both QCBio_Id and
            // QCBioTest_Id is labelled with QCBio_Id.
            var id = Pick(values, keys,
                "QCBio_Id", "QCBioTest_Id", "Percision_Code", "TBrittin_Code",
                "QCBilirubinometer_Id", "QCESRReader_Id", "QCCentrifiug_Id",
                "QCDistilledWater_Id", "QCSSAQual_Id", "QCSampler_Id",
                "PercisionValue_id", "TBrittinValue_Pcode");
            var date = Pick(values, keys,
                "QCBio_Date", "Percision_Date", "TBrittin_Date", "QCBilirubinometer_Date",
                "QCESRReader_Date", "QCCentrifiug_Date", "QCDistilledWater_Date",
                "QCSSAQual_Date", "QCSampler_Date");
            // With neither part the label is the bare table name; with one part it is the table
            // followed by that part alone.
            if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(date))
                return table ?? "";
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(date))
                return table + " " + id + " @ " + date;
            return table + " " + (string.IsNullOrWhiteSpace(id) ? date : id);
        }

        private static string Pick(
            Dictionary<string, string> values,
            Dictionary<string, string> keys,
            params string[] names)
        {
            // For each name, upsert values are checked before delete keys. Blank entries are
            // passed over, and the value found is trimmed.
            foreach (var n in names)
            {
                string v;
                if (values != null && values.TryGetValue(n, out v) && !string.IsNullOrWhiteSpace(v))
                    return v.Trim();
                if (keys != null && keys.TryGetValue(n, out v) && !string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }
            return "";
        }

        /// <summary>
        /// Status 1 means synced and 8 means skipped. A failed update is ignored, so that event
        /// stays at 0 and is pushed again on a later run.
        /// </summary>
        private static void MarkStatus(long eventLogId, int status)
        {
            try
            {
                DLSQLC.DLSQLC.ExecuteSql("UPDATE EventLog SET EventStatus=" +
                    status.ToString(CultureInfo.InvariantCulture) + " WHERE EventlogId=" +
                    eventLogId.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
                // Best effort.
            }
        }

        private static DataRow SelectLocalRow(string table, string where)
        {
            // The filter text is appended after the validated table name. A filter without a
            // leading Where gets one, so both stored forms work.
            if (!SafeName.IsMatch(table ?? "") || string.IsNullOrWhiteSpace(where))
                return null;

            var clause = where.Trim();
            if (!clause.StartsWith("Where", StringComparison.OrdinalIgnoreCase) &&
                !clause.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase))
            {
                clause = "Where " + clause;
            }

            // sqlselect swallows errors and returns an empty DataSet; a read that ran always has a table.
            var ds = DLSQLC.DLSQLC.sqlselect("SELECT * FROM " + table + " " + clause);
            // An empty DataSet marks a failed read. It is raised with ErrorHandle's text and
            // aborts PushPendingAsync, while a read that finds no row returns null and the event
            // is skipped.
            if (ds == null || ds.Tables.Count == 0)
                throw new InvalidOperationException(DLSQLC.DLSQLC.ErrorHandle());
            if (ds.Tables[0].Rows.Count == 0)
                return null;
            // When the filter matches several rows, only the first one is used.
            return ds.Tables[0].Rows[0];
        }

        private static Dictionary<string, string> RowValues(DataRow row)
        {
            // Builds a case-insensitive column-to-text map in invariant culture. Binary columns
            // are left out, nulls become empty strings, dates use yyyy-MM-ddTHH:mm:ss.fff and
            // booleans True or False, so 1.5 is written with a dot.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in row.Table.Columns)
            {
                if (column.DataType == typeof(byte[]))
                    continue;
                var value = row[column];
                if (value == null || value == DBNull.Value)
                    values[column.ColumnName] = "";
                else if (value is DateTime)
                    values[column.ColumnName] =
                        ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                else if (value is bool)
                    values[column.ColumnName] = (bool)value ? "True" : "False";
                else
                {
                    var formattable = value as IFormattable;
                    values[column.ColumnName] = formattable != null
                        ? formattable.ToString(null, CultureInfo.InvariantCulture)
                        : value.ToString();
                }
            }
            return values;
        }

        /// <summary>Parses a WHERE clause of simple equalities
        /// ([col] = 'value' / N'value' joined by AND) into a column -> value map —
        /// the shape every control-result EventColumnKey uses.</summary>
        private static Dictionary<string, string> ParseKeyClause(string where)
        {
            var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(where)) return keys;
            foreach (Match m in KeyPair.Matches(where))
            {
                // A repeated column keeps its last value. Pairs without quotes, such as Id = 5,
                // are not captured.
                keys[m.Groups[1].Value] = m.Groups[2].Value.Replace("''", "'");
            }
            return keys;
        }

        private static string SqlInList(IEnumerable<string> names)
        {
            // Produces text such as N'QCBioTest',N'Percision' with single quotes doubled, for the
            // IN lists of both EventLog queries.
            return string.Join(",", names.Select(n => "N'" + n.Replace("'", "''") + "'"));
        }

        private static string Tok(JToken data, params string[] names)
        {
            // Returns the first present, non-null token as text, or an empty string when none is
            // found or the response is null.
            if (data == null) return "";
            foreach (var n in names)
            {
                var t = data[n];
                if (t != null && t.Type != JTokenType.Null) return t.ToString();
            }
            return "";
        }

        /// <summary>
        /// Carries the queue id, the canonical table and the op used for sorting, marking and
        /// counting, plus the anonymous Payload object handed to the client.
        /// </summary>
        private sealed class PackedItem
        {
            public long EventLogId { get; set; }
            public string Table { get; set; }
            public string Op { get; set; }
            public string KeyLabel { get; set; }
            public object Payload { get; set; }
        }
    }
}

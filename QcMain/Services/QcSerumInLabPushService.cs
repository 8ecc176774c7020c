/*
 * Sends pending serum-control InLab change events from the local EventLog table to the web API in
 * one batch, then records each event's outcome back in EventLog. PushPendingAsync reads events
 * with status '0' in id order. It turns inserts and updates into full-row "u" entries built from
 * the current local row, and it turns deletes into "d" entries keyed by pairs parsed from the
 * logged WHERE text. Events it cannot prepare are marked 8 at once. After the server answers,
 * events the server lists as skipped get 8 and the rest get 1. Events left at '0' are read again
 * on the next call.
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
    /// <summary>فقط صف‌های صف ارسال سرم InLab را به سرور می‌فرستد.</summary>
    public sealed class QcSerumInLabPushService
    {
        /// <summary>
        /// Accepts only plain identifiers, because table names are placed directly in the SELECT
        /// text; a name with spaces, brackets or quotes is refused.
        /// </summary>
        private static readonly Regex SafeName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);
        /// <summary>
        /// Matches one column = 'text' pair, allowing brackets around the name, an N prefix and ''
        /// as an escaped quote; group 1 is the column and group 2 the raw quoted text, and unquoted
        /// values such as bare numbers are not matched.
        /// </summary>
        private static readonly Regex KeyPair = new Regex(@"\[?(\w+)\]?\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.Compiled);

        private readonly LordetroWebApiClient _client;

        public QcSerumInLabPushService(LordetroWebApiClient client)
        {
            _client = client ?? throw new ArgumentNullException("client");
        }

        public async Task<LabSyncPushResult> PushPendingAsync()
        {
            var outcome = new LabSyncPushResult { Ok = true };
            // Without a web login nothing is read or marked, and the result reports failure.
            if (_client == null || !_client.HasToken)
            {
                outcome.Ok = false;
                outcome.Error = "ورود وب برای ارسال سرم InLab انجام نشده است.";
                return outcome;
            }

            DataTable pending;
            try
            {
                // Both capitalisations of each table name are listed so events logged under either
                // are picked up; ordering by id sends changes in the order they were recorded.
                string select = "SELECT * FROM EventLog WHERE EventStatus='0' AND EventTableName IN (N'SerumControlInLab', N'SerumControlinlab', N'SerumControlInLabTest', N'SerumControlinlabTest') "
                              + "ORDER BY EventlogId";
                // If no table comes back, Tables[0] throws and the catch below reports a read
                // failure.
                pending = DLSQLC.DLSQLC.sqlselect(select).Tables[0];
            }
            catch (Exception ex)
            {
                outcome.Ok = false;
                outcome.Error = "خواندن صف ارسال سرم ناموفق بود. " + ex.Message;
                return outcome;
            }

            // An empty queue counts as success, with Attempted left false.
            if (pending == null || pending.Rows.Count == 0)
                return outcome;

            outcome.Attempted = true;
            // appliedIds, appliedTables and appliedKeys grow together with batch, so index i in
            // each describes the same entry; the result loop depends on this alignment.
            var batch = new List<object>();
            var appliedIds = new List<long>();
            var appliedTables = new List<string>();
            var appliedKeys = new List<string>();

            int prepareSkipped = 0;
            foreach (DataRow row in pending.Rows)
            {
                string tableName = Convert.ToString(row["EventTableName"]);
                string cmd = Convert.ToString(row["EventCommandIndex"]);
                string where = Convert.ToString(row["EventColumnKey"]);
                long id = 0;
                long.TryParse(Convert.ToString(row["EventlogId"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
                // Rows with an unreadable or non-positive id, or an unusable table name, are
                // skipped without marking, so they stay at '0' and return on every run.
                if (id <= 0 || !SafeName.IsMatch(tableName ?? ""))
                    continue;

                // The server receives the canonical name, while the local read below still uses
                // tableName as logged.
                string canonical = CanonicalTable(tableName);

                // Inserts and updates are both sent as "u" carrying every column of the row as it
                // is now, so repeated events for one row each send its latest state.
                if (cmd == "i" || cmd == "u")
                {
                    DataRow local;
                    try
                    {
                        local = SelectLocalRow(tableName, where);
                    }
                    catch
                    {
                        // A failed read leaves the event unmarked, so it is retried next time.
                        continue;
                    }
                    // The row no longer exists locally, so there is nothing to send; status 8
                    // takes the event out of the '0' queue.
                    if (local == null)
                    {
                        MarkStatus(id, 8);
                        prepareSkipped++;
                        continue;
                    }
                    var values = RowValues(local);
                    if (string.Equals(canonical, "SerumControlInLab", StringComparison.OrdinalIgnoreCase))
                        NormalizeInLabStateForHub(values, local);
                    // A "u" entry sends keys as null and a "d" entry sends values as null, so each
                    // entry carries exactly one of the two maps.
                    batch.Add(new
                    {
                        eventLogId = id,
                        tableName = canonical,
                        commandType = "u",
                        values = values,
                        keys = (Dictionary<string, string>)null
                    });
                    appliedIds.Add(id);
                    appliedTables.Add(canonical);
                    appliedKeys.Add(DescribeSerumKey(canonical, values, null));
                }
                else if (cmd == "d")
                {
                    // For a delete, the key columns come from the logged WHERE text; for example
                    // "[SerumControlInLab_Serial]=N'A''1'" gives SerumControlInLab_Serial = A'1.
                    Dictionary<string, string> keys = ParseKeyClause(where);
                    // With no quoted pair found the delete has no keys to send, so it is marked 8
                    // and dropped.
                    if (keys.Count == 0)
                    {
                        MarkStatus(id, 8);
                        prepareSkipped++;
                        continue;
                    }
                    batch.Add(new
                    {
                        eventLogId = id,
                        tableName = canonical,
                        commandType = "d",
                        values = (Dictionary<string, string>)null,
                        keys = keys
                    });
                    appliedIds.Add(id);
                    appliedTables.Add(canonical);
                    appliedKeys.Add(DescribeSerumKey(canonical, null, keys));
                }
                else
                {
                    // Any command other than i, u or d is marked 8 and never sent.
                    MarkStatus(id, 8);
                    prepareSkipped++;
                }
            }

            // These prepare-time skips stay counted even if the send below fails.
            outcome.Skipped += prepareSkipped;

            // When every event was skipped while preparing, no request is made and Ok stays true.
            if (batch.Count == 0)
                return outcome;

            try
            {
                JToken resp = await _client.SendLabSyncClientDataAsync(batch).ConfigureAwait(false);
                bool success = resp != null
                    && (resp.Value<bool?>("Success") == true || resp.Value<bool?>("success") == true);
                string result = Tok(resp, "Result", "result");
                // A Result field, when present, must be "1", so the call fails even if Success is
                // true. On failure no event is marked, and the whole batch stays at '0' to be sent
                // again.
                if (!success || (!string.IsNullOrEmpty(result) && result != "1"))
                {
                    string err = Tok(resp, "Error", "error");
                    outcome.Ok = false;
                    outcome.Error = string.IsNullOrWhiteSpace(err) ? "ارسال تغییرات سرم InLab به سرور ناموفق بود." : err;
                    return outcome;
                }

                // Server-reported skips are matched by EventLogId under either casing; entries
                // without a positive id are ignored.
                JToken skippedTok = resp["Skipped"] ?? resp["skipped"];
                var skippedIds = new HashSet<long>();
                var skippedArray = skippedTok as JArray;
                if (skippedArray != null)
                {
                    foreach (JToken item in skippedArray)
                    {
                        long eid = item.Value<long?>("EventLogId") ?? item.Value<long?>("eventLogId") ?? 0;
                        if (eid > 0)
                            skippedIds.Add(eid);
                    }
                }

                // Marking happens per event only after the whole batch was accepted; because
                // MarkStatus ignores errors, an event whose update fails stays at '0' and is sent
                // again later.
                for (int i = 0; i < appliedIds.Count; i++)
                {
                    long eid = appliedIds[i];
                    string tbl = appliedTables[i];
                    if (skippedIds.Contains(eid))
                    {
                        MarkStatus(eid, 8);
                        outcome.Skipped++;
                    }
                    else
                    {
                        MarkStatus(eid, 1);
                        outcome.Sent++;
                        // Any canonical name other than the test table is counted as an InLab row.
                        if (string.Equals(tbl, "SerumControlInLabTest", StringComparison.OrdinalIgnoreCase))
                            outcome.SerumInLabTestSent++;
                        else
                            outcome.SerumInLabSent++;
                        string key = i < appliedKeys.Count ? appliedKeys[i] : "";
                        // SentKeys keeps distinct labels in first-sent order, so several events on
                        // one serial are listed once.
                        if (!string.IsNullOrWhiteSpace(key) && !outcome.SentKeys.Contains(key))
                            outcome.SentKeys.Add(key);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the request or response handling throws; the exception text is
                // appended to the error.
                outcome.Ok = false;
                outcome.Error = "ارسال تغییرات سرم InLab به سرور ناموفق بود. " + ex.Message;
            }

            return outcome;
        }

        /// <summary>
        /// Folds the logged spellings onto the two names sent to the server; any other name passes
        /// through unchanged.
        /// </summary>
        private static string CanonicalTable(string name)
        {
            if (string.Equals(name, "SerumControlinlab", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "SerumControlInLab", StringComparison.OrdinalIgnoreCase))
                return "SerumControlInLab";
            if (string.Equals(name, "SerumControlinlabTest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "SerumControlInLabTest", StringComparison.OrdinalIgnoreCase))
                return "SerumControlInLabTest";
            return name;
        }

        /// <summary>
        /// Builds a readable label for one sent row. Test rows that have a test code give "serial /
        /// test (company)", other rows give "serial (company)", and the table name alone is used
        /// when no serial is found; for example, serial S1 and company C give "S1 (C)".
        /// </summary>
        private static string DescribeSerumKey(string table, Dictionary<string, string> values, Dictionary<string, string> keys)
        {
            string serial = Pick(values, keys, "SerumControlInLab_Serial", "SerumControlInLabTest_SCCode", "SerumControl_Serial");
            string company = Pick(values, keys, "SerumControlInLab_Company", "SerumControlInLabTest_Company", "SerumControl_Company");
            string testCode = Pick(values, keys, "SerumControlInLabTest_TestCode", "SerumControlTest_TestCode");
            if (string.IsNullOrWhiteSpace(serial))
                return table ?? "";
            if (string.Equals(table, "SerumControlInLabTest", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(testCode))
                return serial + " / " + testCode + (string.IsNullOrWhiteSpace(company) ? "" : " (" + company + ")");
            return serial + (string.IsNullOrWhiteSpace(company) ? "" : " (" + company + ")");
        }

        /// <summary>
        /// Tries the names in order and, for each name, values before keys; the first non-blank
        /// match is returned trimmed, or "" when there is none.
        /// </summary>
        private static string Pick(Dictionary<string, string> values, Dictionary<string, string> keys, params string[] names)
        {
            foreach (string name in names)
            {
                string v;
                if (values != null && values.TryGetValue(name, out v) && !string.IsNullOrWhiteSpace(v))
                    return v.Trim();
                if (keys != null && keys.TryGetValue(name, out v) && !string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }
            return "";
        }

        /// <summary>
        /// Any error is ignored, which leaves the event's previous status in place.
        /// </summary>
        private static void MarkStatus(long eventLogId, int status)
        {
            try
            {
                string sql = "UPDATE EventLog SET EventStatus=" + status.ToString(CultureInfo.InvariantCulture)
                             + " WHERE EventlogId=" + eventLogId.ToString(CultureInfo.InvariantCulture);
                DLSQLC.DLSQLC.ExecuteSql(sql);
            }
            catch
            {
                // best effort
            }
        }

        private static DataRow SelectLocalRow(string table, string where)
        {
            // Returns null, which the caller treats as a missing row and marks 8, when the name is
            // not a plain identifier or the logged clause is blank.
            if (!SafeName.IsMatch(table ?? "") || string.IsNullOrWhiteSpace(where))
                return null;
            string clause = where.Trim();
            // The logged key text may lack the WHERE keyword, so "Serial=N'x'" becomes "Where
            // Serial=N'x'".
            if (!clause.StartsWith("Where", StringComparison.OrdinalIgnoreCase)
                && !clause.StartsWith("WHERE", StringComparison.OrdinalIgnoreCase))
                clause = "Where " + clause;
            // sqlselect swallows errors and returns an empty DataSet; a read that ran always has a table.
            DataSet ds = DLSQLC.DLSQLC.sqlselect("SELECT * FROM " + table + " " + clause);
            // Throwing lets the caller tell a failed read, which is retried, apart from a row that
            // is gone, which is dropped.
            if (ds == null || ds.Tables.Count == 0)
                throw new InvalidOperationException(DLSQLC.DLSQLC.ErrorHandle());
            if (ds.Tables[0].Rows.Count == 0)
                return null;
            // When the clause matches several rows, only the first is used.
            return ds.Tables[0].Rows[0];
        }

        private static Dictionary<string, string> RowValues(DataRow row)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn c in row.Table.Columns)
            {
                // Binary columns are left out of the map entirely.
                if (c.DataType == typeof(byte[]))
                    continue;
                object v = row[c];
                if (v == null || v == DBNull.Value)
                {
                    // Nulls become empty strings, so null and empty text look the same in the
                    // batch.
                    result[c.ColumnName] = "";
                    continue;
                }
                if (v is DateTime)
                {
                    // Dates use a fixed, culture-free layout that includes milliseconds.
                    result[c.ColumnName] = ((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                    continue;
                }
                if (v is bool)
                {
                    result[c.ColumnName] = (bool)v ? "True" : "False";
                    continue;
                }
                var fmt = v as IFormattable;
                // Numbers use the invariant culture, so 1.5 is sent as "1.5" whatever the
                // machine's locale.
                result[c.ColumnName] = fmt != null
                    ? fmt.ToString(null, CultureInfo.InvariantCulture)
                    : v.ToString();
            }
            return result;
        }

        /// <summary>
        /// Rewrites State in the map that is about to be sent, then tries to write the same value
        /// back to the local row.
        /// </summary>
        private static void NormalizeInLabStateForHub(Dictionary<string, string> values, DataRow local)
        {
            if (values == null)
                return;
            string endDate = "";
            values.TryGetValue("SerumControlInLab_EndDate", out endDate);
            // Falls back to the DataRow when the map has no end-date text.
            if (string.IsNullOrEmpty(endDate) && local != null && local.Table.Columns.Contains("SerumControlInLab_EndDate"))
                endDate = local["SerumControlInLab_EndDate"] == DBNull.Value ? "" : Convert.ToString(local["SerumControlInLab_EndDate"]);

            string state = "";
            values.TryGetValue("SerumControlInLab_State", out state);
            string normalized = NormalizeState(state, endDate);
            values["SerumControlInLab_State"] = normalized;
            TryRepairLocalState(local, normalized);
        }

        /// <summary>
        /// Known states keep their value in fixed casing, so "active" becomes "Active". A blank or
        /// unknown state is derived from the end date: "Stopped" when
        /// QcSerumControlCatalog.IsEndDateValid rejects it, "Active" otherwise.
        /// </summary>
        private static string NormalizeState(string state, string endDate)
        {
            string s = (state ?? "").Trim();
            if (string.Equals(s, "Added", StringComparison.OrdinalIgnoreCase))
                return "Added";
            if (string.Equals(s, "Active", StringComparison.OrdinalIgnoreCase))
                return "Active";
            if (string.Equals(s, "Stopped", StringComparison.OrdinalIgnoreCase))
                return "Stopped";
            if (!QcSerumControlCatalog.IsEndDateValid(endDate))
                return "Stopped";
            return "Active";
        }

        private static void TryRepairLocalState(DataRow local, string normalized)
        {
            if (local == null || string.IsNullOrWhiteSpace(normalized))
                return;
            // Without all three identifying columns the local row cannot be targeted, so nothing
            // is written.
            if (!local.Table.Columns.Contains("SerumControlInLab_Serial")
                || !local.Table.Columns.Contains("SerumControlInLab_Company")
                || !local.Table.Columns.Contains("SerumControlInLab_LabCode"))
                return;

            string serial = Convert.ToString(local["SerumControlInLab_Serial"]) ?? "";
            string company = Convert.ToString(local["SerumControlInLab_Company"]) ?? "";
            string labCode = Convert.ToString(local["SerumControlInLab_LabCode"]) ?? "";
            // Serial and company must be non-blank; the lab code is matched as read, even when it
            // is empty.
            if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(company))
                return;

            try
            {
                // Quotes are doubled inside each literal, and the final condition keeps an
                // existing Added, Active or Stopped state from being overwritten.
                string sql = "UPDATE SerumControlInLab SET SerumControlInLab_State=N'" + normalized.Replace("'", "''")
                             + "' WHERE SerumControlInLab_LabCode=N'" + labCode.Replace("'", "''")
                             + "' AND SerumControlInLab_Serial=N'" + serial.Replace("'", "''")
                             + "' AND SerumControlInLab_Company=N'" + company.Replace("'", "''")
                             + "' AND (SerumControlInLab_State IS NULL OR LTRIM(RTRIM(SerumControlInLab_State))=N'' OR SerumControlInLab_State NOT IN (N'Added', N'Active', N'Stopped'))";
                DLSQLC.DLSQLC.ExecuteSql(sql);
            }
            catch
            {
                // best effort
            }
        }

        private static Dictionary<string, string> ParseKeyClause(string where)
        {
            // Case-insensitive keys match the other value maps; if a column appears twice in the
            // clause, its last value wins.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(where))
                return result;
            foreach (Match m in KeyPair.Matches(where))
                result[m.Groups[1].Value] = m.Groups[2].Value.Replace("''", "'");
            return result;
        }

        /// <summary>
        /// Returns the first listed property that exists and is not JSON null, as text, so "Error"
        /// wins over "error"; returns "" when data is null or nothing matches.
        /// </summary>
        private static string Tok(JToken data, params string[] names)
        {
            if (data == null)
                return "";
            foreach (string n in names)
            {
                JToken t = data[n];
                if (t != null && t.Type != JTokenType.Null)
                    return t.ToString();
            }
            return "";
        }
    }
}

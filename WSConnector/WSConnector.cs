/*
 * Connects a laboratory client's SQL Server database to a central HTTP/JSON API. Each public
 * operation first checks the static SRConnect flag, sets it, and runs its request on the thread
 * pool through RunInBackground, which clears the flag when the work ends; progress and results are
 * appended to static message strings that the caller polls. Receiving applies server rows locally
 * and logs each one in EventLog. Sending reads pending EventLog rows (EventStatus '0'), packs the
 * current local row values into items, posts them in rounds and then marks each row as sent (1) or
 * unpackable (8). The LabLog table keeps the last received event id and the last send and receive
 * dates, and SetApiAccessToken must be called before any request.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace WSConnector
{
    // Connector between the laboratory client and the central LabSync API
    // over HTTP/JSON:
    //
    //   Method            | Endpoint
    //   ------------------|-------------------------------------------------
    //   CheckConnection   | LabSync/CheckConnection
    //   ClientUpdate      | LabSync/ClientUpdate
    //   SendClientData    | LabSync/SendClientData
    //   GetData           | LabSync/SerumControls, LabSync/SerumControlTests
    //   SetCommand        | LabSync/RegisterCompany, LabSync/UpdateCompany
    //   UpdateInfo        | LabSync/UpdateInfo
    //   Update            | LabSync/UpdateFile (binary)
    //
    // Every request carries the access token of the logged-in user as
    // "Authorization: Bearer". Set it with SetApiAccessToken.
    //
    // Result codes: "1" Confirm, "2" Authentication error,
    // "3" Lab is not confirmed, "4" Update needed,
    // "5" Confirmed and client data will be received, "6" System not valid,
    // "7" IP not valid, "8" Server is being updated.
    public class WSConnector
    {
        // Access token sent with every request; set by the caller after login.
        private static string apiAccessToken = "";

        /// <summary>
        /// A null token is stored as empty text, and Send rejects empty text with a 401
        /// WsApiException before any network call is made.
        /// </summary>
        public static void SetApiAccessToken(string token)
        {
            apiAccessToken = token ?? "";
        }

        /// <summary>
        /// Read from the application settings on every request, so a changed setting takes effect
        /// without a restart; the trailing slash is trimmed so that paths beginning with "/" join
        /// with exactly one slash.
        /// </summary>
        private static string ApiBaseUrl
        {
            get
            {
                return (ConfigurationManager.AppSettings["LordetroApiBaseUrl"]
                    ?? "https://api.lordetro.ir").TrimEnd('/');
            }
        }

        /// <summary>
        /// One client is shared by every instance and every call; a request that runs longer than
        /// three minutes ends in a TaskCanceledException, which DescribeWsException reports with
        /// the timeout hint.
        /// </summary>
        private static readonly HttpClient http = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(3)
        };

        // A state to prevent simultaneous sending/receiving from different channels.
        private static bool SRConnect = false;
        /// <summary>
        /// True only while SendClientData's background work runs; it is cleared both by that work's
        /// finally block and by its error handler.
        /// </summary>
        private static bool SRNeed = false;
        /// <summary>
        /// Static, so every instance writes to the same send/receive text; operations append lines
        /// and close with one or two "end" lines, and the constructor, ClearEventMessage and each
        /// new operation reset it.
        /// </summary>
        private static string SREventMessage = "";
        /// <summary>
        /// Separate static text for the update channel (UpdateInfo and Update), read with
        /// GetEventMessage("UP").
        /// </summary>
        private static string UPEventMessage = "";

        /// <summary>
        /// Forces the busy flag off so a new operation can start even if a background task is still
        /// running.
        /// </summary>
        public void ClearSRConnect()
        {
            SRConnect = false;
        }

        // Collects send-failure diagnostics in a file.
        private void LogSendDiag(string title, string detail)
        {
            // The "log" folder is resolved against the current working directory and is created on
            // first use; all file errors are swallowed so that logging never interrupts a send.
            try
            {
                if (!System.IO.Directory.Exists("log"))
                {
                    System.IO.Directory.CreateDirectory("log");
                }
                System.IO.File.AppendAllText("log\\ws_send_error.txt",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | Lab=" + ThisLabCode + " | " + title + Environment.NewLine + detail
                    + Environment.NewLine + "----" + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
            // Unlike the appended error log, sendLog.txt is overwritten each time, so it only
            // holds the latest diagnostic or the latest raw server response written by
            // ClientUpdate and SendRounds.
            try
            {
                System.IO.File.WriteAllText("sendLog.txt",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + title + "\r\n" + detail,
                    Encoding.UTF8);
            }
            catch
            {
            }
        }

        // Records skipped package rows with their reason.
        private void LogPackSkip(string eventlogId, string table, string op, string where, string reason)
        {
            // Appends one block per skipped row: a header line with the lab, the event id, table,
            // operation and reason, then the key clause on its own line, then a "----" separator.
            try
            {
                if (!System.IO.Directory.Exists("log"))
                {
                    System.IO.Directory.CreateDirectory("log");
                }
                System.IO.File.AppendAllText("log\\ws_send_skip.txt",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | Lab=" + ThisLabCode + " | EventlogId=" + eventlogId + " | "
                    + table + " | " + op + " | " + reason + Environment.NewLine + where + Environment.NewLine + "----" + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
        }

        // Human-readable network/timeout/application text; user message for handled API errors.
        private string DescribeWsException(Exception ex)
        {
            // A null exception gets a generic message so that callers can always put the result
            // into a message string.
            if (ex == null)
            {
                return "خطای نامشخص";
            }
            // Only one level of AggregateException is unwrapped, so the first inner exception
            // decides the text and the hint.
            if (ex is AggregateException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            // WsApiException messages are already written for the user, so they are returned
            // without the type name or hint.
            WsApiException api = ex as WsApiException;
            if (api != null)
            {
                return api.Message;
            }
            string m = ex.Message ?? "";
            string hint = "";
            // The hint is picked by the first matching group in order timeout, connection,
            // certificate; a cancelled task counts as a timeout even when its message says nothing
            // about time.
            if (ex is TaskCanceledException || m.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                hint = "راهنما: Timeout — پکیج بزرگ، سرور کند، یا اتصال ضعیف";
            }
            else if (m.IndexOf("Unable to connect", StringComparison.OrdinalIgnoreCase) >= 0
                     || m.IndexOf("No connection could be made", StringComparison.OrdinalIgnoreCase) >= 0
                     || m.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0
                     || m.IndexOf("remote name could not be resolved", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                hint = "راهنما: قطع شبکه، فایروال، یا سرور خاموش";
            }
            else if (m.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0
                     || m.IndexOf("trust relationship", StringComparison.OrdinalIgnoreCase) >= 0
                     || m.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                hint = "راهنما: مشکل گواهی/SSL";
            }
            var inner = ex.InnerException != null ? " | داخلی: " + ex.InnerException.Message : "";
            // The result reads "TypeName: message", then the inner message after a separator when
            // there is one, then the hint on its own line; for example a refused connection gives
            // "HttpRequestException: ..." followed by the network hint.
            return ex.GetType().Name + ": " + m + inner + (hint != "" ? "\n" + hint : "");
        }

        /// <summary>
        /// Appends a failure title and a shortened detail to the send/receive text and writes the
        /// full detail to both log files through LogSendDiag.
        /// </summary>
        private void FailSendUi(string title, string detail)
        {
            var shown = detail ?? "";
            // Only the UI copy is cut to 700 characters plus "..."; LogSendDiag below still gets
            // the whole detail.
            if (shown.Length > 700)
            {
                shown = shown.Substring(0, 700) + "...";
            }
            SREventMessage += "\n" + title;
            if (!string.IsNullOrEmpty(shown))
            {
                SREventMessage += "\n" + shown.Replace("\r\n", "\n");
            }
            // The two "end" lines close the message; the note points the user to the two log files
            // that hold the untruncated detail.
            SREventMessage += "\n(جزئیات کامل: log\\ws_send_error.txt و sendLog.txt)\nend\nend";
            LogSendDiag(title, detail);
        }

        private const string SendProgressTag = "\n[پیشرفت] ";

        /// <summary>
        /// Keeps a single progress line in SREventMessage that each call rewrites in place;
        /// negative inputs are raised to zero and exceptions are swallowed so progress reporting
        /// never ends a send.
        /// </summary>
        private void ReportSendProgress(string phase, int current, int total)
        {
            try
            {
                if (current < 0)
                {
                    current = 0;
                }
                if (total < 0)
                {
                    total = 0;
                }
                // Integer percent capped at 100; for example current 37 and total 120 give 3700 /
                // 120 = 30 percent, and a total of zero shows 0 percent instead of dividing by
                // zero.
                int pct = total > 0 ? Math.Min(100, (current * 100) / total) : 0;
                string line = phase + ": " + current + " از " + total + "  (" + pct + "%)";

                // The last progress tag is found; because the tag starts with a newline, the
                // search for the next newline from i + 1 finds the end of that progress line, and
                // text appended after it is kept while the line itself is replaced.
                int i = SREventMessage.LastIndexOf(SendProgressTag, StringComparison.Ordinal);
                if (i >= 0)
                {
                    int nl = SREventMessage.IndexOf('\n', i + 1);
                    if (nl < 0)
                    {
                        SREventMessage = SREventMessage.Substring(0, i) + SendProgressTag + line;
                    }
                    else
                    {
                        SREventMessage = SREventMessage.Substring(0, i) + SendProgressTag + line + SREventMessage.Substring(nl);
                    }
                }
                else
                {
                    // No progress line exists yet, so the first one is appended at the end.
                    SREventMessage += SendProgressTag + line;
                }
            }
            catch
            {
            }
        }

        // User message for a server result code.
        private static string ResultMessage(string result)
        {
            // Codes "1" and "5" share the success text; any other value, including the empty text
            // that Str returns when "result" is missing, falls to the default message.
            switch (result)
            {
                case "1":
                case "5":
                    return "ارتباط با موفقیت انجام شد";
                case "2":
                    return "خطا در احراز هویت";
                case "3":
                    return "آزمایشگاه شما تایید نشده است";
                case "4":
                    return "نرم افزار آزمایشگاه شما نیاز به بروزرسانی دارد";
                case "6":
                    return "سیستم شما برای استفاده از نرم افزار نامعتبر تشخیص داده شده است";
                case "7":
                    return "Ip شما برای استفاده از نرم افزار نامعتبر تشخیص داده شده است";
                case "8":
                    return "سرور در حال بروزرسانی است و موقتا از دسترس خارج شده است .در ساعات آتی مجددا تلاش کنید ";
                default:
                    return "پاسخ نامشخص...";
            }
        }

        // POST helpers with Bearer token.
        // Sends the request; a missing token, 401 and 429 are raised as WsApiException.
        private HttpResponseMessage Send(string path, object body)
        {
            // The token is checked before the request is built, so no network call is made without
            // a login.
            if (string.IsNullOrWhiteSpace(apiAccessToken))
            {
                throw new WsApiException("توکن ورود به وکاوه موجود نیست؛ ابتدا با حساب کاربری وارد شوید", 401);
            }
            // The base address is read here on each call, and the body is serialized with default
            // Json.NET settings.
            var req = new HttpRequestMessage(HttpMethod.Post, ApiBaseUrl + path);
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiAccessToken);
            req.Content = new StringContent(
                JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // The call blocks until the response arrives; the public operations reach this through
            // RunInBackground, while GetUpdatePackage, DownloadUpdateFile and
            // ReportUpdateCompleted block the caller's own thread.
            var res = http.SendAsync(req).GetAwaiter().GetResult();
            // 401 and 429 responses are disposed here and raised as WsApiException carrying the
            // status; every other response is handed back and the caller must dispose it, which
            // Post and PostBytes do with using.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                res.Dispose();
                throw new WsApiException("نشست ورود منقضی شده است؛ دوباره وارد شوید", 401);
            }
            if ((int)res.StatusCode == 429)
            {
                res.Dispose();
                throw new WsApiException("تعداد درخواست‌ها به سرور بیش از حد مجاز است؛ چند دقیقه بعد دوباره تلاش کنید", 429);
            }
            return res;
        }

        /// <summary>
        /// Carries the HTTP status with a user-facing message; CheckConnection maps Status 401 to
        /// result "2", and DescribeWsException returns the message unchanged.
        /// </summary>
        private sealed class WsApiException : Exception
        {
            public int Status { get; private set; }
            public WsApiException(string message, int status) : base(message) { Status = status; }
        }

        /// <summary>
        /// Unwraps the server's JSON envelope: the payload is the "data" property (or "Data"), and
        /// callers get that payload or an exception, never null.
        /// </summary>
        private JToken Post(string path, object body)
        {
            using (var res = Send(path, body))
            {
                var result = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                JToken data = null;
                // Parse errors are swallowed so that a non-JSON error body still reaches the
                // status check below as raw text.
                try
                {
                    var env = string.IsNullOrWhiteSpace(result) ? null : JObject.Parse(result);
                    data = env == null ? null : (env["data"] ?? env["Data"]);
                }
                catch
                {
                }
                if (!res.IsSuccessStatusCode)
                {
                    // For a failed status the detail is the envelope's data when it is a string,
                    // otherwise the raw body, cut to 500 characters.
                    string detail = data != null && data.Type == JTokenType.String ? data.ToString() : result;
                    if (detail != null && detail.Length > 500)
                    {
                        detail = detail.Substring(0, 500);
                    }
                    throw new WsApiException("خطای سرور (HTTP " + (int)res.StatusCode + "): " + detail, (int)res.StatusCode);
                }
                // A successful status without a payload is still an error, so every caller of Post
                // may read fields from the returned token without a null check.
                if (data == null || data.Type == JTokenType.Null)
                {
                    throw new WsApiException("پاسخ سرور خالی است", (int)res.StatusCode);
                }
                return data;
            }
        }

        // POST whose response is a file.
        private byte[] PostBytes(string path, object body)
        {
            using (var res = Send(path, body))
            {
                // A 404 is not an error here: null means "no such file", and Update reports it as
                // a failed download while DownloadUpdateFile passes it to its caller.
                if (res.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                if (!res.IsSuccessStatusCode)
                {
                    throw new WsApiException("خطای سرور (HTTP " + (int)res.StatusCode + ")", (int)res.StatusCode);
                }
                return res.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Reads one property case-insensitively as text; for example {"Result":1} gives "1" and
        /// {"success":true} gives "True", while a missing property, a JSON null or a non-object
        /// token gives "".
        /// </summary>
        private static string Str(JToken data, string name)
        {
            if (!(data is JObject obj))
            {
                return "";
            }
            var v = obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return v == null || v.Type == JTokenType.Null ? "" : v.ToString();
        }

        // Adds the client version and system info to every request body.
        private object ClientInfo(object extra)
        {
            // The anonymous request object becomes a JObject, and upVer and systemInfo are then
            // added, replacing any properties of the same name.
            var jo = extra == null ? new JObject() : JObject.FromObject(extra);
            jo["upVer"] = upVer;
            jo["systemInfo"] = systemInfo;
            return jo;
        }

        // Runs work on the thread pool; errors go to onError and the busy flag is always cleared.
        private static void RunInBackground(Action work, Action<Exception> onError)
        {
            // Fire-and-forget: the calling method returns at once and the caller learns the
            // outcome only from the message strings and flags.
            Task.Run(() =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // An exception thrown by the error handler itself is swallowed so the
                        // finally block still runs.
                        onError(ex);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Runs after both success and failure, and only after onError, so the busy
                    // flag is cleared once the final message has been written.
                    SRConnect = false;
                }
            });
        }

        /// <summary>
        /// Returned text ends with two "end" lines, matching the end markers of a finished send.
        /// </summary>
        private static string Busy()
        {
            return "\nسرور در حال ارسال اطلاعات از بخش دیگری است \n ...\nend\nend";
        }

        public string LabRate
        {
            get
            {
                return labRate;
            }
            set
            {
                labRate = value;
            }
        }

        public string RegInfo
        {
            get
            {
                return regInfo;
            }
            set
            {
                regInfo = value;
            }
        }

        /// <summary>
        /// Updated by CheckConnection whenever the server returns a non-empty rate.
        /// </summary>
        private string labRate = "";
        private string ThisLabCode = "";
        private string Key = "";
        /// <summary>
        /// Sent as "upVer" in every request body; the constructor uses "0" when no version is
        /// given.
        /// </summary>
        private string upVer = "0";
        private string systemInfo = "";
        private string regInfo = "";
        private string UPInfo = "";
        private string ClientUPID = "";
        /// <summary>
        /// Holds the code returned by a successful registration or company update in SetCommand and
        /// is cleared at the start of each SetCommand call.
        /// </summary>
        private string ReturnCode = "";
        private string updateinfo = "";

        /// <summary>
        /// Upper bound for rows per send round: a positive packsize passed to SendClientData can
        /// lower it but never raise it, and zero or a negative value uses it as is.
        /// </summary>
        private int packagesize = 400;
        private int lastSentPackSize = 100;
        /// <summary>
        /// Static, comma-separated list of quoted table names, such as 'A','B', set by SetTL and
        /// placed directly into the IN clauses of the EventLog queries; SendClientData does nothing
        /// while it is empty.
        /// </summary>
        private static string tablelist;
        /// <summary>
        /// Comma-separated event ids that MarkSentEventLogIds sets to status 1; BuildSendItems
        /// fills it and SendRounds rebuilds it without the ids the server skipped.
        /// </summary>
        private static string ELIdlist;
        /// <summary>
        /// Comma-separated event ids that MarkUnpackableEventLogIds sets to status 8; emptied after
        /// each marking.
        /// </summary>
        private static string skipIdlist;
        private byte[] downloadUpFile;
        private bool downloadcomplate;
        private bool updateneed;
        private bool reciveneed;
        private bool checkcon;
        /// <summary>
        /// Send progress across rounds: scdcount is the pending count of the current round,
        /// scdcomplate the rows counted as sent, scdTotalAll the running total shown in the
        /// progress bar and scdRoundNo the finished rounds.
        /// </summary>
        private int scdcount;
        private int scdcomplate;
        private int scdTotalAll;
        private int scdRoundNo;
        /// <summary>
        /// Set by BuildSendItems to the number of items built and the number of rows left out of
        /// the last pack.
        /// </summary>
        private int lastPackedCount;
        private int lastSkipCount;

        /// <summary>
        /// Static last result code of CheckConnection, cleared at its start; "2" is also set
        /// locally when the request fails with 401.
        /// </summary>
        private static string ReturnResult = "";
        /// <summary>
        /// Static result of the last GetData call, or null after an unsupported table, a rejected
        /// result or a new call's failure.
        /// </summary>
        private static DataSet getdataSet = null;
        private byte[] UPFile;
        private bool Sign;
        private int sendCount;

        /// <summary>
        /// Column names of the table GetData builds for serum controls; each is also the property
        /// read case-insensitively from every JSON item.
        /// </summary>
        private static readonly string[] SerumControlColumns = new string[]
        {
            "SerumControl_Serial", "SerumControl_Level", "SerumControl_Name", "SerumControl_Company",
            "SerumControl_Type", "SerumControl_SD", "SerumControl_Description"
        };

        /// <summary>
        /// Column names of the table GetData builds for serum control tests, read from each item
        /// the same way.
        /// </summary>
        private static readonly string[] SerumControlTestColumns = new string[]
        {
            "SerumControlTest_SCCode", "SerumControlTest_Company", "SerumControlTest_TestCode", "SerumControlTest_Metude",
            "SerumControlTest_Unit", "SerumControlTest_Target", "SerumControlTest_Min", "SerumControlTest_Max",
            "SerumControlTest_2SD", "SerumControlTest_CV", "SerumControlTest_Bias"
        };

        /// <summary>
        /// With an empty lab code nothing is assigned, so the instance keeps its default field
        /// values and the shared message strings are not reset.
        /// </summary>
        public WSConnector(string labcode, string Rate, string UpVer, string Ip, string SystemInfo, string key)
        {
            if (labcode != "")
            {
                Key = key;
                ThisLabCode = labcode;
                labRate = Rate ?? "";
                // An empty or null version becomes "0", so the server always receives a value for
                // "upVer".
                upVer = string.IsNullOrEmpty(UpVer) ? "0" : UpVer;
                systemInfo = SystemInfo ?? "";
                SREventMessage = "";
                UPEventMessage = "";
            }
        }

        public DataSet GetdataSet
        {
            get
            {
                return getdataSet;
            }
        }

        public bool Reciveneed
        {
            get
            {
                return reciveneed;
            }
            set
            {
                reciveneed = value;
            }
        }


        // Last received EventLog id stored in LabLog
        private string GetLabID(string labcode)
        {
            // Returns "0" when the lab has no LabLog row, the stored id is empty, or any read
            // fails, so the server is then asked for everything from the start.
            try
            {
                string id = "";
                if (islablog(labcode))
                {
                    // The same query that islablog just ran is read again and the first matching
                    // row is used.
                    id = DLSQLC.DLSQLC.sqlselect("select * from LabLog where LabLog_LabCode=@LabCode",
                        new SqlParameter[] { new SqlParameter("@LabCode", labcode ?? "") }).Rows[0]["LabLog_Logid"].ToString();
                    if (id != "")
                    {
                        return id;
                    }
                    else
                    {
                        return "0";
                    }
                }
                return "0";
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// Any database error is read as "no LabLog row", which makes the Set methods below choose
        /// INSERT.
        /// </summary>
        private bool islablog(string LabCode)
        {
            try
            {
                if (!string.IsNullOrEmpty(LabCode))
                {
                    if (DLSQLC.DLSQLC.sqlselect("select * from LabLog where LabLog_LabCode=@LabCode",
                        new SqlParameter[] { new SqlParameter("@LabCode", LabCode) }).Rows.Count > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // Runs a LabLog command with the lab code and one value as parameters.
        private static bool ExecuteLabLogCommand(string cmd, string LabCode, string value)
        {
            // The lab code and the value are passed as parameters; null for either becomes empty
            // text.
            var command = new SqlCommand(cmd);
            command.Parameters.AddWithValue("@LabCode", LabCode ?? "");
            command.Parameters.AddWithValue("@Value", value ?? "");
            return DLSQLC.DLSQLC.ExecuteSql(new SqlCommand[] { command });
        }

        // Saves the last received EventLog id in LabLog
        private bool SetLabId(string LabCode, string Id)
        {
            // UPDATE or INSERT is chosen from a prior existence check so that each lab has one
            // LabLog row holding the last received event id.
            try
            {
                string cmd = "";
                if (islablog(LabCode))
                {
                    cmd = "UPDATE       LabLog SET                LabLog_Logid = @Value WHERE        (LabLog_LabCode = @LabCode)";
                }
                else
                {
                    cmd = "INSERT INTO LabLog (LabLog_LabCode, LabLog_Logid) VALUES        (@LabCode, @Value)";
                }

                return ExecuteLabLogCommand(cmd, LabCode, Id);
            }
            catch
            {
                return false;
            }
        }

        // Saves the date of the last send in LabLog
        private bool SetLabSendDate(string LabCode)
        {
            // Same pattern as SetLabId, but the value is today's date from GetDateTimeNow.
            try
            {
                string cmd = "";
                if (islablog(LabCode))
                {
                    cmd = "UPDATE       LabLog SET                LabLog_LastSendUpdate = @Value WHERE        (LabLog_LabCode = @LabCode)";
                }
                else
                {
                    cmd = "INSERT INTO LabLog (LabLog_LabCode, LabLog_LastSendUpdate) VALUES        (@LabCode, @Value)";
                }

                return ExecuteLabLogCommand(cmd, LabCode, GetDateTimeNow());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Records the date of the last successful receive; called by CheckConnection on result "1"
        /// and by ClientUpdate after rows are applied or when nothing new arrived.
        /// </summary>
        private bool SetLabReciveDate(string LabCode)
        {
            try
            {
                string cmd = "";
                if (islablog(LabCode))
                {
                    cmd = "UPDATE       LabLog SET                LabLog_LastReciveUpdate = @Value WHERE        (LabLog_LabCode = @LabCode)";
                }
                else
                {
                    cmd = "INSERT INTO LabLog (LabLog_LabCode, LabLog_LastReciveUpdate) VALUES        (@LabCode, @Value)";
                }

                return ExecuteLabLogCommand(cmd, LabCode, GetDateTimeNow());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Today's local date in the Persian calendar as a four-digit year, slash, two-digit month,
        /// slash, two-digit day; for example year 1403, month 1, day 5 gives "1403/01/05".
        /// </summary>
        public static string GetDateTimeNow()
        {
            System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
            DateTime dt_now = DateTime.Now;
            return string.Format("{0:0000}/{1:00}/{2:00}", pc.GetYear(dt_now), pc.GetMonth(dt_now), pc.GetDayOfMonth(dt_now));
        }

        public bool UpdateNeed
        {
            get
            {
                return updateneed;
            }
            set
            {
                updateneed = value;
            }
        }

        public bool Checkcon()
        {
            return checkcon;
        }

        public bool Downloadcomplate
        {
            get
            {
                return downloadcomplate;
            }
        }

        public byte[] DownloadUpFile
        {
            get
            {
                return downloadUpFile;
            }
        }

        public string Updateinfo
        {
            get
            {
                return updateinfo;
            }
        }

        /// <summary>
        /// Sets the static table list shared by every instance; SendClientData, LoadPendingEvents
        /// and the requeue steps all read it.
        /// </summary>
        public void SetTL(string TL)
        {
            tablelist = TL;
        }

        public string GetUPID()
        {
            return ClientUPID;
        }

        public bool SRConnected()
        {
            return SRConnect;
        }

        public bool SRNeeded()
        {
            return SRNeed;

        }

        public string test()
        {
            return "";
        }

        // 1) CheckConnection
        public void CheckConnection()
        {
            // While another operation holds the flag, only the busy text is appended and nothing
            // is sent.
            if (SRConnect)
            {
                SREventMessage += Busy();
                return;
            }

            ReturnResult = "";
            SREventMessage = "";
            SREventMessage = SREventMessage + "\nدر حال برقراری ارتباط با مرکزجهت دریافت اطلاعات";
            SRConnect = true;
            // The last received id is read on the calling thread before the background work
            // starts.
            long lastId = ParseLong(GetLabID(ThisLabCode));

            RunInBackground(delegate
            {
                SREventMessage += "\nبرقراری ارتباط با مرکز...";
                var data = Post("/LabSync/CheckConnection", ClientInfo(new { LastEventLogId = lastId }));
                SREventMessage += "\nدریافت پاسخ از مرکز...";

                string result = Str(data, "result");
                string rate = Str(data, "rate");
                if (rate != "")
                {
                    labRate = rate;
                }

                Sign = true;
                ReturnResult = result;
                // "1" and "5" mean connected; "5" also means rows are waiting to be received, and
                // "4" means the client must be updated first.
                checkcon = result == "1" || result == "5";
                Reciveneed = result == "5";
                UpdateNeed = result == "4";
                if (result == "1")
                {
                    // The receive date is recorded only on "1", which signals that no rows are
                    // waiting.
                    SetLabReciveDate(ThisLabCode);
                }
                SREventMessage = SREventMessage + "\n" + ResultMessage(result) + "\nend";
            },
            delegate (Exception ex)
            {
                Sign = false;
                var api = ex as WsApiException;
                if (api != null && api.Status == 401)
                {
                    // A 401 is turned into result "2" so that callers reading GetReturnResult see
                    // the same code as a server-side authentication error; other failures leave
                    // ReturnResult empty.
                    ReturnResult = "2"; // Username/Password Error
                }
                FailSendUi("خطا در برقراری ارتباط اولیه با مرکز", DescribeWsException(ex));
            });
        }

        public string GetReturnResult()
        {
            return ReturnResult;
        }

        // 2) ClientUpdate
        // Each incoming row is applied together with its EventLog record in one transaction.
        public static int LastClientUpdateQueued { get; private set; }
        public static int LastClientUpdateApplied { get; private set; }
        public static int LastClientUpdateFailed { get; private set; }

        public static void ResetLastClientUpdateSummary()
        {
            LastClientUpdateQueued = 0;
            LastClientUpdateApplied = 0;
            LastClientUpdateFailed = 0;
        }

        /// <summary>
        /// Pulls the rows the server holds after the last stored event id, applies them locally,
        /// and advances the stored id only when every row was applied.
        /// </summary>
        public void ClientUpdate()
        {
            if (SRConnect)
            {
                SREventMessage += Busy();
                return;
            }

            // The summary counters are reset only after the busy check, so a rejected call leaves
            // the previous summary readable.
            ResetLastClientUpdateSummary();
            SREventMessage = "";
            SREventMessage = SREventMessage + "\nدر حال برقراری ارتباط با مرکزجهت دریافت اطلاعات";
            SRConnect = true;
            long lastId = ParseLong(GetLabID(ThisLabCode));

            RunInBackground(delegate
            {
                SREventMessage += "\nبرقراری ارتباط با مرکز...";
                var data = Post("/LabSync/ClientUpdate", ClientInfo(new { LastEventLogId = lastId }));
                SREventMessage += "\nدریافت پاسخ از مرکز...";
                try
                {
                    // The raw response is written to sendLog.txt, replacing the previous content;
                    // write errors are ignored.
                    System.IO.File.WriteAllText("sendLog.txt", data.ToString(Formatting.Indented), Encoding.UTF8);
                }
                catch
                {
                }

                // Json.NET matches property names case-insensitively here, so "result",
                // "lastEventLogId" and "items" fill the response class.
                var response = data.ToObject<ClientUpdateResponse>();
                if (response == null || response.Result != "1")
                {
                    Sign = false;
                    SREventMessage = SREventMessage + "\nتراکنش با خطا مواجه شد: " + ResultMessage(response == null ? "" : response.Result) + "\nend";
                    return;
                }

                Sign = true;
                var items = response.Items ?? new List<IncomingRow>();
                LastClientUpdateQueued = items.Count;
                if (items.Count == 0)
                {
                    // With nothing to apply, the stored id moves forward only when the server
                    // reports a larger one, so it never goes backwards.
                    if (response.LastEventLogId > lastId)
                    {
                        SetLabId(ThisLabCode, response.LastEventLogId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    SetLabReciveDate(ThisLabCode);
                    SREventMessage += "\nموردی اضافه نشده است...\nend";
                    return;
                }

                SREventMessage = SREventMessage + "\nتعداد بسته ها جهت دریافت : " + items.Count.ToString() + "  بسته";
                int reciveCount = 0;
                var errLines = new List<string>();
                List<IncomingRow> pending = items;
                int lastPendingCount = -1;
                // Retries failed rows in repeated passes while each pass lowers the count; for
                // example with 10 rows, pass one applies 7, pass two applies 2 of the remaining 3,
                // pass three applies 0 and the loop stops with 1 failed. A row that depends on a
                // later row in the list can succeed on a later pass.
                while (pending.Count > 0 && pending.Count != lastPendingCount)
                {
                    lastPendingCount = pending.Count;
                    var retryPending = new List<IncomingRow>();
                    // Cleared on every pass, so the error list describes only the rows that failed
                    // in the last pass.
                    errLines.Clear();
                    foreach (var row in pending)
                    {
                        string error;
                        if (ApplyIncomingRow(row, out error))
                        {
                            reciveCount++;
                        }
                        else
                        {
                            retryPending.Add(row);
                            // Each error line holds event id, table, operation, key and error
                            // separated by "#".
                            errLines.Add(row.EventLogId + "#" + row.Table + "#" + row.Op + "#" + row.Key + "#" + error);
                        }
                    }
                    pending = retryPending;
                }
                LastClientUpdateApplied = reciveCount;
                LastClientUpdateFailed = pending.Count;

                SREventMessage = SREventMessage + "\nتعداد بسته های دریافت شده  " + reciveCount.ToString() + "  بسته";
                SREventMessage = SREventMessage + "\nتعداد بسته های دریافت نشده  " + pending.Count.ToString() + "  بسته";

                if (pending.Count == 0)
                {
                    Sign = true;
                    try
                    {
                        // The id is stored only when every row was applied; after any failure the
                        // stored id stays the same, so the next call asks for the same rows again.
                        if (response.LastEventLogId > 0)
                        {
                            SetLabId(ThisLabCode, response.LastEventLogId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            SetLabReciveDate(ThisLabCode);
                        }
                        SREventMessage += "\nتراکنش با موفقیت انجام شد...\nend";
                    }
                    catch
                    {
                        SREventMessage += "\nرویداد ثبت نشد...\nend";
                    }
                }
                else
                {
                    Sign = false;
                    try
                    {
                        // errLog.txt is overwritten with the final pass's failures.
                        System.IO.File.WriteAllLines("errLog.txt", errLines, Encoding.UTF8);
                    }
                    catch
                    {
                    }
                    SREventMessage += "\nتراکنش با خطا مواجه شد...\nend";
                }
            },
            delegate (Exception ex)
            {
                Sign = false;
                FailSendUi("خطادر دریافت اطلاعات...", DescribeWsException(ex));
            });
        }

        // Applies a single incoming row to the laboratory database and records it in the EventLog table.
        private bool ApplyIncomingRow(IncomingRow row, out string error)
        {
            error = "";
            string table = row.Table ?? "";
            string where = row.Key ?? "";
            // The operation is lowercased, so "I" and "D" are accepted as "i" and "d".
            string op = (row.Op ?? "").ToLowerInvariant();

            // Table names and keys cannot be parameterized, so their format is checked.
            if (!SafeName.IsMatch(table))
            {
                error = "نام جدول نامعتبر";
                return false;
            }
            if (!KeyClause.IsMatch(where))
            {
                error = "کلید نامعتبر";
                return false;
            }
            var cols = GetLocalColumns(table);
            if (cols.Count == 0)
            {
                // A table missing locally counts as applied and adds no EventLog row, so it
                // neither blocks the retry loop nor advances LastClientUpdateFailed.
                return true; // table does not exist locally; nothing to do
            }

            SqlCommand dataCommand;
            if (op == "i")
            {
                var values = row.Values ?? new Dictionary<string, string>();
                // Only columns that exist locally, are writable (not identity, computed or binary)
                // and appear in the incoming values are written; extra incoming values are
                // ignored.
                var writable = cols.Where(c => c.Writable && values.ContainsKey(c.Name)).ToList();
                if (writable.Count == 0)
                {
                    error = "هیچ ستون مشترکی با جدول محلی وجود ندارد";
                    return false;
                }
                dataCommand = new SqlCommand();
                for (int i = 0; i < writable.Count; i++)
                {
                    // Parameters are named @p0, @p1, ... in the order of the writable list, and
                    // the SET and VALUES lists below use the same index, so each value lands in
                    // its own column.
                    dataCommand.Parameters.Add(ToParameter("@p" + i, writable[i], values[writable[i].Name]));
                }
                // IsRecord returns false when the read fails, so a failed existence check leads to
                // an INSERT.
                if (IsRecord(table, where)) // an existing row is updated, otherwise inserted
                {
                    // For example table X with writable columns A and B gives "UPDATE [X] SET [A]
                    // = @p0, [B] = @p1 Where (...)", with the incoming key clause as the filter.
                    dataCommand.CommandText = "UPDATE [" + table + "] SET " + string.Join(", ", writable.Select((c, i) => "[" + c.Name + "] = @p" + i)) + " " + where;
                }
                else
                {
                    dataCommand.CommandText = "INSERT INTO [" + table + "] (" + string.Join(", ", writable.Select(c => "[" + c.Name + "]")) + ") VALUES (" + string.Join(", ", writable.Select((c, i) => "@p" + i)) + ")";
                }
            }
            else if (op == "d")
            {
                // A delete needs no values; the key clause alone selects the rows.
                dataCommand = new SqlCommand("DELETE FROM [" + table + "] " + where);
            }
            else
            {
                error = "عمل ناشناخته: " + op;
                return false;
            }

            // The row is logged with EventStatus 1, so the send queue, which only reads
            // EventStatus '0', does not send received rows back to the server.
            var logCommand = new SqlCommand(
                "INSERT INTO EventLog (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex,EventLabCode,EventRate) VALUES (1,1,@t,@k,@o,@l,@r)");
            logCommand.Parameters.Add("@t", System.Data.SqlDbType.NVarChar, 200).Value = table;
            logCommand.Parameters.Add("@k", System.Data.SqlDbType.NVarChar, -1).Value = where;
            logCommand.Parameters.Add("@o", System.Data.SqlDbType.NVarChar, 10).Value = op;
            logCommand.Parameters.Add("@l", System.Data.SqlDbType.NVarChar, 50).Value = row.LabCode ?? "";
            logCommand.Parameters.Add("@r", System.Data.SqlDbType.NVarChar, 10).Value = row.Rate ?? "";

            // The data command and the log command are passed to ExecuteSql together; on failure
            // the text from ErrorHandle becomes the row's error for errLog.txt.
            if (DLSQLC.DLSQLC.ExecuteSql(new SqlCommand[] { dataCommand, logCommand }))
            {
                return true;
            }
            error = DLSQLC.DLSQLC.ErrorHandle();
            return false;
        }

        // 3) SendClientData
        // recersive: continues a previous send without re-validating the queue.
        public void SendClientData(int packsize, int SendCount, bool recersive)
        {
            // Starts the send rounds in the background; packsize caps the rows per round and
            // SendCount the number of rounds.
            if (SRConnect)
            {
                SREventMessage += Busy();
                return;
            }
            // Without a table list there is nothing to read; the call returns with no message and
            // the busy flag untouched.
            if (string.IsNullOrEmpty(tablelist))
            {
                return;
            }

            sendCount = SendCount;
            SRConnect = true;
            SRNeed = true;
            RunInBackground(delegate
            {
                try
                {
                    SendRounds(packsize, recersive);
                }
                finally
                {
                    SRNeed = false;
                }
            },
            delegate (Exception ex)
            {
                Sign = false;
                SRNeed = false;
                FailSendUi("خطا در ارسال اطلاعات به مرکز", DescribeWsException(ex));
            });
        }

        /// <summary>
        /// Reads every pending EventLog row of the listed tables in id order, with the Therm rows
        /// added afterwards from the send views.
        /// </summary>
        private DataTable LoadPendingEvents()
        {
            string tablelistEsalat = tablelist;
            // When results are listed but their parent table is not, the parent table is added so
            // parent rows are loaded with their results.
            if (tablelistEsalat.IndexOf("MomayesiResult", StringComparison.OrdinalIgnoreCase) >= 0
                && tablelistEsalat.IndexOf("MomayesiAzmoon", StringComparison.OrdinalIgnoreCase) < 0)
            {
                tablelistEsalat += ",'MomayesiAzmoon'";
            }

            // Therm tables are not read by table name; their pending rows come from the send views below.
            bool containsThermEnable = tablelist.IndexOf(",'ThermData'") > -1;

            if (containsThermEnable)
            {
                tablelistEsalat = tablelistEsalat.Replace(",'ThermData'", "");
                tablelistEsalat = tablelistEsalat.Replace(",'ThermStatus'", "");
            }

            // The pending queue is every row with EventStatus '0' whose table is in the list, in
            // EventlogId order, which is the order rows are sent in.
            var dt = DLSQLC.DLSQLC.sqlselect(
                "select * from EventLog where EventStatus='0' and EventTableName in (" + tablelistEsalat + ") order by EventlogId").Tables[0];

            // All pending ThermData rows and the latest 50 pending ThermStatus rows.
            if (containsThermEnable)
            {
                // These rows are appended after the main rows, so the table as a whole is no
                // longer sorted by id.
                var dtTermData = DLSQLC.DLSQLC.sqlselect(
                    "select * from EventLog where (EventStatus='0' and EventlogId in (select EventlogId from EventLog where EventColumnKey in(select wherecode from VthermDataSend)) )  order by EventlogId").Tables[0];
                foreach (DataRow dr in dtTermData.Rows)
                {
                    dt.Rows.Add(dr.ItemArray);
                }
                // The newest 50 pending status rows are taken, in descending id order.
                var dtTermStatus = DLSQLC.DLSQLC.sqlselect(
                    "select top(50)* from EventLog where (EventStatus='0' and EventlogId in (select EventlogId from EventLog where EventColumnKey in(select wherecode from VThermStatusSend)) )  order by EventlogId desc").Tables[0];
                foreach (DataRow dr in dtTermStatus.Rows)
                {
                    dt.Rows.Add(dr.ItemArray);
                }
            }
            return dt;
        }

        /// <summary>
        /// Runs send rounds until the queue is empty, all loaded rows have been sent, or the round
        /// budget in sendCount is used; each failure path writes its message and returns, and
        /// exceptions end the send through SendClientData's error handler.
        /// </summary>
        private void SendRounds(int packsize, bool recersive)
        {
            SREventMessage += "\nدر حال برقراری ارتباط با مرکز جهت ارسال اطلاعات";

            // A new send re-queues dependent rows with checkSendDatavalid();
            // a continued send only makes sure the MomayesiAzmoon parents are pending.
            if (!recersive)
            {
                checkSendDatavalid();
            }
            else
            {
                EnsureMomayesiAzmoonParentsPending();
            }

            bool isFirstRound = !recersive;
            // Each round reloads the queue from the database, because the previous round has
            // already marked its rows as sent (1) or unpackable (8).
            while (true)
            {
                var dt = LoadPendingEvents();
                SREventMessage = SREventMessage + "\nتعداد بسته ها جهت ارسال: " + dt.Rows.Count.ToString() + "  بسته \n";

                scdcount = dt.Rows.Count;
                // Progress is reset on the first round; later rounds raise the total when new rows
                // have appeared, for example 1000 at the start, 400 sent and 650 still pending
                // gives a total of 1050.
                if (isFirstRound) {
                    scdcomplate = 0;
                    scdRoundNo = 0;
                    scdTotalAll = scdcount;
                }
                else if (scdTotalAll < scdcomplate + scdcount) {
                    scdTotalAll = scdcomplate + scdcount;
                }
                // An empty queue ends the send; only a continued send records the send date, since
                // a first round with nothing pending sent nothing.
                if (dt.Rows.Count == 0)
                {
                    Sign = true;
                    SREventMessage = SREventMessage + "\n" + (isFirstRound ? "موردی اضافه نشده است..." : "تراکنش با موفقیت انجام شد...") + "\nend\nend";
                    if (!isFirstRound)
                    {
                        // Record the send date in LabLog.
                        SetLabSendDate(ThisLabCode);
                    }
                    return;
                }

                // A packsize of 0 or less uses packagesize; otherwise the smaller of the two is
                // used, for example 150 stays 150 and 1000 becomes 400, and the size is then
                // limited to the pending count.
                bool autoPack = packsize <= 0;
                int currentPackSize = autoPack ? packagesize : Math.Min(packsize, packagesize);
                if (currentPackSize > dt.Rows.Count)
                {
                    currentPackSize = dt.Rows.Count;
                }

                if (isFirstRound && autoPack && currentPackSize > 0)
                {
                    // Ceiling division gives the rounds needed, for example 1000 pending rows in
                    // packs of 400 give 3; on an automatic first round the round budget is raised
                    // to that number, but not above 200.
                    int capNeeded = (dt.Rows.Count + currentPackSize - 1) / currentPackSize;
                    if (sendCount < capNeeded)
                    {
                        sendCount = Math.Min(capNeeded, 200);
                    }
                }

                SREventMessage = SREventMessage + "\nاندازه هر مجموعه ارسالی: " + currentPackSize.ToString() + "  (حداکثر دور: " + sendCount.ToString() + ")\n";

                int totalForBar = Math.Max(scdTotalAll > 0 ? scdTotalAll : scdcount, 1);
                ReportSendProgress("آماده‌سازی مجموعه " + (scdRoundNo + 1).ToString(), scdcomplate, totalForBar);
                // Parent rows of results in the pack are added, so the pack can hold more rows
                // than currentPackSize.
                DataTable addpack = BuildSendPackWithMomayesiParents(dt, currentPackSize);
                var items = BuildSendItems(addpack);
                // lastSentPackSize counts the items actually built, not the rows loaded, because
                // skipped rows are left out.
                lastSentPackSize = lastPackedCount;

                // When nothing could be packed, the skipped rows are marked 8 so they leave the
                // queue; if other pending rows remain, the loop goes on with them as a continued
                // round.
                if (items.Count == 0)
                {
                    MarkUnpackableEventLogIds();
                    if (lastSkipCount > 0 && dt.Rows.Count > lastSkipCount)
                    {
                        // Other pending rows remain; move on to the next pack.
                        SREventMessage = SREventMessage + "\n" + lastSkipCount.ToString() + " مورد غیرقابل‌ارسال کنار گذاشته شد؛ ادامه صف...\n";
                        isFirstRound = false;
                        continue;
                    }
                    Sign = true;
                    SREventMessage = SREventMessage + "\n"
                        + (lastSkipCount > 0 ? "موردی قابل ارسال نماند. موارد ردشده: " + lastSkipCount + " (log\\ws_send_skip.txt)" : "موردی اضافه نشده است...")
                        + "\nend\nend";
                    return;
                }

                if (lastSkipCount > 0)
                {
                    SREventMessage = SREventMessage + "\n" + lastSkipCount.ToString() + " مورد به‌خاطر نبود ردیف محلی در پکیج نیامد (log\\ws_send_skip.txt)\n";
                }

                int totalEl = Math.Max(scdTotalAll > 0 ? scdTotalAll : scdcount, 1);
                ReportSendProgress("ارسال مجموعه " + (scdRoundNo + 1).ToString() + " به مرکز", Math.Min(scdcomplate + lastSentPackSize, totalEl), totalEl);
                SREventMessage = SREventMessage + "\nپکیج مجموعه " + (scdRoundNo + 1).ToString() + " با " + lastSentPackSize.ToString() + " مورد آماده شد؛ در حال ارسال به مرکز...\n";
                // All items of the round go in one request; an exception here ends the whole send
                // and leaves the pack's rows pending.
                var data = Post("/LabSync/SendClientData", ClientInfo(new { Items = items }));
                SREventMessage += "\nدریافت پاسخ از مرکز...";
                try
                {
                    System.IO.File.WriteAllText("sendLog.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + data.ToString(Formatting.Indented), Encoding.UTF8);
                }
                catch
                {
                }

                var response = data.ToObject<SendResponse>();
                if (response == null || response.Result != "1")
                {
                    Sign = false;
                    FailSendUi("تراکنش ارسال رد شد", ResultMessage(response == null ? "" : response.Result));
                    return;
                }
                if (!response.Success)
                {
                    Sign = false;
                    FailSendUi("تراکنش ارسال با خطا از سمت سرور", response.Error);
                    return;
                }
                var skipped = response.Skipped ?? new List<SkippedItem>();
                // The server must account for every item as applied or skipped; if the counts
                // differ, no row is marked and the whole pack stays pending to be sent again.
                if (response.Applied + skipped.Count != items.Count)
                {
                    Sign = false;
                    FailSendUi("عدم تطابق تعداد ذخیره‌شده با پکیج ارسالی",
                        "ارسال‌شده=" + items.Count + " | ذخیره‌شده روی سرور=" + response.Applied + " | ردشده=" + skipped.Count + " — هیچ EventLogی sent نشد تا داده از قلم نیفتد.");
                    return;
                }

                // Rows the server skipped are logged and added to skipIdlist so they get status 8;
                // the rest form ELIdlist below and get status 1.
                var skippedIds = new HashSet<long>();
                foreach (var sk in skipped)
                {
                    skippedIds.Add(sk.EventLogId);
                    var src = items.FirstOrDefault(x => x.EventLogId == sk.EventLogId);
                    LogPackSkip(
                        sk.EventLogId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        src == null ? "" : src.Table,
                        src == null ? "" : src.Op,
                        "",
                        "سرور: " + sk.Reason);
                    skipIdlist = AppendId(skipIdlist, sk.EventLogId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                ELIdlist = string.Join(",", items.Where(x => !skippedIds.Contains(x.EventLogId)).Select(x => x.EventLogId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                if (skipped.Count > 0)
                {
                    SREventMessage = SREventMessage + "\n" + skipped.Count.ToString() + " مورد توسط سرور پذیرفته نشد (log\\ws_send_skip.txt)\n";
                }
                Sign = true;
                // One round of the budget is used up; when it reaches zero the send finishes even
                // if rows remain pending.
                sendCount--;
                // Rows counted for this round; lastPackedCount is the item count of this pack, and
                // packagesize is only used when it is zero.
                int sentInRound = lastPackedCount > 0 ? lastPackedCount : packagesize;
                scdRoundNo++;
                scdcomplate += sentInRound;
                if (scdTotalAll > 0 && scdcomplate > scdTotalAll) {
                    scdcomplate = scdTotalAll;
                }
                // Unpackable rows are marked before sent rows; both lists come from this round
                // only.
                MarkUnpackableEventLogIds();
                MarkSentEventLogIds();

                // Finished: all pending rows were sent or the round limit was reached.
                if (scdcount <= sentInRound || sendCount < 1)
                {
                    int finalTotal = Math.Max(scdTotalAll > 0 ? scdTotalAll : scdcomplate, 1);
                    ReportSendProgress("ارسال تکمیل شد", finalTotal, finalTotal);
                    SREventMessage += "\nتراکنش با موفقیت انجام شد...\nend\nend";
                    SetLabSendDate(ThisLabCode);
                    return;
                }
                ReportSendProgress("ارسال‌شده به مرکز", scdcomplate, Math.Max(scdTotalAll > 0 ? scdTotalAll : scdcount, 1));

                SREventMessage = SREventMessage + "\nمجموعه " + scdRoundNo.ToString() + " با موفقیت ارسال شد (" + sentInRound.ToString() + " رکورد)... \n\n\n";
                // Two-second pause between rounds before the next request.
                Thread.Sleep(2000);
                // Rounds after the first always use the full packagesize.
                packsize = packagesize;
                isFirstRound = false;
                // Parents of results that are still pending are put back in the queue before the
                // next round reloads it.
                EnsureMomayesiAzmoonParentsPending();
            }
        }

        /// <summary>
        /// Joins ids with commas; for example "" and "7" give "7", and "7" and "9" give "7,9".
        /// </summary>
        private static string AppendId(string list, string id)
        {
            return string.IsNullOrEmpty(list) ? id : list + "," + id;
        }

        // Each row in dt becomes a single SendItem (one per EventLogId).
        // Rows that cannot be packed are counted, listed in skipIdlist and logged.
        private List<SendItem> BuildSendItems(DataTable dt)
        {
            // The counters and both id lists are reset on every call, so they always describe only
            // this pack.
            var list = new List<SendItem>();
            lastPackedCount = 0;
            lastSkipCount = 0;
            ELIdlist = "";
            skipIdlist = "";
            if (dt == null || dt.Rows.Count == 0)
            {
                return list;
            }

            int totalRows = dt.Rows.Count;
            int lastReported = -1;
            for (int r = 0; r < totalRows; r++)
            {
                var dr = dt.Rows[r];
                string table = dr["EventTableName"].ToString();
                string op = dr["EventCommandIndex"].ToString();
                string key = dr["EventColumnKey"].ToString();
                string receiver = dr["EventReciver"].ToString();
                // The literal text "Null" in the receiver column is sent as an empty receiver.
                if (receiver == "Null")
                {
                    receiver = "";
                }
                string eventlogId = dr["EventlogId"].ToString();
                // A non-numeric id becomes 0 through ParseLong.
                long idNum = ParseLong(eventlogId);

                string whyNo = "";
                SendItem item = null;
                // A row is left out when its table name fails the name check or the table has no
                // local columns.
                if (!SafeName.IsMatch(table) || GetLocalColumns(table).Count == 0)
                {
                    whyNo = "جدول محلی یافت نشد";
                }
                else if (op == "i" || op == "u")
                {
                    DataRow row;
                    try
                    {
                        // Both "i" and "u" read the current local row and send it with op "i", so
                        // the values sent are those at send time rather than those at the time of
                        // the change.
                        row = SelectLocalRow(table, key);
                    }
                    catch (InvalidOperationException) when (!KeyClause.IsMatch(key))
                    {
                        row = null; // a key that cannot be read is skipped as before; a well-formed key's failed read ends the send, and its event stays pending
                    }
                    if (row == null)
                    {
                        // No local row for this key: skip it so it does not block the queue.
                        whyNo = "ردیف محلی با این کلید پیدا نشد — در پکیج نیامد";
                    }
                    else
                    {
                        item = new SendItem { EventLogId = idNum, Table = table, Op = "i", Receiver = receiver, Values = RowValues(row) };
                    }
                }
                else if (op == "d")
                {
                    // A delete cannot read a local row, so the parsed key fields are sent instead
                    // of values; a key with no readable field pairs is left out.
                    var keys = ParseKeyClause(key);
                    if (keys.Count == 0)
                    {
                        whyNo = "کلید حذف قابل خواندن نیست";
                    }
                    else
                    {
                        item = new SendItem { EventLogId = idNum, Table = table, Op = "d", Receiver = receiver, Keys = keys };
                    }
                }
                else
                {
                    whyNo = "عمل ناشناخته: " + op;
                }

                if (item != null)
                {
                    list.Add(item);
                    ELIdlist = AppendId(ELIdlist, eventlogId);
                }
                else
                {
                    // Left-out rows are counted, listed for status 8 and logged with their reason,
                    // so they do not block the queue.
                    lastSkipCount++;
                    skipIdlist = AppendId(skipIdlist, eventlogId);
                    LogPackSkip(eventlogId, table, op, key, whyNo);
                }

                int prog = r + 1;
                int pct = (prog * 100) / totalRows;
                // Progress is shown on the first and last row, on every 10th row, and whenever the
                // percent has risen 5 points since the last report; with 40 rows, row 2 is already
                // 5 percent and is shown, and the last shown percent is rounded down to a multiple
                // of 5.
                if (prog == 1 || prog == totalRows || pct >= lastReported + 5 || (prog % 10) == 0)
                {
                    lastReported = pct - (pct % 5);
                    int totalEl = Math.Max(scdTotalAll > 0 ? scdTotalAll : totalRows, 1);
                    ReportSendProgress("آماده‌سازی مجموعه " + (scdRoundNo + 1).ToString(), Math.Min(scdcomplate + prog, totalEl), totalEl);
                }
            }
            lastPackedCount = list.Count;
            return list;
        }

        // Reads a local row into a dictionary of text values; binary columns are left out.
        // Dates are written in an invariant ISO-like format.
        private static Dictionary<string, string> RowValues(DataRow row)
        {
            // Keys are matched case-insensitively, and binary columns are omitted from the map.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn col in row.Table.Columns)
            {
                if (col.DataType == typeof(byte[]))
                {
                    continue;
                }
                map[col.ColumnName] = FormatValue(row[col]);
            }
            return map;
        }

        private static string FormatValue(object value)
        {
            // Null and DBNull both become empty text.
            if (value == null || value == DBNull.Value)
            {
                return "";
            }
            // Dates use a fixed year-month-dayThour:minute:second.milliseconds pattern with the
            // invariant culture.
            if (value is DateTime dt)
            {
                return dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is bool vb)
            {
                return vb ? "True" : "False";
            }
            // Numbers use the invariant culture, so 12.5 is written as "12.5" whatever the
            // machine's culture is.
            return (value as IFormattable)?.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? value.ToString();
        }

        // Example input: Where (LabCode='LAB01' and PackID=N'123456')
        private static Dictionary<string, string> ParseKeyClause(string where)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(where))
            {
                return map;
            }
            // Each field='value' or field=N'value' pair becomes an entry, with doubled quotes
            // turned back into single ones; for example Where (A='x' and B=N'it''s') gives A=x and
            // B=it's, and a repeated field keeps its last value.
            foreach (Match m in KeyPair.Matches(where))
            {
                map[m.Groups[1].Value] = m.Groups[2].Value.Replace("''", "'");
            }
            return map;
        }

        // When the first pending row belongs to a child table, the parent table's rows and
        // the related tables back to the last parent event are put back in the queue.
        private void checkSendDatavalid()
        {
            if (tablelist != null)
            {
                // Only one pending row of the listed tables is examined, and its table decides
                // which family is requeued.
                DataSet ds = DLSQLC.DLSQLC.sqlselect("select top(1)* from EventLog where EventStatus='0' and EventTableName in (" + tablelist + ")");
                if (ds.Tables[0].Rows.Count > 0)
                {
                    string table = ds.Tables[0].Rows[0]["EventTableName"].ToString();
                    string id = ds.Tables[0].Rows[0]["EventlogId"].ToString();
                    string tablelistEsalat = "";
                    string rollbackTable = "";

                    // Each child table maps to its parent table and to the list of tables of its
                    // family; any other table requeues nothing here.
                    switch (table.ToLower())
                    {
                        case "tbrittinvalue":
                            rollbackTable = "tbrittin";
                            tablelistEsalat = "'tbrittinSetting','tbrittin','tbrittinValue','TBRStatus'";
                            break;
                        case "tbrstatus":
                            rollbackTable = "tbrittin";
                            tablelistEsalat = "'tbrittinSetting','tbrittin','tbrittinValue','TBRStatus'";
                            break;
                        case "testmetudenormal":
                            rollbackTable = "testmetude";
                            tablelistEsalat = "'testmetude'";
                            break;
                        case "testmetudelimit":
                            rollbackTable = "testmetude";
                            tablelistEsalat = "'testmetude'";
                            break;
                        case "doccontent":
                            rollbackTable = "doc";
                            tablelistEsalat = "'Doc','DocContent','DocFile','DocGroup','DocSubGroup','DocType'";
                            break;
                        case "docfile":
                            rollbackTable = "doc";
                            tablelistEsalat = "'Doc','DocContent','DocFile','DocGroup','DocSubGroup','DocType'";
                            break;
                        case "percisionvalue":
                            rollbackTable = "percision";
                            tablelistEsalat = "'PercisionSetting','Percision','PercisionValue'";
                            break;
                        case "qcbiotest":
                            rollbackTable = "qcbiochemistry";
                            tablelistEsalat = "'SerumControl','SerumControlTest','QCBiochemistry','QCBioTest','SerumControlInLab','SerumControlinlabTest'";
                            break;
                        case "serumcontroltest":
                            rollbackTable = "serumcontrol";
                            tablelistEsalat = "'SerumControl','SerumControlTest','QCBiochemistry','QCBioTest','SerumControlInLab','SerumControlinlabTest'";
                            break;
                        case "momayesiresult":
                            rollbackTable = "momayesiazmoon";
                            tablelistEsalat = "'Momayesi','MomayesiGroup','MomayesiQuestion','MomayesyQuestionItem','MomayesiAzmoon','MomayesiResult'";
                            break;
                    }
                    if (rollbackTable != "")
                    {
                        // Finds the newest parent event whose id is below the child's id; with no
                        // such event nothing is requeued.
                        DataSet lastParentEvent = DLSQLC.DLSQLC.sqlselect("select top(1)EventlogId from EventLog where EventlogId<'" + id + "' and EventTableName=N'" + rollbackTable + "' order by EventlogId desc");
                        if (lastParentEvent != null && lastParentEvent.Tables.Count > 0 && lastParentEvent.Tables[0].Rows.Count > 0)
                        {
                            string lastParentId = lastParentEvent.Tables[0].Rows[0]["EventlogId"].ToString();
                            // Every family event from the parent up to the child is set back to
                            // pending, including rows already marked 1 or 8; for example child id
                            // 120 and parent id 100 requeue the family's events 100 to 120.
                            DLSQLC.DLSQLC.ExecuteSql("update EventLog set EventStatus='0' where EventlogId <=" + id + " and EventlogId >=" + lastParentId + " and EventTableName in (" + tablelistEsalat + ")");
                        }
                    }
                }

                // Runs even when no family was requeued, so result parents are always checked on a
                // new send.
                EnsureMomayesiAzmoonParentsPending();
            }
        }

        // For each pending MomayesiResult row, the matching MomayesiAzmoon row
        // (Azmoon_Code + Azmoon_LabCode) is put back in the queue, or a new event is created for it.
        private void EnsureMomayesiAzmoonParentsPending()
        {
            try
            {
                // Nothing is done unless results are among the tables being sent.
                if (tablelist == null || tablelist.IndexOf("MomayesiResult", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }

                // At most the 500 oldest pending results are examined per call.
                var ds = DLSQLC.DLSQLC.sqlselect(
                    "select top(500) EventColumnKey from EventLog where EventStatus='0' and EventTableName=N'MomayesiResult' order by EventlogId");
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return;
                }

                // Each (Azmoon id, lab) pair is handled once, even when many results share it.
                var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    string where = dr["EventColumnKey"] == null ? "" : dr["EventColumnKey"].ToString();
                    string azId = ExtractEventKeyValue(where, "AzmoonResult_AzmoonId");
                    string lab = ExtractEventKeyValue(where, "AzmoonResult_LabCode");
                    if (string.IsNullOrEmpty(azId) || string.IsNullOrEmpty(lab))
                    {
                        continue;
                    }
                    string combo = azId + "|" + lab;
                    if (!processed.Add(combo))
                    {
                        continue;
                    }
                    RequeueOrCreateMomayesiAzmoonEvent(azId, lab);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failure here does not stop the send.
                LogSendDiag("EnsureMomayesiAzmoonParentsPending", DescribeWsException(ex));
            }
        }

        /// <summary>
        /// Puts the parent row's existing events back in the queue as inserts, or creates a new
        /// event when none exists but the local row does.
        /// </summary>
        private void RequeueOrCreateMomayesiAzmoonEvent(string azId, string lab)
        {
            // Single quotes are doubled so the values can sit inside the SQL string literals
            // below.
            string azSafe = azId.Replace("'", "''");
            string labSafe = lab.Replace("'", "''");

            // The LIKE filter only narrows the candidates; ExtractEventKeyValue then confirms the
            // exact code and lab.
            var existing = DLSQLC.DLSQLC.sqlselect(
                "select EventlogId, EventColumnKey from EventLog where EventTableName=N'MomayesiAzmoon' and EventColumnKey like N'%" + azSafe + "%' and EventColumnKey like N'%" + labSafe + "%'");
            bool found = false;
            if (existing != null && existing.Tables.Count > 0)
            {
                foreach (DataRow row in existing.Tables[0].Rows)
                {
                    string key = row["EventColumnKey"] == null ? "" : row["EventColumnKey"].ToString();
                    if (ExtractEventKeyValue(key, "Azmoon_Code") == azId && ExtractEventKeyValue(key, "Azmoon_LabCode") == lab)
                    {
                        found = true;
                        string eid = row["EventlogId"].ToString();
                        // Every matching event is set back to pending as an insert, including
                        // events already sent.
                        DLSQLC.DLSQLC.ExecuteSql(
                            "update EventLog set EventStatus='0', EventCommandIndex='i' where EventlogId=" + eid);
                    }
                }
            }

            if (found)
            {
                return;
            }

            // When the parent row is missing locally, no event is created and the case is only
            // logged.
            var local = DLSQLC.DLSQLC.sqlselect(
                "select top(1) Azmoon_Code from MomayesiAzmoon where Azmoon_Code=N'" + azSafe + "' and Azmoon_LabCode=N'" + labSafe + "'");
            if (local == null || local.Tables.Count == 0 || local.Tables[0].Rows.Count == 0)
            {
                LogSendDiag("MomayesiAzmoon missing locally", "Azmoon=" + azId + " Lab=" + lab);
                return;
            }

            // The doubled quotes inside the literal are stored as single quotes, so the new key
            // reads Where (Azmoon_Code='code' and Azmoon_LabCode='lab'), the form
            // ExtractEventKeyValue reads.
            DLSQLC.DLSQLC.ExecuteSql(
                "INSERT INTO EventLog (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES (0,0,'MomayesiAzmoon','Where (Azmoon_Code=''" + azSafe + "'' and Azmoon_LabCode=''" + labSafe + "'')','i')");
            LogSendDiag("MomayesiAzmoon EventLog recreated", "Azmoon=" + azId + " Lab=" + lab);
        }

        /// <summary>
        /// Reads a field's value from a stored key clause in the form field='value' or
        /// field=''value''; anything else, including an N prefix or spaces around "=", gives "".
        /// </summary>
        private static string ExtractEventKeyValue(string where, string fieldName)
        {
            if (string.IsNullOrEmpty(where) || string.IsNullOrEmpty(fieldName))
            {
                return "";
            }
            try
            {
                string needle = fieldName + "='";
                // The search is case-insensitive; for example Where (Azmoon_Code='15' and
                // Azmoon_LabCode='L1') with Azmoon_Code gives "15".
                int start = where.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                if (start >= 0)
                {
                    start += needle.Length;
                    int dq = where.IndexOf("''", start, StringComparison.Ordinal);
                    int sq = where.IndexOf("'", start, StringComparison.Ordinal);
                    // The value ends at the next quote after the opening one; when the text reads
                    // field='' the next quote is at start itself, so this test fails and the
                    // doubled-quote form below is tried.
                    if (sq > start)
                    {
                        if (dq == start)
                        {
                            int dq2 = where.IndexOf("''", start + 2, StringComparison.Ordinal);
                            if (dq2 > start + 2)
                            {
                                return where.Substring(start + 2, dq2 - (start + 2));
                            }
                        }
                        return where.Substring(start, sq - start);
                    }
                }

                // Second form, as written inside SQL text: the value runs up to the next pair of
                // quotes.
                needle = fieldName + "=''";
                start = where.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
                if (start >= 0)
                {
                    start += needle.Length;
                    int dq2 = where.IndexOf("''", start, StringComparison.Ordinal);
                    if (dq2 > start)
                    {
                        return where.Substring(start, dq2 - start);
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        // Builds a pack of the first packsize rows; the MomayesiAzmoon parent rows of
        // MomayesiResult rows in the pack are added first.
        private DataTable BuildSendPackWithMomayesiParents(DataTable allPending, int packsize)
        {
            // An empty or null table is returned as is.
            if (allPending == null || allPending.Rows.Count == 0)
            {
                return allPending;
            }
            if (packsize <= 0 || packsize > allPending.Rows.Count)
            {
                packsize = allPending.Rows.Count;
            }
            // Clone copies only the columns, so the pack starts empty with the same schema.
            DataTable result = allPending.Clone();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var azLabCombos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Parent keys are collected only from the rows inside the pack size.
            for (int i = 0; i < packsize; i++)
            {
                DataRow row = allPending.Rows[i];
                if (string.Equals(row["EventTableName"].ToString(), "MomayesiResult", StringComparison.OrdinalIgnoreCase))
                {
                    string where = row["EventColumnKey"] == null ? "" : row["EventColumnKey"].ToString();
                    string azId = ExtractEventKeyValue(where, "AzmoonResult_AzmoonId");
                    string lab = ExtractEventKeyValue(where, "AzmoonResult_LabCode");
                    if (!string.IsNullOrEmpty(azId) && !string.IsNullOrEmpty(lab))
                    {
                        azLabCombos.Add(azId + "|" + lab);
                    }
                }
            }

            // Adds each EventlogId once, so a parent that also falls inside the pack is not added
            // twice.
            Action<DataRow> addOnce = delegate (DataRow row)
            {
                string eid = row["EventlogId"].ToString();
                if (!added.Add(eid))
                {
                    return;
                }
                result.ImportRow(row);
            };

            if (azLabCombos.Count > 0)
            {
                // Matching parents are taken from the whole pending list, even beyond the pack
                // size, and are added first so they come before their results; for example a pack
                // of 400 with 3 parents from further down holds 403 rows.
                foreach (DataRow row in allPending.Rows)
                {
                    if (string.Equals(row["EventTableName"].ToString(), "MomayesiAzmoon", StringComparison.OrdinalIgnoreCase))
                    {
                        string where = row["EventColumnKey"] == null ? "" : row["EventColumnKey"].ToString();
                        string id = ExtractEventKeyValue(where, "Azmoon_Code");
                        string lab = ExtractEventKeyValue(where, "Azmoon_LabCode");
                        if ((azLabCombos.Contains(id + "|" + lab)))
                        {
                            addOnce(row);
                        }
                    }
                }
            }

            // The first packsize rows follow in their original order.
            for (int i = 0; i < packsize; i++)
            {
                addOnce(allPending.Rows[i]);
            }


            return result.Rows.Count > 0 ? result : allPending;
        }

        // Sets EventStatus=1 for the sent ids in ELIdlist.
        private void MarkSentEventLogIds()
        {
            // Nothing is written when the list is empty; otherwise the ids go straight into the IN
            // list.
            if (string.IsNullOrEmpty(ELIdlist))
            {
                return;
            }
            DLSQLC.DLSQLC.ExecuteSql("update EventLog set EventStatus=1 where EventlogId in (" + ELIdlist + ")");
        }

        // Rows that could not be packed get EventStatus=8 and leave the pending queue.
        // Otherwise, as rows are sorted by EventlogId, the queue would be blocked by the first record.
        private void MarkUnpackableEventLogIds()
        {
            // The list is emptied after the update, so the same ids are not marked again in the
            // same round.
            if (string.IsNullOrEmpty(skipIdlist))
            {
                return;
            }
            DLSQLC.DLSQLC.ExecuteSql("update EventLog set EventStatus=8 where EventlogId in (" + skipIdlist + ")");
            skipIdlist = "";
        }

        // 4) GetData
        public void GetData(object Param)
        {
            // Fetches serum control data from the server into the static DataSet read through
            // GetdataSet.
            if (SRConnect)
            {
                SREventMessage += Busy();
                return;
            }
            SREventMessage = "";
            SREventMessage = SREventMessage + "\nدر حال برقراری ارتباط با مرکزجهت دریافت اطلاعات";
            SRConnect = true;
            // Param text is "table|...|where"; only the first and third parts are used.
            string text = Param == null ? "" : Param.ToString();

            RunInBackground(delegate
            {
                string[] param = text.Split('|');
                string table = param[0].Trim();
                string where = param.Length > 2 ? param[2] : "";
                string path;
                object body;
                string[] fields;
                if (table.Equals("SerumControl", StringComparison.OrdinalIgnoreCase))
                {
                    path = "/LabSync/SerumControls";
                    // The filter value is taken from the caller's where clause rather than sending
                    // the clause itself.
                    body = ClientInfo(new { Form = WhereValue(where, "SerumControl_Form") });
                    fields = SerumControlColumns;
                }
                else if (table.Equals("SerumControlTest", StringComparison.OrdinalIgnoreCase))
                {
                    path = "/LabSync/SerumControlTests";
                    body = ClientInfo(new {
                        SCCode = WhereValue(where, "SerumControlTest_SCCode"),
                        Company = WhereValue(where, "SerumControlTest_Company")
                    });
                    fields = SerumControlTestColumns;
                }
                else
                {
                    // Any other table is reported as unsupported and leaves GetdataSet null.
                    Sign = false;
                    getdataSet = null;
                    SREventMessage = SREventMessage + "\nاین درخواست در سرویس جدید پشتیبانی نمی‌شود: " + table + "\nend";
                    return;
                }
                SREventMessage += "\nبرقراری ارتباط با مرکز...";
                var data = Post(path, body);
                SREventMessage += "\nدریافت پاسخ از مرکز...";

                string result = Str(data, "result");
                if (result != "1")
                {
                    Sign = false;
                    getdataSet = null;
                    SREventMessage = SREventMessage + "\nتراکنش با خطا مواجه شد: " + ResultMessage(result) + "\nend";
                    return;
                }

                // A missing or non-array "items" property gives a table with the columns but no
                // rows.
                getdataSet = ToDataSet(table, fields, (data as JObject)?.GetValue("items", StringComparison.OrdinalIgnoreCase) as JArray);
                Sign = true;
                SREventMessage += "\nتراکنش با موفقیت انجام شد...\nend";
            },
            delegate (Exception ex)
            {
                Sign = false;
                SREventMessage = SREventMessage + "\nخطادر دریافت اطلاعات: " + DescribeWsException(ex) + "\nend";
            });
        }

        // Reads the literal of field=N'x' or field='x' from a Where clause.
        private static string WhereValue(string where, string column)
        {
            // Spaces around "=" and an N prefix are allowed and the match is case-insensitive; for
            // example SerumControlTest_SCCode = N'12' gives "12", and a missing field gives "".
            var m = Regex.Match(where ?? "", Regex.Escape(column) + @"\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Replace("''", "'") : "";
        }

        // Builds a DataSet from a list of items (the client reads it from GetdataSet.Tables[0]).
        private static DataSet ToDataSet(string table, string[] columns, JArray items)
        {
            // Every column is typed as string; items that are not JSON objects are ignored and
            // missing properties become "".
            var dt = new DataTable(table);
            foreach (var column in columns)
            {
                dt.Columns.Add(column, typeof(string));
            }
            if (items != null)
            {
                foreach (var jtoken in items)
                {
                    if (jtoken is JObject row)
                    {
                        var dr = dt.NewRow();
                        foreach (var column in columns)
                        {
                            dr[column] = Str(row, column);
                        }
                        dt.Rows.Add(dr);
                    }
                }
            }
            var ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        // 5) SetCommand
        // Param: "^"-separated values, then "|" stream "|" ... "|" command.
        // Registration ("Laboratory"/"i") -> /LabSync/RegisterCompany; the returned code is kept in ReturnCode.
        // Update ("Company"/"u") -> /LabSync/UpdateCompany.
        public void SetCommand(object Param)
        {
            // Registers a laboratory or updates company data on the server, depending on the
            // stream and command in Param.
            if (SRConnect)
            {
                SREventMessage += Busy();
                return;
            }
            SREventMessage = "";
            SREventMessage = SREventMessage + "در حال برقراری ارتباط با مرکز";
            SRConnect = true;
            Sign = false;
            ReturnCode = "";
            string paramText = Param == null ? "" : Param.ToString();

            RunInBackground(delegate
            {
                // For example "a^b^c|Company|x|u" gives the values a, b, c, the stream Company and
                // the command u; the third part is not used.
                string[] parts = paramText.Split('|');
                string[] arr = parts[0].Split('^');
                string stream = parts.Length > 1 ? parts[1].Trim() : "";
                string command = parts.Length > 3 ? parts[3].Trim().ToLowerInvariant() : "";
                // A missing value index gives "", so short value lists still build a request.
                Func<int, string> value = i => i < arr.Length ? arr[i] : "";

                string path;
                object body;
                if (stream.Equals("Laboratory", StringComparison.OrdinalIgnoreCase) && command == "i")
                {
                    path = "/LabSync/RegisterCompany";
                    body = ClientInfo(new
                    {
                        Level = value(4),
                        CompanyName = value(12),
                        RepresentativeName = value(13),
                        WorkstationId = value(18)
                    });
                }
                else if (stream.Equals("Company", StringComparison.OrdinalIgnoreCase) && command == "u")
                {
                    path = "/LabSync/UpdateCompany";
                    body = ClientInfo(new
                    {
                        Label = value(0),
                        Email = value(1),
                        EmailMode = value(2),
                        Acd = value(3)
                    });
                }
                else
                {
                    SREventMessage = SREventMessage + "\nاین دستور در سرویس جدید پشتیبانی نمی‌شود: " + stream + "/" + command + "\nend";
                    return;
                }

                SREventMessage += "\nبرقراری ارتباط با مرکز...";
                var data = Post(path, body);
                SREventMessage += "\nدریافت پاسخ از مرکز...";

                string result = Str(data, "result");
                bool success = string.Equals(Str(data, "success"), "true", StringComparison.OrdinalIgnoreCase);
                // Both must hold; Str returns "True" for a JSON boolean, which the
                // case-insensitive comparison accepts as "true".
                if (result == "1" & success)
                {
                    ReturnCode = Str(data, "code");
                    Sign = true;
                    SREventMessage += "\nتراکنش با موفقیت انجام شد...\nend";
                }
                else
                {
                    Sign = false;
                    // A bad result code gives the standard result text; otherwise the server's
                    // "error" field is shown, if any.
                    string err = result != "1" ? ResultMessage(result) : Str(data, "error");
                    SREventMessage = SREventMessage + "\nتراکنش با خطا مواجه شد..." + (err != "" ? "\n" + err : "") + "\nend";
                }
            },
            delegate (Exception ex)
            {
                Sign = false;
                SREventMessage = SREventMessage + "\nخطادر دریافت اطلاعات: " + DescribeWsException(ex) + "\nend";
            });
        }

        // 6) UpdateInfo
        public void UpdateInfo(object Param2)
        {
            // Asks the server whether a version newer than Param2 exists, writing to the update
            // channel text.
            if (SRConnect)
            {
                SREventMessage += Busy();
                return;
            }

            // Download state is cleared before the busy check, so a rejected call still resets it.
            downloadcomplate = false;
            downloadUpFile = null;
            string currentVersion = Param2 == null ? "" : Param2.ToString();

            UPEventMessage = "";
            UPEventMessage = UPEventMessage + "\nدر حال برقراری ارتباط با مرکز جهت دریافت اطلاعات بروزرسانی";
            SRConnect = true;

            RunInBackground(delegate
            {
                UPEventMessage += "\nبرقراری ارتباط با مرکز...";
                var data = Post("/LabSync/UpdateInfo", ClientInfo(new { Version = currentVersion }));
                UPEventMessage += "\nدریافت پاسخ از مرکز...";

                string result = Str(data, "result");
                string info = Str(data, "info");
                if (result != "1")
                {
                    Sign = false;
                    UPEventMessage = UPEventMessage + "\n" + ResultMessage(result) + "\nend";
                    return;
                }
                // Empty text or "0" means no update is available.
                if (info != "" && info != "0")
                {
                    updateinfo = info;
                    UPInfo = info;
                    Sign = true;
                    // updateneed is set only when the info has exactly four "|"-separated parts,
                    // for example "a|b|c|d"; with any other shape it keeps its earlier value.
                    if (info.Split('|').Length == 4)
                    {
                        updateneed = true;
                    }
                    UPEventMessage += "\nتراکنش با موفقیت انجام شد...\nend";
                }
                else
                {
                    updateneed = false;
                    Sign = false;
                    UPInfo = info;
                    UPEventMessage += "\nسیستم نیازی به بروز رسانی ندارد...\nend";
                }
            },
            delegate (Exception ex)
            {
                Sign = false;
                UPEventMessage = UPEventMessage + "\nخطادر دریافت اطلاعات: " + DescribeWsException(ex) + "\nend";
            });
        }

        // 7) Update (download client update)
        public void Update(object Param2)
        {
            // Downloads one update part; Param2 is "version|index", and an index that does not
            // parse becomes 0.
            downloadcomplate = false;
            downloadUpFile = null;

            // A busy call writes to the send/receive text, not to the update text.
            if (SRConnect)
            {
                SREventMessage += Busy();
                return;
            }
            UPEventMessage += "\nدر حال برقراری ارتباط با مرکز جهت بارگیری فایل ";
            SRConnect = true;
            string param = Param2 == null ? "" : Param2.ToString();
            var parts = param.Split('|');
            string version = parts[0];
            int index = parts.Length > 1 ? (int)ParseLong(parts[1]) : 0;

            RunInBackground(delegate
            {
                UPEventMessage += "\nبرقراری ارتباط با مرکز...";
                var data = PostBytes("/LabSync/UpdateFile", ClientInfo(new { Version = version, Index = index }));
                UPEventMessage += "\nدریافت پاسخ از مرکز...";

                downloadUpFile = data;
                UPFile = data;
                if (data != null)
                {
                    // Keep a local copy of the downloaded file
                    try
                    {
                        // The copy is saved as "version_index.dmc" in the Update folder; the
                        // resolved path must begin with that folder, so a version such as "..\x"
                        // that resolves outside it is not written.
                        string updateDir = System.IO.Path.GetFullPath("Update");
                        string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(updateDir,
                            version + "_" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".dmc"));
                        if (target.StartsWith(updateDir.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            // Write errors, including a missing Update folder, are ignored and the
                            // download still counts as successful.
                            System.IO.File.WriteAllBytes(target, data);
                        }
                    }
                    catch
                    {
                    }
                    Sign = true;
                    UPEventMessage += "\nبارگیری با موفقیت انجام شد...\nend";
                }
                else
                {
                    Sign = false;
                    UPEventMessage += "\nبارگیری با خطا مواجه شد...\nend";
                }
                // Set last, so a poller that sees it already finds DownloadUpFile filled; the
                // error handler also sets it after clearing the file.
                downloadcomplate = true;
            },
            delegate (Exception ex)
            {
                Sign = false;
                downloadUpFile = null;
                downloadcomplate = true;
                UPEventMessage = UPEventMessage + "\nخطادر دریافت اطلاعات: " + DescribeWsException(ex) + "\nend";
            });
        }

        // Synchronous version/file check for programmatic updates.
        // Returns the result code, version and the list of files.
        public WsUpdatePackage GetUpdatePackage(string currentVersion)
        {
            // Runs on the calling thread without the busy flag, and exceptions from Post reach the
            // caller.
            var data = Post("/LabSync/UpdateInfo", ClientInfo(new { Version = currentVersion ?? "" }));
            var package = new WsUpdatePackage
            {
                Result = Str(data, "result"),
                Version = Str(data, "version"),
                Description = Str(data, "description"),
                Date = Str(data, "date")
            };
            // Each file entry is read case-insensitively; a size that does not parse becomes 0.
            var files = (data as JObject)?.GetValue("files", StringComparison.OrdinalIgnoreCase) as JArray;
            if (files != null)
            {
                foreach (var file in files)
                {
                    package.Files.Add(new WsUpdateFile
                    {
                        FileName = Str(file, "fileName"),
                        Size = ParseLong(Str(file, "size")),
                        Version = Str(file, "version"),
                        Hash = Str(file, "hash")
                    });
                }
            }
            return package;
        }

        // Downloads a single file of a version. null: file not found (404).
        public byte[] DownloadUpdateFile(string version, string fileName)
        {
            // Same endpoint as Update, but a file is selected by name instead of by index; blocks
            // the caller and throws on errors other than 404.
            return PostBytes("/LabSync/UpdateFile", ClientInfo(new { Version = version, FileName = fileName }));
        }

        // Reports a completed update to the server.
        public bool ReportUpdateCompleted(string version)
        {
            var data = Post("/LabSync/UpdateCompleted", ClientInfo(new { Version = version })) as JObject;
            var v = data?.GetValue("success", StringComparison.OrdinalIgnoreCase);
            // Only a JSON boolean true counts as success; the text "true" or a missing property
            // gives false.
            return v != null && v.Type == JTokenType.Boolean && v.Value<bool>();
        }

        public bool GetSign()
        {
            return Sign;
        }

        public string GetReturnCode()
        {
            return ReturnCode;
        }

        public string GetUPInfo()
        {
            return UPInfo;
        }

        public byte[] GetUPFile()
        {
            return UPFile;
        }

        public string GetEventMessage(string WS)
        {
            // "SR" selects the send/receive text and "UP" the update text; any other value gives
            // "".
            if (WS == "SR")
            {
                return SREventMessage;
            }
            if (WS == "UP")
            {
                return UPEventMessage;
            }
            return "";
        }

        public void ClearEventMessage()
        {
            SREventMessage = "";
            UPEventMessage = "";
        }

        public string GetTL()
        {
            return tablelist;
        }

        public bool GetUPNeed()
        {
            return UpdateNeed;
        }

        public bool GetReciveNeed()
        {
            return Reciveneed;
        }

        #region data contracts

        /// <summary>
        /// One row sent by the server to ClientUpdate: target table, operation "i" or "d", key
        /// clause and column values.
        /// </summary>
        private sealed class IncomingRow
        {
            public long EventLogId { get; set; }
            public string Table { get; set; }
            public string Op { get; set; }
            public string Key { get; set; }
            public string LabCode { get; set; }
            public string Rate { get; set; }
            public Dictionary<string, string> Values { get; set; }
        }

        /// <summary>
        /// Response of ClientUpdate; LastEventLogId becomes the stored LabLog id once every item is
        /// applied.
        /// </summary>
        private sealed class ClientUpdateResponse
        {
            public string Result { get; set; }
            public long LastEventLogId { get; set; }
            public List<IncomingRow> Items { get; set; }
        }

        /// <summary>
        /// One row sent to the server: inserts carry Values and deletes carry Keys, and the unused
        /// one stays null.
        /// </summary>
        private sealed class SendItem
        {
            public long EventLogId { get; set; }
            public string Table { get; set; }
            public string Op { get; set; }
            public string Receiver { get; set; }
            public Dictionary<string, string> Values { get; set; }
            public Dictionary<string, string> Keys { get; set; }
        }

        private sealed class SkippedItem
        {
            public long EventLogId { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Server answer to a pack; Applied plus the number of Skipped items must equal the number
        /// of items sent.
        /// </summary>
        private sealed class SendResponse
        {
            public string Result { get; set; }
            public bool Success { get; set; }
            public int Applied { get; set; }
            public List<SkippedItem> Skipped { get; set; }
            public string Error { get; set; }
        }

        #endregion

        #region local schema and row reading

        /// <summary>
        /// A local column as read from sys.columns; Writable and IsString decide how
        /// ApplyIncomingRow and ToParameter handle it.
        /// </summary>
        private sealed class LocalColumn
        {
            public string Name;
            public string Type;
            public bool IsNullable;
            public bool Writable;
            public bool IsString;
        }

        /// <summary>
        /// Guards the schema cache; the query itself runs outside the lock, so two threads may read
        /// the same table and the later result is kept.
        /// </summary>
        private static readonly object schemaLock = new object();
        private static readonly Dictionary<string, List<LocalColumn>> localSchema = new Dictionary<string, List<LocalColumn>>(StringComparer.OrdinalIgnoreCase);
        // Format check on table names
        private static readonly Regex SafeName = new Regex(@"^\w+$", RegexOptions.Compiled);
        // Accepted key clause form: Where (X_Y=N'..' and X_Z=N'..')
        private static readonly Regex KeyClause = new Regex(@"^\s*Where\s*\(\s*\w+\s*=\s*N?'(?:[^']|'')*'(\s+and\s+\w+\s*=\s*N?'(?:[^']|'')*')*\s*\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures a field name and its quoted value, with doubled quotes allowed inside the
        /// value.
        /// </summary>
        private static readonly Regex KeyPair = new Regex(@"(\w+)\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.Compiled);
        /// <summary>
        /// Text types keep an empty value as empty text instead of turning it into NULL.
        /// </summary>
        private static readonly HashSet<string> StringTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "nvarchar", "varchar", "nchar", "char", "ntext", "text", "xml", "sysname" };
        /// <summary>
        /// Columns of these types are never written by ApplyIncomingRow.
        /// </summary>
        private static readonly HashSet<string> BinaryTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "image", "varbinary", "binary", "timestamp", "rowversion" };

        // Columns of a local table (name, type, nullable), cached per table.
        private static List<LocalColumn> GetLocalColumns(string table)
        {
            // Columns are cached per table name, case-insensitively, for the life of the process.
            lock (schemaLock)
            {
                List<LocalColumn> cached;
                if (localSchema.TryGetValue(table, out cached))
                {
                    return cached;
                }
            }
            var list = new List<LocalColumn>();
            // The table is looked up as [dbo].[name], so only tables in the dbo schema are found;
            // an unknown table gives no rows.
            var dt = DLSQLC.DLSQLC.sqlselect(
                "SELECT c.name, TYPE_NAME(c.system_type_id) AS type_name, c.is_nullable, c.is_identity, c.is_computed " +
                "FROM sys.columns c WHERE c.object_id = OBJECT_ID(@t) ORDER BY c.column_id",
                new System.Data.SqlClient.SqlParameter[] { new System.Data.SqlClient.SqlParameter("@t", System.Data.SqlDbType.NVarChar, 300) { Value = "[dbo].[" + table + "]" } });
            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    string type = row["type_name"].ToString();
                    bool identity = Convert.ToBoolean(row["is_identity"]);
                    bool computed = Convert.ToBoolean(row["is_computed"]);
                    list.Add(new LocalColumn
                    {
                        Name = row["name"].ToString(),
                        Type = type,
                        IsNullable = Convert.ToBoolean(row["is_nullable"]),
                        IsString = StringTypes.Contains(type),
                        Writable = !identity && !computed && !BinaryTypes.Contains(type)
                    });
                }
            }
            // Empty results are not cached, so a missing table is queried again on each call.
            if (list.Count > 0)
            {
                lock (schemaLock)
                {
                    localSchema[table] = list;
                }
            }
            return list;
        }

        private static System.Data.SqlClient.SqlParameter ToParameter(string name, LocalColumn column, string value)
        {
            // Every value is sent as NVarChar(max) and SQL Server converts it to the column's
            // type; for example "" for a nullable int column becomes NULL, while "" for an
            // nvarchar column stays "".
            var p = new System.Data.SqlClient.SqlParameter(name, System.Data.SqlDbType.NVarChar, -1);
            // An empty value becomes NULL only for nullable non-text columns.
            if (value == null || (value.Length == 0 && !column.IsString && column.IsNullable))
            {
                p.Value = DBNull.Value;
            }
            else
            {
                p.Value = value;
            }
            return p;
        }

        // Example: key = "Where (LabCode='x' and PackID=N'123')" -> the local row, if any
        // sqlselect swallows errors and returns an empty DataSet; a read that ran always has a table (maybe without rows).
        // A failed read throws, so that it is not taken for a missing row.
        private static DataRow SelectLocalRow(string table, string @where)
        {
            // Only the first matching row is read; a read that ran but found nothing gives null.
            var ds = DLSQLC.DLSQLC.sqlselect("SELECT top(1)* FROM [" + table + "] " + @where);
            if (ds == null || ds.Tables.Count == 0)
            {
                throw new InvalidOperationException("خواندن ردیف محلی ناموفق بود: " + DLSQLC.DLSQLC.ErrorHandle());
            }
            return ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        // Whether the laboratory already has a row for this key (Update vs Insert)
        private static bool IsRecord(string table, string @where)
        {
            // A failed read counts as "no row", which makes ApplyIncomingRow insert.
            try
            {
                return SelectLocalRow(table, @where) != null;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static long ParseLong(string value)
        {
            long n;
            // Null, blank, non-integer or out-of-range text gives 0 after trimming; for example "
            // 42 " gives 42 and "4a" gives 0.
            return long.TryParse((value ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        #endregion
    }
}

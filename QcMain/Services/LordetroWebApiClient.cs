/*
 * Wraps the server's HTTP API for the desktop app. Sign-in, sign-up and claim updates store the
 * returned access and refresh tokens in the application settings and push the access token onto
 * both HTTP clients, so every later call is authenticated. Most read calls go through
 * GetJsonAsync, and LabSync calls go through PostLabSyncDataAsync. These turn a non-success status
 * into an InvalidOperationException with a Persian user-facing message, while the auth and AI
 * calls return result objects instead of throwing. Responses are read leniently: Tok tries several
 * spellings of each field, and a "Data"/"data" envelope is unwrapped when present.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Facad;
using Newtonsoft.Json.Linq;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// فراخوانی REST API وب
    /// </summary>
    public class LordetroWebApiClient : IDisposable
    {
        /// <summary>
        /// Shared client for every non-AI call, with a 45-second timeout; it carries the Bearer
        /// header set by ApplyToken.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Separate client for /AI/Complete with a 120-second timeout, so long completions are not
        /// cut off by the 45-second limit of the other client.
        /// </summary>
        private readonly HttpClient _aiHttp;
        /// <summary>
        /// Stored without a trailing slash; every call appends a path that starts with "/", giving
        /// exactly one separator.
        /// </summary>
        private readonly string _baseUrl;

        public LordetroWebApiClient()
        {
            // Falls back to a built-in default when the app setting is missing. A configured value
            // ending in "/" has that slash removed by TrimEnd.
            _baseUrl = (System.Configuration.ConfigurationManager.AppSettings["LordetroApiBaseUrl"]
                        ?? "https://api.lordetro.example").TrimEnd('/');
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            _aiHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // Applies any token saved by an earlier session, so a restarted app is authenticated
            // before any sign-in call.
            ApplyToken(Properties.Settings.Default.ApiAccessToken);
        }

        /// <summary>
        /// Reads the persisted setting rather than the headers. It is true whenever a non-blank
        /// token has been saved, including one the server may no longer accept.
        /// </summary>
        public bool HasToken => !string.IsNullOrWhiteSpace(Properties.Settings.Default.ApiAccessToken);

        /// <summary>
        /// Keeps three places in step: the general client, the AI client and
        /// Facad.Facad.WSSetApiToken. Passing null or blank clears the Authorization header on both
        /// clients.
        /// </summary>
        public void ApplyToken(string token)
        {
            ApplyBearer(_http, token);
            ApplyBearer(_aiHttp, token);
            Facad.Facad.WSSetApiToken(token);
        }

        private static void ApplyBearer(HttpClient client, string token)
        {
            // The old header is cleared first, so a blank token leaves the client unauthenticated
            // instead of keeping the previous one.
            client.DefaultRequestHeaders.Authorization = null;
            if (!string.IsNullOrWhiteSpace(token))
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
            }
        }

        public async Task<bool> SignInAsync(string username, string password)
        {
            var r = await SignInDetailedAsync(username, password).ConfigureAwait(false);
            // A null result or a failed sign-in both map to false; callers that need the reason or
            // the lab list use SignInDetailedAsync.
            return r != null && r.Ok;
        }

        public async Task<WebAuthResult> SignInDetailedAsync(string username, string password)
        {
            // OrgList starts empty so callers can enumerate it on every path, including the
            // exception path.
            var result = new WebAuthResult { OrgList = new System.Collections.Generic.List<WebLabShort>() };
            try
            {
                var payload = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Username = username,
                    Password = password
                });

                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync(_baseUrl + "/Auth/SignIn", content).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    result.HttpStatus = (int)response.StatusCode;
                    // The server's own message is captured before the success checks, so both
                    // success and failure results carry it when present.
                    result.Message = ReadMessage(body);
                    var root = TryParseObject(body);
                    // The field name is tried with both casings because the envelope may be
                    // serialized as "Data" or "data". A non-JSON body yields null here and falls
                    // to the failure branch.
                    var data = root?["Data"] ?? root?["data"];
                    bool success = root?.Value<bool?>("Success") ?? root?.Value<bool?>("success") ?? false;

                    // Three conditions must all hold: a 2xx status, a Success flag of true, and a
                    // Data element. A 200 response with Success false is still treated as failure.
                    if (response.IsSuccessStatusCode && success && data != null)
                    {
                        // Persists the tokens and the username and re-applies the header.
                        // Result.Token is then read back from settings, so Ok depends on what is
                        // stored after this call.
                        ApplyAuthData(data, username);
                        result.Token = Properties.Settings.Default.ApiAccessToken;
                        result.RefreshToken = Properties.Settings.Default.ApiRefreshToken;
                        result.OrgList = ReadOrgList(data);
                        result.Ok = !string.IsNullOrWhiteSpace(result.Token);
                        return result;
                    }

                    result.Ok = false;
                    // Status-based fallbacks are used only when the server sent no message. 402
                    // gives "Login_NewUser" and 409 gives "Login_InvalidCredentials"; other
                    // statuses keep an empty message.
                    if (string.IsNullOrWhiteSpace(result.Message))
                    {
                        if (result.HttpStatus == 402)
                            result.Message = "Login_NewUser";
                        else if (result.HttpStatus == 409)
                            result.Message = "Login_InvalidCredentials";
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Ok = false;
                // HttpStatus 0 marks a failure that produced no HTTP response, such as a network
                // error or timeout, as opposed to a server rejection.
                result.HttpStatus = 0;
                result.Message = ex.Message;
                return result;
            }
        }

        public async Task<WebAuthResult> SignUpAsync(string firstName, string lastName, string meli,
            string mobile, string password, string sex)
        {
            var result = new WebAuthResult { OrgList = new System.Collections.Generic.List<WebLabShort>() };
            try
            {
                // A null sex is sent as an empty string. The other fields are serialized as given,
                // so nulls reach the server as JSON null.
                var payload = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    FirstName = firstName,
                    LastName = lastName,
                    Meli = meli,
                    Mobile = mobile,
                    Password = password,
                    Sex = sex ?? ""
                });

                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync(_baseUrl + "/Auth/SignUp", content).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    result.HttpStatus = (int)response.StatusCode;
                    result.Message = ReadMessage(body);
                    var root = TryParseObject(body);
                    var data = root?["Data"] ?? root?["data"];
                    bool success = root?.Value<bool?>("Success") ?? root?.Value<bool?>("success") ?? false;

                    if (response.IsSuccessStatusCode && success && data != null)
                    {
                        // The national code (meli) is stored as the username after sign-up,
                        // because no separate username exists at this point.
                        ApplyAuthData(data, meli);
                        result.Token = Properties.Settings.Default.ApiAccessToken;
                        result.RefreshToken = Properties.Settings.Default.ApiRefreshToken;
                        result.OrgList = ReadOrgList(data);
                        result.Ok = !string.IsNullOrWhiteSpace(result.Token);
                        return result;
                    }

                    // Unlike sign-in, no status-based fallback message is set here; the result
                    // carries whatever message the server returned, possibly empty.
                    result.Ok = false;
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.HttpStatus = 0;
                result.Message = ex.Message;
                return result;
            }
        }

        public async Task<WebAuthResult> UpdateClaimAsync(string labCode)
        {
            var result = new WebAuthResult { OrgList = new System.Collections.Generic.List<WebLabShort>() };
            try
            {
                // Asks the server to reissue the token for the chosen laboratory code. On success
                // the stored tokens are replaced through ApplyAuthData.
                var payload = Newtonsoft.Json.JsonConvert.SerializeObject(new { LaboratoryCode = labCode });
                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync(_baseUrl + "/Auth/UpdateClaim", content).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    result.HttpStatus = (int)response.StatusCode;
                    result.Message = ReadMessage(body);
                    var root = TryParseObject(body);
                    var data = root?["Data"] ?? root?["data"];
                    bool success = root?.Value<bool?>("Success") ?? root?.Value<bool?>("success") ?? false;

                    if (response.IsSuccessStatusCode && success && data != null)
                    {
                        // Reuses the username saved by the last sign-in or sign-up, since this
                        // request has none of its own.
                        ApplyAuthData(data, Properties.Settings.Default.ApiUsername);
                        result.Token = Properties.Settings.Default.ApiAccessToken;
                        result.RefreshToken = Properties.Settings.Default.ApiRefreshToken;
                        result.OrgList = ReadOrgList(data);
                        result.Ok = !string.IsNullOrWhiteSpace(result.Token);
                        return result;
                    }

                    result.Ok = false;
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.HttpStatus = 0;
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Unlike the auth calls, this throws on a non-2xx status. A body that is not JSON, or has
        /// no array, gives an empty list instead.
        /// </summary>
        public async Task<System.Collections.Generic.List<WebLabCatalogItem>> GetLaboratoryCatalogAsync()
        {
            using (var response = await _http.GetAsync(_baseUrl + "/Laboratory/LaboratoryGetAllList").ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // Uses the server message when one exists; otherwise the text is the endpoint
                    // name and the numeric status, for example "LaboratoryGetAllList 500".
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(ReadMessage(body))
                            ? "LaboratoryGetAllList " + ((int)response.StatusCode)
                            : ReadMessage(body));
                }
                Newtonsoft.Json.Linq.JToken root;
                try { root = Newtonsoft.Json.Linq.JToken.Parse(body); }
                catch { return new System.Collections.Generic.List<WebLabCatalogItem>(); }

                // Accepts either a bare JSON array or an object whose Data/data property is an
                // array; any other shape leaves arr null.
                var arr = root as Newtonsoft.Json.Linq.JArray;
                if (arr == null)
                    arr = (root as Newtonsoft.Json.Linq.JObject)?["Data"] as Newtonsoft.Json.Linq.JArray
                          ?? (root as Newtonsoft.Json.Linq.JObject)?["data"] as Newtonsoft.Json.Linq.JArray;

                var list = new System.Collections.Generic.List<WebLabCatalogItem>();
                if (arr == null) return list;

                foreach (var x in arr)
                {
                    var code = FormatLabCode(Tok(x, "LaboratoryCode", "laboratoryCode", "Laboratory_Code"));
                    // Rows with no code, or code 0, are dropped, since FormatLabCode maps "0.0" to
                    // "0" as well.
                    if (code == "" || code == "0") continue;
                    list.Add(new WebLabCatalogItem
                    {
                        Code = code,
                        Name = Tok(x, "LaboratoryName", "laboratoryName", "Laboratory_Name"),
                        Province = Tok(x, "ProvinceName", "provinceName"),
                        County = Tok(x, "CountyName", "countyName")
                    });
                }
                // Sorts by name with the current culture, so ordering follows the user's locale; a
                // null name sorts as an empty string.
                list.Sort((a, b) => string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCulture));
                return list;
            }
        }

        /// <summary>
        /// Normalizes a lab code that may arrive as a JSON number. "1241013788.0" parses to a whole
        /// decimal and becomes "1241013788", and "1,234" becomes "1234" because NumberStyles.Number
        /// allows group separators. "12.5" is not whole, so it is returned trimmed as "12.5", and
        /// non-numeric text is returned trimmed.
        /// </summary>
        private static string FormatLabCode(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // JSON عدد مثل 1241013788.0 → "1241013788"
            if (decimal.TryParse(raw.Trim(), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal d)
                && d == decimal.Truncate(d))
                return decimal.Truncate(d).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Reached for non-numeric text or a fractional number; only surrounding whitespace is
            // removed.
            return raw.Trim();
        }

        public async Task<WebLaboratoryInfo> GetMyLaboratoryAsync()
        {
            using (var response = await _http.GetAsync(_baseUrl + "/Laboratory/GetMyLaboratory").ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A non-2xx status throws, using the server message or "GetMyLaboratory" plus the
                // status code.
                if (!response.IsSuccessStatusCode)
                {
                    var message = ReadMessage(body);
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                        ? ("GetMyLaboratory " + (int)response.StatusCode)
                        : message);
                }

                var root = TryParseObject(body);
                // Falls back to the root object when there is no envelope. For {"Data": null} the
                // lookup returns a JSON-null token rather than C# null, and the next check turns
                // it into a null result.
                var data = root?["Data"] ?? root?["data"] ?? root;
                if (data == null || data.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                    return null;

                // Each property tries underscore, camel-case and sometimes short names in order. A
                // missing field becomes "", and Active is parsed by TokBool, so it can be null.
                return new WebLaboratoryInfo
                {
                    Code = Tok(data, "Laboratory_Code", "laboratory_Code", "laboratoryCode", "code"),
                    Name = Tok(data, "Laboratory_Name", "laboratory_Name", "laboratoryName", "name"),
                    Fanni = Tok(data, "Laboratory_Fanni", "laboratory_Fanni", "laboratoryFanni"),
                    Madrak = Tok(data, "Laboratory_Madrak", "laboratory_Madrak", "laboratoryMadrak"),
                    StartYear = Tok(data, "Laboratory_StartYear", "laboratory_StartYear", "laboratoryStartYear"),
                    MNumber = Tok(data, "Laboratory_MNumber", "laboratory_MNumber", "laboratoryMNumber"),
                    ActiveShift = Tok(data, "Laboratory_ActiveShift", "laboratory_ActiveShift", "laboratoryActiveShift"),
                    Tel = Tok(data, "Laboratory_Tel", "laboratory_Tel", "laboratoryTel"),
                    Address = Tok(data, "Laboratory_Address", "laboratory_Address", "laboratoryAddress"),
                    PostalCode = Tok(data, "Laboratory_PostalCode", "laboratory_PostalCode", "laboratoryPostalCode"),
                    Province = Tok(data, "Laboratory_Province", "laboratory_Province", "laboratoryProvince"),
                    UniversityCode = Tok(data, "Laboratory_UniversityCode", "laboratory_UniversityCode", "laboratoryUniversityCode"),
                    CountyCode = Tok(data, "Laboratory_CountyCode", "laboratory_CountyCode", "laboratoryCountyCode"),
                    Mobile = Tok(data, "Laboratory_Mobile", "laboratory_Mobile", "laboratoryMobile"),
                    Email = Tok(data, "Laboratory_Email", "laboratory_Email", "laboratoryEmail"),
                    Type = Tok(data, "Laboratory_Type", "laboratory_Type", "laboratoryType"),
                    Rate = Tok(data, "Laboratory_Rate", "laboratory_Rate", "laboratoryRate"),
                    Status = Tok(data, "Laboratory_Status", "laboratory_Status", "laboratoryStatus"),
                    Active = TokBool(data, "Laboratory_Active", "laboratory_Active", "laboratoryActive")
                };
            }
        }

        public async Task<WebProfileInfo> GetProfileAsync(string meli)
        {
            // The national code is URL-escaped and null is sent as empty. Any non-2xx status or
            // unparseable body makes this method return null rather than throw.
            var url = _baseUrl + "/Auth/GetProfile?meliCode=" + Uri.EscapeDataString(meli ?? "");
            using (var response = await _http.GetAsync(url).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return null;
                var root = TryParseObject(body);
                var data = root?["Data"] ?? root?["data"] ?? root;
                if (data == null)
                    return null;
                return new WebProfileInfo
                {
                    MeliCode = Tok(data, "Person_MeliCode", "person_MeliCode", "meliCode"),
                    FirstName = Tok(data, "Person_Name", "person_Name", "firstName"),
                    LastName = Tok(data, "Person_LName", "person_LName", "lastName"),
                    Mobile = Tok(data, "Person_Mobail", "person_Mobail", "mobile"),
                    ImageUrl = Tok(data, "Person_Image", "person_Image", "personImage"),
                    Password = Tok(data, "Person_Pass", "person_Pass", "password", "Password")
                };
            }
        }

        /// <summary>
        /// پروفایل فردی QcMain برای همگام‌سازی تصویر
        /// </summary>
        public async Task<WebQcUserProfileWithAvatar> GetQcUserProfileWithAvatarAsync(string meli)
        {
            // Same lenient pattern as GetProfileAsync, adding avatar fields. AvatarBase64 is
            // returned as the raw string, with no decoding here.
            var url = _baseUrl + "/QcLogin/GetUserProfileWithAvatar?meliCode=" + Uri.EscapeDataString(meli ?? "");
            using (var response = await _http.GetAsync(url).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return null;
                var root = TryParseObject(body);
                var data = root?["Data"] ?? root?["data"] ?? root;
                if (data == null)
                    return null;
                return new WebQcUserProfileWithAvatar
                {
                    MeliCode = Tok(data, "Person_MeliCode", "person_MeliCode", "meliCode"),
                    FirstName = Tok(data, "Person_Name", "person_Name", "firstName"),
                    LastName = Tok(data, "Person_LName", "person_LName", "lastName"),
                    Mobile = Tok(data, "Person_Mobail", "person_Mobail", "mobile"),
                    PersonImageName = Tok(data, "Person_Image", "person_Image", "personImage"),
                    AvatarBase64 = Tok(data, "AvatarBase64", "avatarBase64"),
                    AvatarMimeType = Tok(data, "AvatarMimeType", "avatarMimeType"),
                    AvatarFileName = Tok(data, "AvatarFileName", "avatarFileName"),
                    AvatarId = Tok(data, "AvatarId", "avatarId")
                };
            }
        }

        /// <summary>
        /// دسترسی مدیریت آزمایشگاه یک کاربر در آزمایشگاه (HasOrganizationManager)
        /// </summary>
        public async Task<bool> HasOrganizationManagerAsync(string userId, string labCode)
        {
            // Both query values are escaped, and null becomes empty. Every failure path, including
            // a non-2xx status or missing Data, returns false.
            var url = _baseUrl + "/QcLogin/HasOrganizationManager?userId=" + Uri.EscapeDataString(userId ?? "")
                      + "&labCode=" + Uri.EscapeDataString(labCode ?? "");
            using (var response = await _http.GetAsync(url).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return false;
                var root = TryParseObject(body);
                var data = root?["Data"] ?? root?["data"];
                if (data == null) return false;
                // A JSON boolean is read directly. A string such as "true" or "False" goes through
                // bool.TryParse. Anything else, for example the number 1 (text "1"), fails to
                // parse and yields false.
                if (data.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
                    return data.Value<bool>();
                return bool.TryParse(data.ToString(), out var b) && b;
            }
        }

        public async Task<System.Collections.Generic.List<string>> GetUserRolesAsync(string userId, string labCode)
        {
            var url = _baseUrl + "/Auth/GetUserRoles?userId=" + Uri.EscapeDataString(userId ?? "") + "&labCode=" + Uri.EscapeDataString(labCode ?? "");
            using (var response = await _http.GetAsync(url).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return new System.Collections.Generic.List<string>();
                // Unlike TryParseObject, this parse is not guarded, so a 2xx response whose body
                // is not JSON throws to the caller.
                var token = Newtonsoft.Json.Linq.JToken.Parse(body);
                var arr = token as Newtonsoft.Json.Linq.JArray;
                if (arr == null)
                    arr = (token as Newtonsoft.Json.Linq.JObject)?["Data"] as Newtonsoft.Json.Linq.JArray
                          ?? (token as Newtonsoft.Json.Linq.JObject)?["data"] as Newtonsoft.Json.Linq.JArray;
                if (arr == null)
                    return new System.Collections.Generic.List<string>();
                var list = new System.Collections.Generic.List<string>();
                foreach (var x in arr)
                {
                    // JSON nulls are skipped. String entries come out as their plain text, while
                    // object entries would come out as JSON text.
                    if (x != null && x.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                        list.Add(x.ToString());
                }
                return list;
            }
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetRolesByLabCodeAsync(string labCode)
        {
            // The relative path is passed to GetJsonAsync, which adds the base URL and throws on a
            // non-2xx status.
            var url = "/Role/RoleGetAllByLabCode?labCode=" + Uri.EscapeDataString(labCode ?? "");
            return await GetJsonAsync(url).ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetUserInRolesAsync()
        {
            // Returns the raw JSON token unchanged, leaving its shape to the caller; an empty body
            // becomes an empty array.
            return await GetJsonAsync("/Role/UserInRoleGetAll").ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetPersonelsAsync()
        {
            // Same raw GetJsonAsync pattern; the caller interprets the returned token.
            return await GetJsonAsync("/Personel/GetPersonels").ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetActivePersonelsAsync(bool active = true)
        {
            // The flag is written as lowercase "true" or "false" in the query string.
            var url = "/Personel/GetActivePersonels?Active=" + (active ? "true" : "false");
            return await GetJsonAsync(url).ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetIWorkersAsync()
        {
            // Raw GET through GetJsonAsync; a non-2xx status throws with a user-facing message.
            return await GetJsonAsync("/IWorker/GetIWorkers").ConfigureAwait(false);
        }

        public async Task<bool> ForgotPasswordAsync(string username)
        {
            // The username goes in the query string with an empty JSON body. Only the status is
            // reported, and network errors are not caught here.
            var url = _baseUrl + "/Auth/ForgotPassword?Username=" + Uri.EscapeDataString(username ?? "");
            using (var response = await _http.PostAsync(url, new StringContent("", Encoding.UTF8, "application/json"))
                .ConfigureAwait(false))
                return response.IsSuccessStatusCode;
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetWorkGroupsAsync()
        {
            // Raw GET; the caller reads the work-group list from the returned token.
            return await GetJsonAsync("/WorkGroup/GetWorkGroups").ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetWorkGroupPersonelListAsync(string workGroupCode)
        {
            // A null work-group code is sent as an empty query value.
            var url = "/WorkGroup/GetWorkGroupPersonelList?workGroupCode=" + Uri.EscapeDataString(workGroupCode ?? "");
            return await GetJsonAsync(url).ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetInstrumentsAsync()
        {
            // Raw GET of the instrument list through GetJsonAsync.
            return await GetJsonAsync("/Instrument/GetInstruments").ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetInstrumentsByWorkGroupAsync(string qcForm)
        {
            // The QC form is sent under the query key "qcf"; null becomes empty.
            var url = "/Instrument/GetInstrumentsByWorkGroup?qcf=" + Uri.EscapeDataString(qcForm ?? "");
            return await GetJsonAsync(url).ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetSerumControlListAsync(string level, string form)
        {
            // A blank level is rejected before any request is made, with the same text that
            // UserFacingHttpError gives for a 400 response.
            if (string.IsNullOrWhiteSpace(level))
                throw new InvalidOperationException("درخواست نامعتبر بود. دوباره تلاش کنید.");
            // The level is trimmed and escaped. A null form defaults to "Biochemistry".
            var url = string.Format("/QC/GetSerumControlListInDateAsync?level={0}&form={1}",
                Uri.EscapeDataString(level.Trim()),
                Uri.EscapeDataString(form ?? "Biochemistry"));
            return await GetJsonAsync(url).ConfigureAwait(false);
        }

        /// <summary>
        /// تست دروازهٔ LabSync (CheckConnection) — نتیجهٔ خام وب
        /// </summary>
        public async Task<string> GetLabSyncGateResultAsync()
        {
            // EntryCode is fixed at 0 and, like every LabSync call here, the version and system
            // info are attached. The unwrapped Result field is returned as text, or "" when
            // absent.
            var data = await PostLabSyncDataAsync("/LabSync/CheckConnection",
                new
                {
                    EntryCode = 0,
                    UpVer = SafeUpVer(),
                    SystemInfo = SafeSystemInfo()
                }).ConfigureAwait(false);
            return Tok(data, "Result", "result") ?? "";
        }

        /// <summary>
        /// سرم‌کنترل‌های فعال — POST LabSync.
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JToken> GetSerumControlsInLabAsync(string formId)
        {
            // A null formId defaults to "1". PostLabSyncAsync returns the Items array when present
            // and throws on a rejecting Result.
            return await PostLabSyncAsync("/LabSync/SerumControlsInLab", new
            {
                FormId = formId ?? "1",
                UpVer = SafeUpVer(),
                SystemInfo = SafeSystemInfo()
            }).ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetSerumControlInLabTestsAsync(string formId, string serial, string company)
        {
            // Serial and company default to empty strings so the JSON body always has both fields.
            return await PostLabSyncAsync("/LabSync/SerumControlInLabTests", new
            {
                FormId = formId ?? "1",
                Serial = serial ?? "",
                Company = company ?? "",
                UpVer = SafeUpVer(),
                SystemInfo = SafeSystemInfo()
            }).ConfigureAwait(false);
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetInstrumentControlsAsync()
        {
            // Only the version and system info are sent; the server identifies the lab from the
            // Bearer token on the request.
            return await PostLabSyncAsync("/LabSync/InstrumentControls", new
            {
                UpVer = SafeUpVer(),
                SystemInfo = SafeSystemInfo()
            }).ConfigureAwait(false);
        }

        public async Task<System.Collections.Generic.List<CatalogHashEntry>> GetMasterCatalogHashesAsync()
        {
            var list = new System.Collections.Generic.List<CatalogHashEntry>();
            // Uses the raw data call rather than PostLabSyncAsync, because it checks Result itself
            // and then reads Items as typed entries.
            var data = await PostLabSyncDataAsync("/LabSync/MasterCatalogHashes", new
            {
                UpVer = SafeUpVer(),
                SystemInfo = SafeSystemInfo()
            }).ConfigureAwait(false);
            if (data == null) return list;
            var result = Tok(data, "Result", "result");
            // Result "1" or "5", or no Result at all, counts as success. For example, "4" throws
            // with the outdated-version message from LabSyncResultMessage.
            if (!string.IsNullOrWhiteSpace(result) && result != "1" && result != "5")
                throw new InvalidOperationException(LabSyncResultMessage(result));

            var arr = (data["Items"] ?? data["items"]) as Newtonsoft.Json.Linq.JArray;
            if (arr == null) return list;
            foreach (var item in arr)
            {
                // Non-object items and items without both an entity and a hash are skipped instead
                // of failing the whole list.
                if (item == null || item.Type != Newtonsoft.Json.Linq.JTokenType.Object) continue;
                var entity = Tok(item, "Entity", "entity");
                var hash = Tok(item, "ContentHash", "contentHash");
                if (string.IsNullOrWhiteSpace(entity) || string.IsNullOrWhiteSpace(hash)) continue;
                long count = 0;
                // A RowCount that cannot be read as a long, for example a non-numeric string,
                // leaves the count at 0 instead of rejecting the entry.
                try
                {
                    var cntTok = item["RowCount"] ?? item["rowCount"];
                    if (cntTok != null && cntTok.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                        count = cntTok.Value<long>();
                }
                catch { }
                // The entity is trimmed and the hash is trimmed and lowercased, so comparisons
                // against locally computed hashes do not depend on case. The scope key is kept as
                // sent.
                list.Add(new CatalogHashEntry
                {
                    Entity = entity.Trim(),
                    ScopeKey = Tok(item, "ScopeKey", "scopeKey") ?? "",
                    ContentHash = hash.Trim().ToLowerInvariant(),
                    RowCount = count
                });
            }
            return list;
        }

        /// <summary>
        /// ارسال دسته‌ای همگام‌سازی موجودی آزمایشگاه به سرور
        /// </summary>
        public async Task<Newtonsoft.Json.Linq.JToken> SendLabSyncClientDataAsync(System.Collections.Generic.IList<object> items)
        {
            // A null list is sent as an empty Items array. The unwrapped response, not just Items,
            // is returned so the caller can read Result.
            return await PostLabSyncDataAsync("/LabSync/SendClientData", new
            {
                Items = items ?? new System.Collections.Generic.List<object>(),
                UpVer = SafeUpVer(),
                SystemInfo = SafeSystemInfo()
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Unwraps LabSync responses for list endpoints. No data gives an empty array; data with
        /// Items is checked for an accepted Result and then Items is returned; data without Items
        /// is returned whole, with no Result check.
        /// </summary>
        private async Task<Newtonsoft.Json.Linq.JToken> PostLabSyncAsync(string relativeUrl, object body)
        {
            var data = await PostLabSyncDataAsync(relativeUrl, body).ConfigureAwait(false);
            if (data == null)
                return new Newtonsoft.Json.Linq.JArray();

            var items = data["Items"] ?? data["items"];
            if (items != null)
            {
                var result = Tok(data, "Result", "result");
                if (!string.IsNullOrWhiteSpace(result) && result != "1" && result != "5")
                    throw new InvalidOperationException(LabSyncResultMessage(result));
                return items;
            }

            return data;
        }

        /// <summary>
        /// پاسخ خام LabSync (شیء با Result و Items) — برای CheckConnection و ارسال داده.
        /// </summary>
        private async Task<Newtonsoft.Json.Linq.JToken> PostLabSyncDataAsync(string relativeUrl, object body)
        {
            // A null body is serialized as an empty JSON object, so the POST always has valid JSON
            // content.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(body ?? new { });
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await _http.PostAsync(_baseUrl + relativeUrl, content).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // The status and at most the first 400 characters of the response are written
                    // to debug output, while the exception carries only the generic Persian
                    // message.
                    System.Diagnostics.Debug.WriteLine("LordetroWebApi POST failed: " + relativeUrl + " => " + (int)response.StatusCode + " " + Truncate(text, 400));
                    throw new InvalidOperationException(UserFacingHttpError(response.StatusCode));
                }
                // An empty successful body becomes an empty object, so callers can index it
                // without a null check.
                if (string.IsNullOrWhiteSpace(text))
                    return new Newtonsoft.Json.Linq.JObject();
                var root = TryParseObject(text);
                // A body that is JSON but not an object, such as a bare array, is returned as
                // parsed; a body that is not JSON makes JToken.Parse throw.
                if (root == null)
                    return Newtonsoft.Json.Linq.JToken.Parse(text);
                return root["Data"] ?? root["data"] ?? root;
            }
        }

        /// <summary>
        /// Maps LabSync Result codes 0, 2, 3, 4 and 6 to specific messages. Any other code gets the
        /// generic sync-failed text. "1" and "5" never arrive here because callers treat them as
        /// success.
        /// </summary>
        private static string LabSyncResultMessage(string result)
        {
            if (result == "2")
                return "احراز هویت وب ناموفق بود. دوباره وارد شوید.";
            if (result == "3")
                return "آزمایشگاه در سامانه وب غیرفعال است.";
            if (result == "4")
                return "نسخه نرم‌افزار قدیمی است. ابتدا به‌روزرسانی کنید.";
            if (result == "6")
                return "این سیستم در سامانه وب فعال نشده است.";
            if (result == "0")
                return "مسیر سرم‌کنترل آزمایشی روی سرور فعال نیست (QcNext).";
            return "همگام‌سازی سرم‌کنترل از سرور انجام نشد.";
        }

        private static string SafeUpVer()
        {
            // Any exception or null from Facad.Facad.GetUpVer becomes "0", so building a LabSync
            // request never fails on this field.
            try { return Facad.Facad.GetUpVer() ?? "0"; }
            catch { return "0"; }
        }

        private static string SafeSystemInfo()
        {
            // Any exception or null becomes an empty string for the same reason.
            try { return Facad.Facad.GetSystemInfo() ?? ""; }
            catch { return ""; }
        }

        public async Task<Newtonsoft.Json.Linq.JToken> GetPeerGroupInitAsync(string level, string form)
        {
            // Unlike GetSerumControlListAsync, the level is neither trimmed nor required; null is
            // sent as empty.
            var url = string.Format("/QC/GetPeerGroup_Init?level={0}&form={1}",
                Uri.EscapeDataString(level ?? ""),
                Uri.EscapeDataString(form ?? "Biochemistry"));
            return await GetJsonAsync(url).ConfigureAwait(false);
        }

        /// <summary>
        /// هوش مصنوعی عمومی — POST /AI/Complete.
        /// </summary>
        public async Task<AiCompleteResult> CompleteAiAsync(AiCompleteRequest request, System.Threading.CancellationToken cancellationToken = default)
        {
            // Failures are reported through the result instead of thrown: a null request, a server
            // rejection, cancellation, a timeout or any other exception.
            var result = new AiCompleteResult();
            if (request == null)
            {
                result.Ok = false;
                // Status 400 is reported locally for a null request without contacting the server.
                result.HttpStatus = 400;
                result.Message = "درخواست خالی است.";
                return result;
            }

            try
            {
                // A dictionary is used so that blank or absent fields are left out of the JSON
                // entirely instead of being sent as null.
                var payload = new System.Collections.Generic.Dictionary<string, object>();
                if (!string.IsNullOrWhiteSpace(request.Prompt))
                    payload["prompt"] = request.Prompt;
                if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                    payload["systemPrompt"] = request.SystemPrompt;

                if (request.Messages != null && request.Messages.Count > 0)
                {
                    var msgs = new System.Collections.Generic.List<object>();
                    foreach (var m in request.Messages)
                    {
                        // Null messages are dropped. A missing role defaults to "user" and missing
                        // content to "".
                        if (m == null) continue;
                        msgs.Add(new
                        {
                            role = m.Role ?? "user",
                            content = m.Content ?? ""
                        });
                    }
                    payload["messages"] = msgs;
                }

                if (request.Options != null)
                {
                    // When Options is non-null, an "options" object is always sent, even if every
                    // inner field is unset and it serializes as {}.
                    var opt = new System.Collections.Generic.Dictionary<string, object>();
                    if (request.Options.Temperature.HasValue)
                        opt["temperature"] = request.Options.Temperature.Value;
                    if (request.Options.MaxTokens.HasValue)
                        opt["maxTokens"] = request.Options.MaxTokens.Value;
                    if (!string.IsNullOrWhiteSpace(request.Options.Language))
                        opt["language"] = request.Options.Language;
                    if (!string.IsNullOrWhiteSpace(request.Options.ResponseFormat))
                        opt["responseFormat"] = request.Options.ResponseFormat;
                    payload["options"] = opt;
                }

                if (request.Metadata != null)
                {
                    // Metadata fields default to empty strings so the server always sees all three
                    // keys.
                    payload["metadata"] = new
                    {
                        feature = request.Metadata.Feature ?? "",
                        labCode = request.Metadata.LabCode ?? "",
                        context = request.Metadata.Context ?? ""
                    };
                }

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                // The AI client with its longer timeout is used, and the caller's token is passed,
                // so either can end the request early.
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await _aiHttp.PostAsync(_baseUrl + "/AI/Complete", content, cancellationToken).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    result.HttpStatus = (int)response.StatusCode;
                    result.Message = ReadMessage(body);

                    var root = TryParseObject(body);
                    bool success = root?.Value<bool?>("Success") ?? root?.Value<bool?>("success") ?? false;
                    var data = root?["Data"] ?? root?["data"];

                    // Success also requires Data to be a non-null JSON value, since the fields
                    // below are read from it.
                    if (response.IsSuccessStatusCode && success && data != null && data.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                    {
                        result.Ok = true;
                        result.CompletionId = Tok(data, "completionId", "CompletionId");
                        result.GeneratedAtUtc = Tok(data, "generatedAtUtc", "GeneratedAtUtc");
                        result.Model = Tok(data, "model", "Model");
                        result.Content = Tok(data, "content", "Content");

                        // Structured output is kept as a JToken only when it is present and not
                        // JSON null; otherwise Json stays unset.
                        var jsonTok = data["json"] ?? data["Json"];
                        if (jsonTok != null && jsonTok.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                            result.Json = jsonTok;

                        var usage = data["usage"] ?? data["Usage"];
                        // Token counts are read only when usage is an object. Each count tries
                        // camel-case, then Pascal-case, and stays null if neither is present.
                        if (usage != null && usage.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                        {
                            result.PromptTokens = usage.Value<int?>("promptTokens") ?? usage.Value<int?>("PromptTokens");
                            result.CompletionTokens = usage.Value<int?>("completionTokens") ?? usage.Value<int?>("CompletionTokens");
                            result.TotalTokens = usage.Value<int?>("totalTokens") ?? usage.Value<int?>("TotalTokens");
                        }

                        // The server's message wins; the fixed "Ai_Complete_Ok" text is used only
                        // when the server sent none.
                        if (string.IsNullOrWhiteSpace(result.Message))
                            result.Message = "Ai_Complete_Ok";
                        return result;
                    }

                    result.Ok = false;
                    // Fallback messages are chosen by status only when the server gave none. 401,
                    // 429, 503 and 400 have specific texts, and other statuses embed the code, for
                    // example 500 gives a message ending "(500)".
                    if (string.IsNullOrWhiteSpace(result.Message))
                    {
                        if (result.HttpStatus == 401)
                            result.Message = "نشست وب منقضی شده است. دوباره وارد شوید.";
                        else if (result.HttpStatus == 429)
                            result.Message = "محدودیت تعداد درخواست. کمی بعد دوباره تلاش کنید.";
                        else if (result.HttpStatus == 503)
                            result.Message = "سرویس هوش مصنوعی موقتاً در دسترس نیست.";
                        else if (result.HttpStatus == 400)
                            result.Message = "درخواست نامعتبر بود.";
                        else
                            result.Message = "خطا در فراخوانی هوش مصنوعی (" + result.HttpStatus + ").";
                    }
                    return result;
                }
            }
            catch (OperationCanceledException)
            {
                result.Ok = false;
                result.HttpStatus = 0;
                // Both a caller cancel and an HttpClient timeout surface as
                // OperationCanceledException. Checking the caller's token separates them, so a
                // timeout reports Cancelled false with the timeout message.
                result.Cancelled = cancellationToken.IsCancellationRequested;
                result.Message = result.Cancelled
                    ? "تحلیل توسط کاربر لغو شد."
                    : "زمان انتظار پاسخ هوش مصنوعی به پایان رسید.";
                return result;
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.HttpStatus = 0;
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// /health یا /QC/GetCompanies روی دامنهٔ وب — خطای DNS/اتصال = آفلاین.
        /// </summary>
        public async Task<bool> ProbeOnlineAsync()
        {
            try
            {
                // A response from /health decides the result directly, so a reachable server that
                // returns 404 there yields false. Only an exception, such as a DNS or connection
                // failure, falls through to the second probe.
                using (var response = await _http.GetAsync(_baseUrl + "/health").ConfigureAwait(false))
                    return response.IsSuccessStatusCode;
            }
            catch
            {
                try
                {
                    // In the fallback, any status except 404 counts as online. For example, 405 or
                    // 500 returns true because the server answered.
                    using (var response = await _http.GetAsync(_baseUrl + "/QC/GetCompanies").ConfigureAwait(false))
                    {
                        // حتی 405 هم نشانهٔ در دسترس بودن سرور است
                        return response.StatusCode != System.Net.HttpStatusCode.NotFound;
                    }
                }
                catch
                {
                    // Both probes threw, so the server is treated as unreachable.
                    return false;
                }
            }
        }

        /// <summary>
        /// Stores the token set returned by an auth call. The access token may be named Token or
        /// AccessToken in either casing, and without one nothing is changed.
        /// </summary>
        private void ApplyAuthData(Newtonsoft.Json.Linq.JToken data, string username)
        {
            var access = Tok(data, "Token", "token", "AccessToken", "accessToken");
            var refresh = Tok(data, "RefreshToken", "refreshToken");
            if (string.IsNullOrWhiteSpace(access))
                return;

            Properties.Settings.Default.ApiAccessToken = access;
            // A missing refresh token is stored as "", which replaces any older value.
            Properties.Settings.Default.ApiRefreshToken = refresh ?? "";
            // A blank username leaves the previously saved username in place.
            if (!string.IsNullOrWhiteSpace(username))
                Properties.Settings.Default.ApiUsername = username;
            // Persists the settings before updating the headers, so the token survives a restart.
            Properties.Settings.Default.Save();
            // Pushes the new token to both HTTP clients and to Facad.Facad.WSSetApiToken.
            ApplyToken(access);
        }

        private static System.Collections.Generic.List<WebLabShort> ReadOrgList(Newtonsoft.Json.Linq.JToken data)
        {
            var list = new System.Collections.Generic.List<WebLabShort>();
            // Missing or non-array OrgList data gives an empty list. Each entry takes its code and
            // name through Tok, without the numeric formatting done by FormatLabCode.
            var arr = (data["OrgList"] ?? data["orgList"]) as Newtonsoft.Json.Linq.JArray;
            if (arr == null)
                return list;
            foreach (var jt in arr)
            {
                if (jt == null) continue;
                list.Add(new WebLabShort
                {
                    LaboratoryCode = Tok(jt, "LaboratoryCode", "laboratoryCode", "Laboratory_Code"),
                    LaboratoryName = Tok(jt, "LaboratoryName", "laboratoryName", "Laboratory_Name")
                });
            }
            return list;
        }

        /// <summary>
        /// Returns null for a blank body, text that is not JSON, or JSON whose root is not an
        /// object, such as an array. This lets callers use ?. chains instead of try/catch.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject TryParseObject(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;
            try { return Newtonsoft.Json.Linq.JObject.Parse(body); }
            catch { return null; }
        }

        private static string ReadMessage(string body)
        {
            var root = TryParseObject(body);
            if (root == null)
                return "";
            // Looks for "Message" then "message"; gives "" when neither exists or the body is not
            // an object.
            return root.Value<string>("Message") ?? root.Value<string>("message") ?? "";
        }

        /// <summary>
        /// Returns the text of the first listed property that exists and is not JSON null, or ""
        /// when none match, so callers never receive null. For {"laboratoryCode": null,
        /// "Laboratory_Code": 12} with names ("LaboratoryCode", "laboratoryCode",
        /// "Laboratory_Code"), the second is skipped as null and "12" is returned.
        /// </summary>
        private static string Tok(Newtonsoft.Json.Linq.JToken data, params string[] names)
        {
            if (data == null)
                return "";
            foreach (var name in names)
            {
                var t = data[name];
                if (t != null && t.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                    return t.ToString();
            }
            return "";
        }

        /// <summary>
        /// Tri-state parse. A JSON true prints as "True" and bool.TryParse accepts it
        /// case-insensitively. "1" and "0" map to true and false, while blank or other text such as
        /// "yes" gives null.
        /// </summary>
        private static bool? TokBool(Newtonsoft.Json.Linq.JToken data, params string[] names)
        {
            var s = Tok(data, names);
            if (string.IsNullOrWhiteSpace(s))
                return null;
            if (bool.TryParse(s, out var b))
                return b;
            if (s == "1")
                return true;
            if (s == "0")
                return false;
            return null;
        }

        /// <summary>
        /// Shared GET helper. The relative path is appended to the base URL, a non-2xx status is
        /// logged and thrown as a user-facing message, an empty body becomes an empty array, and
        /// anything else must be valid JSON or the parse throws.
        /// </summary>
        private async Task<Newtonsoft.Json.Linq.JToken> GetJsonAsync(string relativeUrl)
        {
            using (var response = await _http.GetAsync(_baseUrl + relativeUrl).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    System.Diagnostics.Debug.WriteLine("LordetroWebApi GET failed: " + relativeUrl + " => " + (int)response.StatusCode + " " + Truncate(body, 400));
                    throw new InvalidOperationException(UserFacingHttpError(response.StatusCode));
                }
                if (string.IsNullOrWhiteSpace(body))
                    return new Newtonsoft.Json.Linq.JArray();
                return Newtonsoft.Json.Linq.JToken.Parse(body);
            }
        }

        /// <summary>
        /// Maps 401, 403, 404, 400 and 429 to specific Persian messages and every status of 500 or
        /// above to a single outage message. Other codes, such as 408, get the generic
        /// retrieval-failed text.
        /// </summary>
        private static string UserFacingHttpError(System.Net.HttpStatusCode status)
        {
            var code = (int)status;
            if (code == 401) return "نشست وب منقضی شده است. دوباره وارد شوید.";
            if (code == 403) return "دسترسی به این بخش از سامانه وب ندارید.";
            if (code == 404) return "اطلاعات درخواستی در سامانه وب یافت نشد.";
            if (code == 400) return "درخواست نامعتبر بود. دوباره تلاش کنید.";
            if (code == 429) return "تعداد درخواست‌ها زیاد است. کمی بعد دوباره تلاش کنید.";
            if (code >= 500) return "سامانه وب موقتاً در دسترس نیست. کمی بعد دوباره تلاش کنید.";
            return "دریافت اطلاعات از سامانه وب انجام نشد.";
        }

        /// <summary>
        /// For a 500-character body with max 400, this returns the first 400 characters plus "...",
        /// 403 characters in all. Null or empty input gives "".
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        public void Dispose()
        {
            // Both clients are owned by this instance and released together; no calls should be
            // made after disposal.
            _http.Dispose();
            _aiHttp.Dispose();
        }
    }
}

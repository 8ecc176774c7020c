// A stand-in for the maker's web API: the server named by the appSetting LordetroApiBaseUrl, which
// LordetroWebApiClient (QcMain) and WSConnector call. It listens on 127.0.0.1, answers the paths those clients
// call with the JSON shapes their parsers read, keeps what is posted as plain JSON files in its data folder and
// answers from them. Activation is the product's licence check: this stand-in never reports a laboratory as
// approved and active, and HasOrganizationManager always answers no.
//
// Run: LordetroApi <port> <data folder>
// Data folder:
//   users.json              users from Auth/SignUp, each with its token and the laboratory it has claimed
//   tables/<Table>.json     rows of a table, sent by LabSync/SendClientData or placed there: Laboratory, Role,
//                           UserRole (a user's laboratories and roles), WorkGroup, WGPersonel, Instrument, IWorker,
//                           SerumControl, SerumControlTest, SerumControlInLab, SerumControlInLabTest, IControl,
//                           IControlProgram, IControlProgramLevel, Company, UpdateCompleted, ...
//   journal.json            rows sent for another laboratory (Receiver), handed to it by LabSync/ClientUpdate
//   updates/<version>/...   the files of an update package; updates/<version>.txt is its description

using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var hub = new Hub(Path.GetFullPath(args[1]));
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
listener.Start();
Console.WriteLine("LordetroApi stand-in on http://127.0.0.1:" + args[0] + "/, data in " + hub.Dir);
while (true)
{
    // One request at a time, so the data files need no locks.
    var ctx = listener.GetContext();
    try
    {
        var req = ctx.Request;
        string text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        JsonNode body = null;
        try { body = text.Trim() == "" ? null : JsonNode.Parse(text); } catch { }
        var (status, json, file) = hub.Answer(req.Url.AbsolutePath.TrimEnd('/'), req.QueryString, body, req.Headers["Authorization"]);
        byte[] bytes = file ?? Encoding.UTF8.GetBytes(json.ToJsonString(Hub.Json));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = file != null ? "application/octet-stream" : "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
    catch (Exception ex)
    {
        Console.WriteLine(ctx.Request.Url.AbsolutePath + ": " + ex.Message);
        try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
    }
}

class Hub
{
    public readonly string Dir;
    public Hub(string dir) { Dir = dir; Directory.CreateDirectory(dir); }

    static readonly StringComparison Ic = StringComparison.OrdinalIgnoreCase;
    public static readonly System.Text.Json.JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public (int, JsonNode, byte[]) Answer(string path, NameValueCollection q, JsonNode b, string auth)
    {
        var users = Load("users");
        switch (path)
        {
            case "/health":
                return Ok(true);
            case "/Auth/SignUp":
                {
                    string meli = S(b, "Meli");
                    if (meli == "" || S(b, "Password") == "") return Fail(400, "کد ملی و رمز عبور لازم است.");
                    if (Find(users, "Person_MeliCode", meli) != null) return Fail(409, "Dublicate: این کد ملی قبلاً ثبت شده است.");
                    var u = new JsonObject
                    {
                        ["Person_MeliCode"] = meli, ["Person_Name"] = S(b, "FirstName"), ["Person_LName"] = S(b, "LastName"),
                        ["Person_Mobail"] = S(b, "Mobile"), ["Person_Pass"] = S(b, "Password"), ["Person_Sex"] = S(b, "Sex"),
                        ["Token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(), ["LabCode"] = ""
                    };
                    users.Add(u);
                    Save("users", users);
                    return Ok(AuthData(u));
                }
            case "/Auth/SignIn":
                {
                    var u = Find(users, "Person_MeliCode", S(b, "Username"));
                    if (u == null) return Fail(402, "این کاربر روی وب ثبت نشده است.");
                    if (S(u, "Person_Pass") != S(b, "Password")) return Fail(409, "کد ملی یا رمز عبور اشتباه است.");
                    return Ok(AuthData(u));
                }
            case "/Auth/ForgotPassword":
                return Find(users, "Person_MeliCode", q["Username"] ?? "") != null ? Ok(true) : Fail(404, "این کاربر روی وب ثبت نشده است.");
        }

        var user = users.FirstOrDefault(u => auth == "Bearer " + S(u, "Token"));
        if (user == null) return Fail(401, "نشست وب منقضی شده است. دوباره وارد شوید.");
        string me = S(user, "Person_MeliCode"), lab = S(user, "LabCode");
        var catalogs = Catalogs(lab);
        switch (path)
        {
            case "/Auth/UpdateClaim":
                {
                    string code = S(b, "LaboratoryCode");
                    if (!OrgList(me).Any(o => S(o, "laboratoryCode") == code)) return Fail(403, "این کاربر به این آزمایشگاه دسترسی ندارد.");
                    user["LabCode"] = code;
                    Save("users", users);
                    return Ok(AuthData(user));
                }
            case "/Auth/GetProfile":
            case "/QcLogin/GetUserProfileWithAvatar":
                {
                    var u = Find(users, "Person_MeliCode", q["meliCode"] ?? "");
                    return u == null ? Fail(404, "کاربر یافت نشد.") : Ok(Person(u));
                }
            case "/QcLogin/HasOrganizationManager":
                return Ok(false);
            case "/Auth/GetUserRoles":
                {
                    var roles = Rows("Role", "Role_LabCode", q["labCode"] ?? "");
                    return Ok(new JsonArray(Rows("UserRole", "UserRole_UserName", q["userId"] ?? "", "UserRole_LabCode", q["labCode"] ?? "")
                        .Select(r => (JsonNode)(S(Find(roles, "Role_id", S(r, "UserRole_RoleId")), "Role_Name") is var n && n != "" ? n : S(r, "UserRole_RoleId")))
                        .ToArray()));
                }
            case "/Laboratory/LaboratoryGetAllList":
                return Ok(Rows("Laboratory"));
            case "/Laboratory/GetMyLaboratory":
                {
                    if (lab == "") return Fail(404, "آزمایشگاهی برای این کاربر انتخاب نشده است.");
                    var l = (JsonObject)(Find(Rows("Laboratory"), "Laboratory_Code", lab)?.DeepClone() ?? new JsonObject { ["Laboratory_Code"] = lab });
                    // The licence check: only the maker's server approves a laboratory; this stand-in never does.
                    l["Laboratory_Status"] = "Pending";
                    l["Laboratory_Active"] = false;
                    return Ok(l);
                }
            case "/Role/RoleGetAllByLabCode":
                return Ok(Rows("Role", "Role_LabCode", q["labCode"] ?? ""));
            case "/Role/UserInRoleGetAll":
                return Ok(catalogs["UserInRoles"]());
            case "/Personel/GetPersonels":
            case "/Personel/GetActivePersonels":
                return Ok(catalogs["Personels"]());
            case "/IWorker/GetIWorkers":
                return Ok(catalogs["IWorkers"]());
            case "/WorkGroup/GetWorkGroups":
                return Ok(catalogs["WorkGroups"]());
            case "/WorkGroup/GetWorkGroupPersonelList":
                return Ok(Rows("WGPersonel", "WGPersonel_LabCode", lab, "WGPersonel_WGCode", q["workGroupCode"] ?? ""));
            case "/Instrument/GetInstruments":
                return Ok(catalogs["Instruments"]());
            case "/AI/Complete":
                return Ok(Ai(b));
        }

        // The LabSync hub: every answer carries a result code ("1" confirmed, "5" confirmed with rows to receive).
        var a = new JsonObject { ["result"] = "1" };
        switch (path)
        {
            case "/LabSync/CheckConnection":
                a["result"] = Incoming(lab, N(b, "LastEventLogId")).Any() ? "5" : "1";
                a["rate"] = S(Find(Rows("Laboratory"), "Laboratory_Code", lab), "Laboratory_Rate");
                break;
            case "/LabSync/ClientUpdate":
                {
                    var items = Incoming(lab, N(b, "LastEventLogId")).ToList();
                    a["lastEventLogId"] = items.Count > 0 ? items.Max(i => N(i, "eventLogId")) : N(b, "LastEventLogId");
                    a["items"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray());
                    break;
                }
            case "/LabSync/SendClientData":
                Receive(b, lab, a);
                break;
            case "/LabSync/SerumControlsInLab":
                a["items"] = SerumsInLab(lab, S(b, "FormId"));
                break;
            case "/LabSync/SerumControlInLabTests":
                {
                    var tests = Rows("SerumControlInLabTest", "SerumControlInLabTest_LabCode", lab, "SerumControlInLabTest_SCCode", S(b, "Serial"), "SerumControlInLabTest_Company", S(b, "Company"));
                    // The lab's own targets, under the names of the serum's catalog tests; else the catalog tests.
                    foreach (JsonObject t in tests)
                        foreach (var p in t.ToList())
                            t[p.Key.Replace("SerumControlInLabTest_", "SerumControlTest_")] ??= p.Value?.DeepClone();
                    a["items"] = tests.Count > 0 ? tests : Rows("SerumControlTest", "SerumControlTest_SCCode", S(b, "Serial"), "SerumControlTest_Company", S(b, "Company"));
                    break;
                }
            case "/LabSync/InstrumentControls":
                a["items"] = catalogs["IControls"]();
                break;
            case "/LabSync/MasterCatalogHashes":
                a["items"] = new JsonArray(catalogs.Select(c => (c.Key.Split(':'), c.Value())).Select(c => (JsonNode)new JsonObject
                {
                    ["entity"] = c.Item1[0], ["scopeKey"] = c.Item1.Length > 1 ? c.Item1[1] : "",
                    ["contentHash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(c.Item2.ToJsonString()))).ToLowerInvariant(),
                    ["rowCount"] = c.Item2.Count
                }).ToArray());
                break;
            case "/LabSync/SerumControls":
                a["items"] = S(b, "Form") == "" ? Rows("SerumControl") : Rows("SerumControl", "SerumControl_Form", S(b, "Form"));
                break;
            case "/LabSync/SerumControlTests":
                a["items"] = Rows("SerumControlTest", "SerumControlTest_SCCode", S(b, "SCCode"), "SerumControlTest_Company", S(b, "Company"));
                break;
            case "/LabSync/RegisterCompany":
                {
                    var companies = Load("tables/Company");
                    string code = (companies.Select(c => N(c, "Company_Code")).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);
                    companies.Add(new JsonObject
                    {
                        ["Company_Code"] = code, ["Company_LabCode"] = lab, ["Company_Level"] = S(b, "Level"), ["Company_Name"] = S(b, "CompanyName"),
                        ["Company_Representative"] = S(b, "RepresentativeName"), ["Company_WorkstationId"] = S(b, "WorkstationId")
                    });
                    Save("tables/Company", companies);
                    a["success"] = true;
                    a["code"] = code;
                    break;
                }
            case "/LabSync/UpdateCompany":
                Upsert("Company", new JsonObject
                {
                    ["Company_Code"] = S(b, "Label"), ["Company_LabCode"] = lab, ["Company_Email"] = S(b, "Email"),
                    ["Company_EmailMode"] = S(b, "EmailMode"), ["Company_Acd"] = S(b, "Acd")
                });
                a["success"] = true;
                break;
            case "/LabSync/UpdateInfo":
                {
                    var newest = Directory.Exists(Path.Combine(Dir, "updates"))
                        ? Directory.GetDirectories(Path.Combine(Dir, "updates")).Select(Path.GetFileName)
                            .Where(v => Version.TryParse(v, out _)).OrderByDescending(v => Norm(v)).FirstOrDefault()
                        : null;
                    bool newer = newest != null && (!Version.TryParse(S(b, "Version"), out _) || Norm(newest) > Norm(S(b, "Version")));
                    var files = newer ? Files(newest) : new List<string>();
                    string dir = newer ? Path.Combine(Dir, "updates", newest) : null;
                    string date = newer ? Directory.GetLastWriteTime(dir).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                    string desc = newer && File.Exists(dir + ".txt") ? File.ReadAllText(dir + ".txt").Trim() : "";
                    a["version"] = newer ? newest : "";
                    a["description"] = desc;
                    a["date"] = date;
                    a["info"] = newer ? newest + "|" + date + "|" + desc.Replace('|', ' ') + "|" + files.Count : "0";
                    a["files"] = new JsonArray(files.Select(f => (JsonNode)new JsonObject
                    {
                        ["fileName"] = f, ["version"] = newest,
                        ["size"] = new FileInfo(Path.Combine(dir, f)).Length,
                        ["hash"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, f)))).ToLowerInvariant()
                    }).ToArray());
                    break;
                }
            case "/LabSync/UpdateFile":
                {
                    string version = S(b, "Version");
                    if (!Version.TryParse(version, out _)) return Fail(404, "نسخه یافت نشد.");
                    var files = Files(version);
                    string name = Get(b, "FileName") != null ? S(b, "FileName").Replace('\\', '/')
                        : (int)N(b, "Index") < files.Count ? files[(int)N(b, "Index")] : "";
                    string root = Path.Combine(Dir, "updates", version) + "/";
                    string full = Path.GetFullPath(Path.Combine(root, name));
                    if (name == "" || !full.StartsWith(root) || !File.Exists(full)) return Fail(404, "فایل یافت نشد.");
                    return (200, null, File.ReadAllBytes(full));
                }
            case "/LabSync/UpdateCompleted":
                {
                    var done = Load("tables/UpdateCompleted");
                    done.Add(new JsonObject { ["LabCode"] = lab, ["User"] = me, ["Version"] = S(b, "Version"), ["Date"] = DateTime.Now.ToString("s") });
                    Save("tables/UpdateCompleted", done);
                    a["success"] = true;
                    break;
                }
            default:
                return Fail(404, "مسیر " + path + " در این سرور نیست.");
        }
        return Ok(a);
    }

    // What the sync reads, per entity (and scope) as MasterCatalogHashes names it, for the caller's laboratory.
    Dictionary<string, Func<JsonArray>> Catalogs(string lab)
    {
        var c = new Dictionary<string, Func<JsonArray>>
        {
            ["WorkGroups"] = () => Rows("WorkGroup", "WG_LabCode", lab),
            ["WorkGroupPersonel"] = () => Rows("WGPersonel", "WGPersonel_LabCode", lab),
            ["Instruments"] = () => Rows("Instrument", "Instrument_LabCode", lab),
            ["IControls"] = () => InstrumentControls(lab),
            ["Roles"] = () => Rows("Role", "Role_LabCode", lab),
            ["UserInRoles"] = () => Rows("UserRole", "UserRole_LabCode", lab),
            ["Personels"] = () => new JsonArray(Rows("UserRole", "UserRole_LabCode", lab).Select(r => S(r, "UserRole_UserName")).Distinct()
                .Select(m => Find(Load("users"), "Person_MeliCode", m)).Where(u => u != null).Select(u => (JsonNode)Person(u)).ToArray()),
            ["IWorkers"] = () => Rows("IWorker", "IWorker_LabCode", lab),
        };
        foreach (var form in Rows("SerumControlInLab", "SerumControlInLab_LabCode", lab).Select(r => S(r, "SerumControlInLab_Form")).Distinct().ToList())
            c["SerumInLab:" + form] = () => SerumsInLab(lab, form);
        return c;
    }

    // The serums that a laboratory keeps, each with its catalog row (SerumControl_*) and the lab's own fields.
    JsonArray SerumsInLab(string lab, string form)
    {
        var catalog = Rows("SerumControl");
        return new JsonArray(Rows("SerumControlInLab", "SerumControlInLab_LabCode", lab, "SerumControlInLab_Form", form).Select(r =>
        {
            var o = (JsonObject)(catalog.FirstOrDefault(s => S(s, "SerumControl_Serial") == S(r, "SerumControlInLab_Serial")
                && S(s, "SerumControl_Company") == S(r, "SerumControlInLab_Company"))?.DeepClone() ?? new JsonObject());
            foreach (var p in (JsonObject)r) o[p.Key] = p.Value?.DeepClone();
            o["SerumControl_Serial"] = S(r, "SerumControlInLab_Serial");
            o["SerumControl_Company"] = S(r, "SerumControlInLab_Company");
            o["SerumControl_Form"] = form;
            return (JsonNode)o;
        }).ToArray());
    }

    // Instrument controls and control programs (with their levels) of a laboratory, as the sync's DTO names them.
    JsonArray InstrumentControls(string lab)
    {
        var list = new JsonArray();
        foreach (var t in new[] { "IControl", "IControlProgram" })
            foreach (JsonObject r in Rows(t, t + "_LabCode", lab))
            {
                var o = new JsonObject { ["EntityKind"] = t };
                foreach (var p in r)
                {
                    string k = p.Key.Substring(p.Key.IndexOf('_') + 1);
                    o[k == "ICode" ? "InstrumentCode" : k] = p.Value?.DeepClone();
                }
                if (t == "IControlProgram")
                    o["Levels"] = new JsonArray(Rows("IControlProgramLevel", "IControlProgramLevel_LabCode", lab, "IControlProgramLevel_ProgramCode", S(r, "IControlProgram_Code"))
                        .Select(l => (JsonNode)new JsonObject { ["Level"] = S(l, "IControlProgramLevel_Level"), ["Active"] = S(l, "IControlProgramLevel_Active") }).ToArray());
                list.Add(o);
            }
        return list;
    }

    // SendClientData, in the shapes of WSConnector (Table/Op/Values/Keys/Receiver) and of the push services
    // (table/op, tableName/commandType, eventTableName/commandIndex; values or columns).
    void Receive(JsonNode b, string lab, JsonObject a)
    {
        var skipped = new JsonArray();
        int applied = 0;
        var journal = Load("journal");
        foreach (var item in (Get(b, "Items") as JsonArray) ?? new JsonArray())
        {
            long id = N(item, "EventLogId");
            string table = First(item, "Table", "tableName", "eventTableName");
            string op = First(item, "Op", "commandType", "commandIndex").ToLowerInvariant();
            var values = (Get(item, "Values") ?? Get(item, "columns")) as JsonObject;
            var keys = Get(item, "Keys") as JsonObject;
            string why = !Regex.IsMatch(table, @"^\w+$") ? "نام جدول نامعتبر"
                : op == "d" ? (keys == null || keys.Count == 0 ? "کلید حذف خالی است" : "")
                : op == "i" || op == "u" ? (values == null || values.Count == 0 ? "مقداری نیامده است" : "")
                : "عمل ناشناخته: " + op;
            if (why != "")
            {
                skipped.Add(new JsonObject { ["eventLogId"] = id, ["reason"] = why });
                continue;
            }
            if (op == "d") Delete(table, keys); else Upsert(table, values);
            applied++;
            string receiver = S(item, "Receiver");
            if (receiver != "")
            {
                var match = op == "d" ? keys : new JsonObject(KeyColumns(values).Select(k => KeyValuePair.Create(k, (JsonNode)S(values, k))));
                journal.Add(new JsonObject
                {
                    ["eventLogId"] = journal.Count + 1, ["table"] = table, ["op"] = op == "d" ? "d" : "i", ["labCode"] = lab, ["receiver"] = receiver,
                    ["key"] = "Where (" + string.Join(" and ", match.Select(p => p.Key + "=N'" + S(match, p.Key).Replace("'", "''") + "'")) + ")",
                    ["values"] = values?.DeepClone()
                });
            }
        }
        Save("journal", journal);
        a["success"] = true;
        a["applied"] = applied;
        a["skipped"] = skipped;
    }

    IEnumerable<JsonNode> Incoming(string lab, long after) =>
        Load("journal").Where(j => lab != "" && S(j, "receiver") == lab && N(j, "eventLogId") > after);

    // A row is known by its code/id columns (and serial, company, method, level); else by its first column.
    static List<string> KeyColumns(JsonObject row)
    {
        var keys = row.Select(p => p.Key).Where(k =>
        {
            string s = k.Substring(k.IndexOf('_') + 1).ToLowerInvariant();
            return s.EndsWith("code") || s.EndsWith("id") || s is "serial" or "company" or "metude" or "level";
        }).ToList();
        return keys.Count > 0 ? keys : row.Select(p => p.Key).Take(1).ToList();
    }

    void Upsert(string table, JsonObject values)
    {
        var rows = Load("tables/" + table);
        var keys = KeyColumns(values);
        foreach (var old in rows.Where(r => keys.All(k => S(r, k) == S(values, k))).ToList()) rows.Remove(old);
        rows.Add(values.DeepClone());
        Save("tables/" + table, rows);
    }

    void Delete(string table, JsonObject keys)
    {
        var rows = Load("tables/" + table);
        foreach (var old in rows.Where(r => keys.All(k => S(r, k.Key) == S(keys, k.Key))).ToList()) rows.Remove(old);
        Save("tables/" + table, rows);
    }

    // A short QC analysis computed from the figures in the request, in the JSON form that VkAssistanteQcPrompt reads.
    static JsonObject Ai(JsonNode b)
    {
        string text = S(b, "prompt") + "\n" + string.Join("\n", ((Get(b, "messages") as JsonArray) ?? new JsonArray()).Select(m => S(m, "content")));
        JsonNode data = null;
        int brace = text.IndexOf('{');
        try { data = brace < 0 ? null : JsonNode.Parse(text.Substring(brace, text.LastIndexOf('}') - brace + 1)); } catch { }
        var series = data?["levels"] is JsonArray levels
            ? levels.Select(l => (Name: "L" + S(l, "level"), Target: (double?)Get(l, "target")?.GetValue<double>(),
                Values: ((l["points"] as JsonArray) ?? new JsonArray()).Select(p => Get(p, "value")).Where(v => v != null).Select(v => v.GetValue<double>()).ToList())).ToList()
            : new[] { (Name: "L1", Target: (double?)null, Values: Regex.Matches(text, @"-?\d+(\.\d+)?").Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList()) }.ToList();
        var comments = new JsonArray();
        int n = 0;
        foreach (var s in series.Where(s => s.Values.Count > 0))
        {
            n = Math.Max(n, s.Values.Count);
            double mean = s.Values.Average();
            double sd = s.Values.Count > 1 ? Math.Sqrt(s.Values.Sum(v => (v - mean) * (v - mean)) / (s.Values.Count - 1)) : 0;
            string c = string.Format(CultureInfo.InvariantCulture, "n={0}، میانگین={1:0.###}، SD={2:0.###}، CV={3:0.##}%", s.Values.Count, mean, sd, mean == 0 ? 0 : sd / Math.Abs(mean) * 100);
            if (s.Target is double t && t != 0) c += string.Format(CultureInfo.InvariantCulture, "، Bias={0:0.##}%", (mean - t) / t * 100);
            comments.Add(new JsonObject { ["level"] = s.Name, ["comment"] = c });
        }
        int Runs(string name) => data?["westgard"]?[name] is JsonNode r ? (r is JsonArray arr ? arr.Count : r.GetValue<int>()) : 0;
        int reject = Runs("rejectRuns"), warning = Runs("warningRuns");
        string status = n < 2 ? "InsufficientData" : reject > 0 ? "Reject" : warning > 0 ? "Warning" : "Accept";
        string fa = status switch { "Accept" => "قابل قبول", "Warning" => "هشدار", "Reject" => "رد", _ => "داده ناکافی" };
        var analysis = new JsonObject
        {
            ["overallStatus"] = status, ["overallStatusFa"] = fa,
            ["headline"] = (S(data, "testName") + " " + S(data, "instrumentName") + " — " + fa).Trim(),
            ["summary"] = string.Join("\n", comments.Select(c => S(c, "level") + ": " + S(c, "comment"))),
            ["findings"] = new JsonArray(), ["metricsCommentary"] = comments,
            ["westgardCommentary"] = reject + " ران رد و " + warning + " ران هشدار وستگارد.",
            ["probableCauses"] = new JsonArray(), ["recommendedActions"] = new JsonArray()
        };
        string content = analysis.ToJsonString(Json);
        int promptTokens = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length, completionTokens = content.Split(' ').Length;
        return new JsonObject
        {
            ["completionId"] = Guid.NewGuid().ToString("N"), ["generatedAtUtc"] = DateTime.UtcNow.ToString("o"), ["model"] = "lordetro-stand-in",
            ["content"] = content, ["json"] = analysis.DeepClone(),
            ["usage"] = new JsonObject { ["promptTokens"] = promptTokens, ["completionTokens"] = completionTokens, ["totalTokens"] = promptTokens + completionTokens }
        };
    }

    JsonObject AuthData(JsonNode u) => new JsonObject { ["token"] = S(u, "Token"), ["refreshToken"] = "", ["orgList"] = OrgList(S(u, "Person_MeliCode")) };

    // A user's laboratories: those where a UserRole row names the user.
    JsonArray OrgList(string meli)
    {
        var labs = Rows("Laboratory");
        return new JsonArray(Rows("UserRole", "UserRole_UserName", meli).Select(r => S(r, "UserRole_LabCode")).Distinct()
            .Select(c => (JsonNode)new JsonObject { ["laboratoryCode"] = c, ["laboratoryName"] = S(Find(labs, "Laboratory_Code", c), "Laboratory_Name") }).ToArray());
    }

    static JsonObject Person(JsonNode u) =>
        new JsonObject(((JsonObject)u).Where(p => p.Key.StartsWith("Person_")).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));

    List<string> Files(string version)
    {
        string dir = Path.Combine(Dir, "updates", version);
        return !Directory.Exists(dir) ? new List<string>()
            : Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToList();
    }

    static Version Norm(string v)
    {
        var x = Version.Parse(v);
        return new Version(x.Major, x.Minor, Math.Max(0, x.Build), Math.Max(0, x.Revision));
    }

    // Rows of a table whose columns equal the given values (column, value, column, value, ...).
    JsonArray Rows(string table, params string[] where) =>
        new JsonArray(Load("tables/" + table).Where(r => Enumerable.Range(0, where.Length / 2).All(i => S(r, where[2 * i]) == where[2 * i + 1]))
            .Select(r => r.DeepClone()).ToArray());

    // A file is found by its name in any letter case (the code writes "workgroup" and "WorkGroup").
    string FileOf(string name)
    {
        string dir = Path.GetDirectoryName(Path.Combine(Dir, name + ".json"));
        string found = Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.json").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), Path.GetFileName(name), Ic))
            : null;
        return found ?? Path.Combine(Dir, name + ".json");
    }

    JsonArray Load(string name) => File.Exists(FileOf(name)) ? (JsonArray)JsonNode.Parse(File.ReadAllText(FileOf(name))) : new JsonArray();

    void Save(string name, JsonArray rows)
    {
        string file = FileOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, rows.ToJsonString(new System.Text.Json.JsonSerializerOptions(Json) { WriteIndented = true }));
    }

    static JsonNode Find(JsonArray rows, string column, string value) => rows.FirstOrDefault(r => S(r, column) == value);

    static JsonNode Get(JsonNode n, string name) => n is JsonObject o ? o.FirstOrDefault(p => string.Equals(p.Key, name, Ic)).Value : null;

    static string S(JsonNode n, string name) => Get(n, name) switch { null => "", JsonValue v => v.ToString(), var x => x.ToJsonString() };

    static string First(JsonNode n, params string[] names) => names.Select(x => S(n, x)).FirstOrDefault(x => x != "") ?? "";

    static long N(JsonNode n, string name) => long.TryParse(S(n, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;

    static (int, JsonNode, byte[]) Ok(JsonNode data) => (200, new JsonObject { ["success"] = true, ["message"] = "", ["data"] = data }, null);

    static (int, JsonNode, byte[]) Fail(int status, string message) => (status, new JsonObject { ["success"] = false, ["message"] = message, ["data"] = null }, null);
}

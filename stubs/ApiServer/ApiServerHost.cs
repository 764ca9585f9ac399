// Server replacement (stand-in for the account server the app talks to), ASP.NET Core minimal API bound to
// 127.0.0.1. Definitions come from the data file (data.json); every body the app posts is kept in the store
// folder and served back where the API does. Routes are those of ApiV3Routes (relative to the base URL).
//
// Route table ("auth" = header "Authorization: Bearer <token>" with a token this server signed and not expired,
// else 401 {"errors":...}; bodies are JSON unless told; a POST body may be one object, an array, or an object
// wrapping them under the kind's name, e.g. {"tablet_id":..,"tasks":[..]}; field names match case- and
// underscore-insensitively, so "task_title", "TaskTitle" and "title" all do):
//
// verb  route                                        auth  request                                   response
// GET   /                                            -     -                                         200 text
// GET   api/v3/version/                              -     -                                         {"version":"v3"}
// POST  api/v3/session/                              -     {"username","password"} (JSON or form;    Session {"token","refresh","group_id","tablet_errors":null}
//                                                          "user"/"email" also read; "account_name"  wrong user/password/account: 401 {"errors"}
//                                                          checked when sent)
// POST  api/v3/session/token/                        -     {"invite_code"} ("invite","code" also)    Session; wrong code: 401
// POST  api/v3/refresh/                              -     {"refresh"} ("refresh_token","token") or  Session (new pair); bad/expired: 401
//                                                          the refresh token as Bearer
// GET   api/v3/status/?location=K&lists=K&logs=K     auth  keys last seen ("*_key" names also read)  {"location":b,"lists":b,"logs":b,"assessments":b}
//       &assessments=K                                                                               b = true when that key is absent or differs
// GET   api/v3/locations/                            auth  -                                         Location (data "location" + "key")
// GET   api/v3/lists/                                auth  -                                         ListsResponse {"lists_key","user_categories","lists"}
// GET   api/v3/timed_temperature_logs                auth  -                                         TimedLogResponse {"logs_key","logs"}
// GET   api/v3/tasks                                 auth  -                                         TaskGroup {"tasks"}: data tasks + posted tasks,
//                                                                                                    each with its posted task_responses
// POST  api/v3/tasks                                 auth  TaskEntry or [TaskEntry]                  the created TaskApi (array for an array), id 100000+n
// POST  api/v3/task_responses                        auth  TaskResponseEntry or [..] (task id from   the created TaskResponseApi (array for an array)
//                                                          "task_id"/"ExternalTaskId": server id or
//                                                          the tablet's own ExternalTaskId)
// GET   api/v3/messaging/messages                    auth  -                                         MessageGroup {"messages"}: replies added to
//                                                                                                    "responses", "awaiting_responses" emptied
// POST  api/v3/messaging/messages/{id}/responses     auth  {"tablet_id","response"}                  {"message_response":{"id","response","received_at","created_at"}}
// POST  api/v3/responses/                            auth  [ChecklistItemSyncData]                   {"received":n}   (store kind "responses")
// POST  api/v3/lists_completions/                    auth  any                                       {"received":n}   ("lists_completions")
// POST  api/v3/lists/responses/                      auth  any (corrective actions)                  {"received":n}   ("corrective_responses")
// POST  api/v3/sensor_responses/                     auth  any                                       {"received":n}   ("sensor_responses")
// POST  api/v3/log_task_responses                    auth  [TimedLogTask] (<= 50)                    {"received":n}   ("log_task_responses")
// POST  api/v3/diagnostics                           auth  DiagnosticsRequest                        {"received":n}   ("diagnostics")
// POST  api/v3/tablets/                              auth  any                                       {"received":n}   ("tablets")
// POST  api/v3/tablet_logs/                          auth  [LogEntry]                                {"received":n}   ("tablet_logs")
// POST  api/v3/messaging_registration                auth  FCM token (+ tablet id)                   true             ("messaging_registration")
// GET   api/v3/resend_schedule                       auth  -                                         {"start_date","end_date"} (data "resend_schedule")
// GET   api/mobile/assessment-revisions              auth  -                                         [RevisionPool]
// GET   api/mobile/assessment-content[/{any}]        auth  -                                         [AssessmentPool]
// GET   api/mobile/assignment[/{any}]                auth  -                                         Assignment
// GET   api/mobile/store-status[/{any}]              auth  -                                         [AssessmentLocationStatus]; "completed" true for an
//                                                                                                    organization named in a posted completed-assessment
// GET   api/mobile/aliases                           auth  -                                         AssessmentAlias
// POST  api/mobile/completed-assessment              auth  assessment + meta + entries               {"received":n}   ("completed_assessments")
// POST  api/mobile/photo/update                      auth  {assessment, period, organization, ...}   {"received":n}   ("assessment_photos")
// POST  register-device                              -     the one-time code (+ device id)           true             ("register_device")
// POST|PUT api/file/{path}                           -     raw bytes (media, database backups)       text: the file's URL {base}/api/file/{path}
// POST|PUT s3/{bucket}/{key}                         -     raw bytes (S3 media uploads)              text: the file's URL {base}/s3/{bucket}/{key}
// GET   api/file/{path}, s3/{bucket}/{key}           -     -                                         the stored bytes, or 404
// GET   groups/{gid}/location_dashboard              auth  -                                         HTML page showing the account, with the portal's
//                                                                                                    forms (report now, sensor pause, resolve alert:
//                                                                                                    data "portal"); sets cookie _portal_session; the
//                                                                                                    page's CSRF token in meta csrf-token and each form
// GET   groups/{gid}/triggered_alerts                auth  -                                         HTML: the triggered alerts (resolve forms)
// GET   groups/{gid}/single_location_report_results  auth  -                                         HTML: the report requests received
// POST  groups/{gid}/resolve_alerts/{id}             -     form (+ X-CSRF-Token, Cookie)             JS window.location = triggered_alerts ("resolve_alerts")
// POST  groups/{gid}/sensors/{id}                    -     form (+ X-CSRF-Token, Cookie)             JS window.location.reload(); ("sensor_pauses")
// POST  groups/{gid}/request_single_location_report_now  - form (+ X-CSRF-Token, Cookie)             JS window.location = results ("report_requests")
//                                                          (portal posts are stored with their x_csrf_token, cookie and authorization headers)
// POST  session                                      -     form username=&password=                  HTML page showing the account; wrong: 401 page
// POST  groups/{gid}/triggered_alerts                -     form                                      HTML ("triggered_alerts")
// GET   _store, _store/{kind}, _store/files          -     -                                         what was stored (for tests and people)
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace AlnoVio.Stubs.ApiServer
{
    public static class ApiServerHost
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";
        private const int IdBase = 100000;

        /// <summary>data.json in the project folder when it is there (edits show without a rebuild), else beside the assembly.</summary>
        public static string DefaultDataFile
        {
            get
            {
                var projectDir = typeof(ApiServerHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == "ApiServerProjectDir")?.Value;
                var inProject = projectDir == null ? null : Path.Combine(projectDir, "data.json");
                return inProject != null && File.Exists(inProject) ? inProject : Path.Combine(AppContext.BaseDirectory, "data.json");
            }
        }

        /// <summary>
        /// Starts the server on url (e.g. "http://127.0.0.1:0" for a free port; app.Urls then holds the bound one).
        /// dataFile null = DefaultDataFile; storeDir null = a new folder in temp; ntpPort 0 = no NTP listener;
        /// signingKey null = a random key.
        /// </summary>
        public static async Task<WebApplication> StartAsync(string url, string dataFile = null, string storeDir = null, int ntpPort = 0, string signingKey = null)
        {
            var app = Build(url ?? DefaultUrl, dataFile ?? DefaultDataFile,
                storeDir ?? Path.Combine(Path.GetTempPath(), "alnovio-apiserver-" + Guid.NewGuid().ToString("N")), signingKey);
            if (ntpPort > 0)
            {
                var ntp = NtpResponder.TryStart(ntpPort, m => app.Logger.LogInformation(m));
                if (ntp != null)
                    app.Lifetime.ApplicationStopping.Register(ntp.Dispose);
            }
            await app.StartAsync();
            return app;
        }

        private static WebApplication Build(string url, string dataFile, string storeDir, string signingKey)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(ApiServerHost).Assembly.GetName().Name,
                EnvironmentName = "Production",
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            var app = builder.Build();

            var data = new DataFile(dataFile);
            var store = new Store(storeDir);
            var tokens = new Tokens(signingKey);
            app.Logger.LogInformation("Server replacement: data {Data}, store {Store}", data.Path, store.Dir);

            app.Use(async (ctx, next) =>
            {
                await next();
                app.Logger.LogInformation("{Method} {Path}{Query} -> {Status}", ctx.Request.Method, ctx.Request.Path, ctx.Request.QueryString, ctx.Response.StatusCode);
            });

            JsonObject Claims(HttpContext ctx)
            {
                var header = ctx.Request.Headers.Authorization.ToString().Trim();
                return header.Length == 0 ? null : tokens.Validate(header.Split(' ').Last());
            }

            async ValueTask<object> RequireToken(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next) =>
                Claims(ctx.HttpContext) == null ? Refuse("invalid or expired token") : await next(ctx);

            IResult SessionFor(JsonObject d, JsonObject user)
            {
                var userId = (int?)user["id"] ?? 1;
                var account = (string)d["account"]?["name"];
                return Json(new JsonObject
                {
                    ["token"] = tokens.Issue(userId, account, false),
                    ["refresh"] = tokens.Issue(userId, account, true),
                    ["group_id"] = (int?)d["location"]?["group_id"] ?? 0,
                    ["tablet_errors"] = null
                });
            }

            // ---- unauthenticated -------------------------------------------------------------
            app.MapGet("/", () => Results.Text($"AlnoVio server replacement (account \"{data.Load()["account"]?["name"]}\")\n"));
            app.MapGet("/api/v3/version/", () => Json(new JsonObject { ["version"] = "v3" }));

            app.MapPost("/api/v3/session/", async (HttpContext ctx) =>
            {
                var body = await ReadBody(ctx.Request);
                var d = data.Load();
                var user = FindUser(d, Str(Field(body, "username", "user", "email", "login")), Str(Field(body, "password")), Str(Field(body, "accountname", "account")));
                return user == null ? Refuse("invalid username or password") : SessionFor(d, user);
            });

            app.MapPost("/api/v3/session/token/", async (HttpContext ctx) =>
            {
                var body = await ReadBody(ctx.Request);
                var d = data.Load();
                var code = Str(Field(body, "invitecode", "invite", "code", "invitetoken")) ?? (body is JsonValue ? Str(body) : null);
                var expected = (string)d["account"]?["invite_code"];
                var users = d["account"]?["users"] as JsonArray;
                if (string.IsNullOrEmpty(code) || !string.Equals(code.Trim(), expected, StringComparison.Ordinal) || users == null || users.Count == 0)
                    return Refuse("invalid invite code");
                return SessionFor(d, (JsonObject)users[0]);
            });

            app.MapPost("/api/v3/refresh/", async (HttpContext ctx) =>
            {
                var body = await ReadBody(ctx.Request);
                var claims = tokens.Validate(Str(Field(body, "refresh", "refreshtoken", "token"))) ?? Claims(ctx);
                if (claims == null)
                    return Refuse("invalid or expired refresh token");
                var d = data.Load();
                var user = (d["account"]?["users"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(u => ((int?)u["id"] ?? 1) == (int?)claims["user_id"]);
                return user == null ? Refuse("unknown user") : SessionFor(d, user);
            });

            // ---- account data (v3, bearer token) ---------------------------------------------
            var v3 = app.MapGroup("/api/v3").AddEndpointFilter(RequireToken);

            v3.MapGet("/status/", (HttpContext ctx) =>
            {
                var d = data.Load();
                var query = ctx.Request.Query.ToDictionary(q => Norm(q.Key), q => q.Value.ToString());
                bool Changed(string current, params string[] names) =>
                    !names.Any(query.ContainsKey) || names.Where(query.ContainsKey).Any(n => query[n] != current);
                return Json(new JsonObject
                {
                    ["location"] = Changed(DataFile.Key(d["location"]), "location", "locationkey", "locationapikey"),
                    ["lists"] = Changed(ListsKey(d), "lists", "listskey", "listsapikey"),
                    ["logs"] = Changed(DataFile.Key(d["timed_logs"]), "logs", "logskey", "timedlogs", "timedlogskey", "timedlogsapikey"),
                    ["assessments"] = Changed(DataFile.Key(d["assessments"]), "assessments", "assessmentskey", "assessmentsapikey")
                });
            });

            v3.MapGet("/locations/", () =>
            {
                var d = data.Load();
                var location = (JsonObject)d["location"];
                location["key"] = DataFile.Key(location);
                return Json(location);
            });

            v3.MapGet("/lists/", () =>
            {
                var d = data.Load();
                return Json(new JsonObject
                {
                    ["lists_key"] = ListsKey(d),
                    ["user_categories"] = d["user_categories"]?.DeepClone() ?? new JsonArray(),
                    ["lists"] = d["lists"]?.DeepClone() ?? new JsonArray()
                });
            });

            v3.MapGet("/timed_temperature_logs", () =>
            {
                var d = data.Load();
                return Json(new JsonObject { ["logs_key"] = DataFile.Key(d["timed_logs"]), ["logs"] = d["timed_logs"]?.DeepClone() ?? new JsonArray() });
            });

            v3.MapGet("/tasks", () => Json(new JsonObject { ["tasks"] = Tasks(data.Load(), store) }));

            v3.MapPost("/tasks", async (HttpContext ctx) =>
            {
                var body = await ReadBody(ctx.Request);
                var d = data.Load();
                var created = new JsonArray();
                foreach (var entry in Entries(body, "tasks", "task", "taskentries", "taskentry"))
                {
                    var seq = store.Add("tasks", Wrap(ctx, entry));
                    created.Add(TaskFromEntry(d, store.All("tasks").First(e => e.Seq == seq)));
                }
                return Json(body is JsonArray || created.Count != 1 ? created : created[0].DeepClone());
            });

            v3.MapPost("/task_responses", async (HttpContext ctx) =>
            {
                var body = await ReadBody(ctx.Request);
                var d = data.Load();
                var created = new JsonArray();
                foreach (var entry in Entries(body, "taskresponses", "taskresponse", "taskresponseentries", "taskresponseentry"))
                {
                    var seq = store.Add("task_responses", Wrap(ctx, entry));
                    created.Add(ResponseFromEntry(d, store.All("task_responses").First(e => e.Seq == seq)));
                }
                return Json(body is JsonArray || created.Count != 1 ? created : created[0].DeepClone());
            });

            v3.MapGet("/messaging/messages", () => Json(new JsonObject { ["messages"] = Messages(data.Load(), store) }));

            v3.MapPost("/messaging/messages/{id:int}/responses", async (HttpContext ctx, int id) =>
            {
                var body = await ReadBody(ctx.Request);
                var known = (data.Load()["messages"] as JsonArray)?.Any(m => (int?)m?["id"] == id) ?? false;
                if (!known)
                    return Results.Json(new { errors = $"no message {id}" }, statusCode: 404);
                var wrapper = Wrap(ctx, body);
                wrapper["message_id"] = id;
                var seq = store.Add("message_responses", wrapper);
                return Json(new JsonObject { ["message_response"] = MessageResponse(seq, wrapper) });
            });

            void Sink(string route, string kind, params string[] wrappers) =>
                v3.MapPost(route, async (HttpContext ctx) =>
                {
                    var body = await ReadBody(ctx.Request);
                    store.Add(kind, Wrap(ctx, body));
                    return Json(new JsonObject { ["received"] = Entries(body, wrappers).Count() });
                });

            Sink("/responses/", "responses", "responses", "entries", "items");
            Sink("/lists_completions/", "lists_completions", "responses", "entries", "items");
            Sink("/lists/responses/", "corrective_responses", "responses", "entries", "items");
            Sink("/sensor_responses/", "sensor_responses", "responses", "entries", "items");
            Sink("/log_task_responses", "log_task_responses", "logtaskresponses", "tasks", "logs", "entries");
            Sink("/diagnostics", "diagnostics");
            Sink("/tablets/", "tablets");
            Sink("/tablet_logs/", "tablet_logs", "logs", "tabletlogs", "entries");

            v3.MapPost("/messaging_registration", async (HttpContext ctx) =>
            {
                store.Add("messaging_registration", Wrap(ctx, await ReadBody(ctx.Request)));
                return Json(JsonValue.Create(true));
            });

            v3.MapGet("/resend_schedule", () =>
                Json(data.Load()["resend_schedule"]?.DeepClone() ?? new JsonObject { ["start_date"] = null, ["end_date"] = null }));

            // ---- graded assessments (api/mobile, bearer token) --------------------------------
            var mobile = app.MapGroup("/api/mobile").AddEndpointFilter(RequireToken);
            IResult Section(string name, JsonNode fallback) => Json(data.Load()["assessments"]?[name]?.DeepClone() ?? fallback);

            mobile.MapGet("/assessment-revisions", () => Section("revisions", new JsonArray()));
            mobile.MapGet("/assessment-content/{**rest}", () => Section("content", new JsonArray()));
            mobile.MapGet("/assignment/{**rest}", () => Section("assignment", new JsonObject()));
            mobile.MapGet("/aliases", () => Section("aliases", new JsonObject()));
            mobile.MapGet("/store-status/{**rest}", () =>
            {
                var statuses = data.Load()["assessments"]?["store_status"]?.DeepClone() as JsonArray ?? new JsonArray();
                var done = new HashSet<string>(store.All("completed_assessments").SelectMany(e => Organizations(e.Body["body"])));
                foreach (var s in statuses.OfType<JsonObject>())
                    if (done.Contains((string)s["organization"] ?? ""))
                        s["completed"] = true;
                return Json(statuses);
            });
            mobile.MapPost("/completed-assessment", async (HttpContext ctx) =>
            {
                store.Add("completed_assessments", Wrap(ctx, await ReadBody(ctx.Request)));
                return Json(new JsonObject { ["received"] = 1 });
            });
            mobile.MapPost("/photo/update", async (HttpContext ctx) =>
            {
                store.Add("assessment_photos", Wrap(ctx, await ReadBody(ctx.Request)));
                return Json(new JsonObject { ["received"] = 1 });
            });

            // ---- one-time code, uploads -------------------------------------------------------
            app.MapPost("/register-device", async (HttpContext ctx) =>
            {
                store.Add("register_device", Wrap(ctx, await ReadBody(ctx.Request)));
                return Json(JsonValue.Create(true));
            });

            async Task<IResult> Upload(HttpContext ctx, string prefix, string path)
            {
                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                var relative = prefix + "/" + path;
                store.SaveFile(relative, ms.ToArray());
                var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/{relative}";
                store.Add("uploads", new JsonObject { ["received_at"] = Now(), ["path"] = relative, ["bytes"] = ms.Length, ["url"] = url });
                return Results.Text(url, "text/plain");
            }

            IResult Download(string relative)
            {
                var bytes = store.ReadFile(relative);
                return bytes == null ? Results.NotFound() : Results.Bytes(bytes, "application/octet-stream");
            }

            app.MapMethods("/api/file/{**path}", new[] { "POST", "PUT" }, (HttpContext ctx, string path) => Upload(ctx, "api/file", path));
            app.MapMethods("/s3/{**path}", new[] { "POST", "PUT" }, (HttpContext ctx, string path) => Upload(ctx, "s3", path));
            app.MapGet("/api/file/{**path}", (string path) => Download("api/file/" + path));
            app.MapGet("/s3/{**path}", (string path) => Download("s3/" + path));

            // ---- portal pages -----------------------------------------------------------------
            // The portal's browser session: a session cookie (set when the request brings none) and a CSRF token for
            // the page, in its csrf-token meta tag and in each form's authenticity_token, as a Rails portal serves them.
            string PortalSession(HttpContext ctx)
            {
                if (!ctx.Request.Cookies.ContainsKey("_portal_session"))
                    ctx.Response.Cookies.Append("_portal_session", Guid.NewGuid().ToString("N"), new CookieOptions { Path = "/", HttpOnly = true });
                return Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
            }

            // A portal page for the bearer's user, or 401.
            IResult PortalPage(HttpContext ctx, Func<JsonObject, JsonObject, string> page)
            {
                var claims = Claims(ctx);
                if (claims == null)
                    return Results.Content(Page("Not signed in", "<p>The token is missing, invalid or expired.</p>"), "text/html", Encoding.UTF8, 401);
                var d = data.Load();
                var user = (d["account"]?["users"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(u => ((int?)u["id"] ?? 1) == (int?)claims["user_id"]);
                return Results.Content(page(d, user), "text/html", Encoding.UTF8);
            }

            // A portal form post: its form stored with the cookie, X-CSRF-Token and Authorization headers it came with.
            async Task StorePortalPost(HttpContext ctx, string kind)
            {
                var entry = Wrap(ctx, await ReadBody(ctx.Request));
                foreach (var header in new[] { "X-CSRF-Token", "Cookie", "Authorization" })
                    entry[header.ToLowerInvariant().Replace('-', '_')] = ctx.Request.Headers.TryGetValue(header, out var value) ? value.ToString() : null;
                store.Add(kind, entry);
            }

            app.MapGet("/groups/{gid}/location_dashboard", (HttpContext ctx, string gid) =>
                PortalPage(ctx, (d, user) => Dashboard(d, store, user, gid, PortalSession(ctx))));

            app.MapGet("/groups/{gid}/triggered_alerts", (HttpContext ctx, string gid) =>
                PortalPage(ctx, (d, user) =>
                {
                    var csrf = PortalSession(ctx);
                    return Page("Triggered alerts", AlertForms(d, store, user, gid, csrf), csrf);
                }));

            app.MapGet("/groups/{gid}/single_location_report_results", (HttpContext ctx, string gid) =>
                PortalPage(ctx, (d, user) => Page("Single location reports", "<h1>Single location reports</h1>" + string.Concat(store.All("report_requests")
                    .Select(r => $"<p>Report for {System.Net.WebUtility.HtmlEncode(Str(r.Body["body"]?["report_date"]))} requested at {r.Body["received_at"]}</p>")))));

            // The portal's forms, as the app's web view re-posts them (AuthenticatedWebViewRenderer): the JavaScript
            // reply a Rails portal gives to a form submitted in the background.
            app.MapPost("/groups/{gid}/resolve_alerts/{id}", async (HttpContext ctx, string gid) =>
            {
                await StorePortalPost(ctx, "resolve_alerts");
                return Results.Text($"window.location = '{ctx.Request.Scheme}://{ctx.Request.Host}/groups/{gid}/triggered_alerts'", "text/javascript");
            });

            app.MapPost("/groups/{gid}/sensors/{id}", async (HttpContext ctx) =>
            {
                await StorePortalPost(ctx, "sensor_pauses");
                return Results.Text("window.location.reload();", "text/javascript");
            });

            app.MapPost("/groups/{gid}/request_single_location_report_now", async (HttpContext ctx, string gid) =>
            {
                await StorePortalPost(ctx, "report_requests");
                return Results.Text($"window.location = '{ctx.Request.Scheme}://{ctx.Request.Host}/groups/{gid}/single_location_report_results'", "text/javascript");
            });

            app.MapPost("/session", async (HttpContext ctx) =>
            {
                var body = await ReadBody(ctx.Request);
                var d = data.Load();
                var user = FindUser(d, Str(Field(body, "username", "user", "email", "login")), Str(Field(body, "password")), null);
                if (user == null)
                    return Results.Content(Page("Sign in failed", "<p>Invalid username or password.</p>"), "text/html", Encoding.UTF8, 401);
                return Results.Content(Dashboard(d, store, user, ((int?)d["location"]?["group_id"] ?? 0).ToString(), PortalSession(ctx)), "text/html", Encoding.UTF8);
            });

            app.MapPost("/groups/{gid}/triggered_alerts", async (HttpContext ctx) =>
            {
                store.Add("triggered_alerts", Wrap(ctx, await ReadBody(ctx.Request)));
                return Results.Content(Page("Alerts", "<p>Alert resolution received.</p>"), "text/html", Encoding.UTF8);
            });

            // ---- what was stored --------------------------------------------------------------
            app.MapGet("/_store", () => Json(new JsonObject
            {
                ["dir"] = store.Dir,
                ["kinds"] = new JsonArray(store.Kinds().Where(k => k != "files").Select(k => (JsonNode)k).ToArray()),
                ["files"] = new JsonArray(store.Files().Select(f => (JsonNode)f).ToArray())
            }));
            app.MapGet("/_store/files", () => Json(new JsonArray(store.Files().Select(f => (JsonNode)f).ToArray())));
            app.MapGet("/_store/{kind}", (string kind) =>
                Json(new JsonArray(store.All(kind).Select(e => { var o = e.Body.DeepClone(); if (o is JsonObject j) j["seq"] = e.Seq; return o; }).ToArray())));

            return app;
        }

        // ---- data views ----------------------------------------------------------------------

        private static string ListsKey(JsonObject d) => DataFile.Key(new JsonArray(d["user_categories"]?.DeepClone(), d["lists"]?.DeepClone()));

        private static JsonObject FindUser(JsonObject d, string username, string password, string account)
        {
            var name = (string)d["account"]?["name"];
            if (!string.IsNullOrEmpty(account) && !string.Equals(account.Trim(), name, StringComparison.OrdinalIgnoreCase))
                return null;
            return (d["account"]?["users"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(u =>
                string.Equals((string)u["username"], username?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                (string)u["password"] == password);
        }

        private static JsonArray Tasks(JsonObject d, Store store)
        {
            var tasks = d["tasks"]?.DeepClone() as JsonArray ?? new JsonArray();
            foreach (var entry in store.All("tasks"))
                tasks.Add(TaskFromEntry(d, entry));
            foreach (var entry in store.All("task_responses"))
            {
                var response = ResponseFromEntry(d, entry);
                var taskId = (string)response["task_id"];
                var task = tasks.OfType<JsonObject>().FirstOrDefault(t => t["id"]?.ToString() == taskId || (string)t["external_task_id"] == taskId);
                if (task == null)
                    continue;
                if (task["task_responses"] is not JsonArray responses)
                    task["task_responses"] = responses = new JsonArray();
                responses.Add(response);
            }
            return tasks;
        }

        private static JsonObject TaskFromEntry(JsonObject d, (int Seq, JsonNode Body) entry)
        {
            var b = entry.Body["body"];
            var received = (string)entry.Body["received_at"];
            var comments = Field(b, "comments");
            return new JsonObject
            {
                ["id"] = IdBase + entry.Seq,
                ["title"] = Str(Field(b, "title", "tasktitle")),
                ["description"] = Str(Field(b, "description", "taskdescription")),
                ["group_id"] = Str(Field(b, "groupid")) ?? ((int?)d["location"]?["group_id"] ?? 0).ToString(),
                ["response_action_answer_id"] = int.TryParse(Str(Field(b, "responseactionanswerid")), out var answer) ? answer : 0,
                ["created_at"] = Str(Field(b, "createdat")) ?? received,
                ["images"] = Images(b, received),
                ["comments"] = comments is JsonArray a ? a.DeepClone() : new JsonArray(string.IsNullOrEmpty(Str(comments)) ? Array.Empty<JsonNode>() : new JsonNode[] { Str(comments) }),
                ["task_responses"] = new JsonArray(),
                ["external_task_id"] = Str(Field(b, "externaltaskid", "externalid"))
            };
        }

        private static JsonObject ResponseFromEntry(JsonObject d, (int Seq, JsonNode Body) entry)
        {
            var b = entry.Body["body"];
            var received = (string)entry.Body["received_at"];
            return new JsonObject
            {
                ["id"] = IdBase + entry.Seq,
                ["task_id"] = Str(Field(b, "taskid", "externaltaskid")),
                ["group_id"] = Str(Field(b, "groupid")) ?? ((int?)d["location"]?["group_id"] ?? 0).ToString(),
                ["body"] = Str(Field(b, "body", "responsedescription", "description", "response")),
                ["created_at"] = Str(Field(b, "createdat")) ?? received,
                ["images"] = Images(b, received)
            };
        }

        private static JsonArray Images(JsonNode b, string received)
        {
            var result = new JsonArray();
            if (Field(b, "images") is not JsonArray images)
                return result;
            var i = 0;
            foreach (var image in images)
            {
                i++;
                var path = image is JsonObject ? Str(Field(image, "path", "s3key", "key", "url", "imagepath")) : Str(image);
                result.Add(new JsonObject
                {
                    ["id"] = int.TryParse(Str(Field(image, "id", "externalimageid")), out var id) ? id : i,
                    ["path"] = path,
                    ["created_at"] = Str(Field(image, "createdat")) ?? received
                });
            }
            return result;
        }

        private static JsonArray Messages(JsonObject d, Store store)
        {
            var messages = d["messages"]?.DeepClone() as JsonArray ?? new JsonArray();
            foreach (var entry in store.All("message_responses"))
            {
                var message = messages.OfType<JsonObject>().FirstOrDefault(m => (int?)m["id"] == (int?)entry.Body["message_id"]);
                if (message == null)
                    continue;
                if (message["responses"] is not JsonArray responses)
                    message["responses"] = responses = new JsonArray();
                responses.Add(MessageResponse(entry.Seq, entry.Body));
                message["awaiting_responses"] = new JsonArray();
            }
            return messages;
        }

        private static JsonObject MessageResponse(int seq, JsonNode wrapper) => new JsonObject
        {
            ["id"] = IdBase + seq,
            ["response"] = Str(Field(wrapper["body"], "response", "body", "text")) ?? (wrapper["body"] is JsonValue ? Str(wrapper["body"]) : null),
            ["received_at"] = (string)wrapper["received_at"],
            ["created_at"] = (string)wrapper["received_at"]
        };

        private static IEnumerable<string> Organizations(JsonNode node)
        {
            switch (node)
            {
                case JsonObject o:
                    foreach (var kv in o)
                    {
                        if (Norm(kv.Key) == "organization" && kv.Value is JsonValue v)
                            yield return v.ToString();
                        foreach (var s in Organizations(kv.Value))
                            yield return s;
                    }
                    break;
                case JsonArray a:
                    foreach (var s in a.SelectMany(Organizations))
                        yield return s;
                    break;
            }
        }

        private static string Dashboard(JsonObject d, Store store, JsonObject user, string gid, string csrf)
        {
            var e = (Func<object, string>)(o => System.Net.WebUtility.HtmlEncode(o?.ToString() ?? ""));
            var location = d["location"];
            var rows = new StringBuilder();
            foreach (var kind in store.Kinds().Where(k => k != "files"))
                rows.Append($"<tr><td>{e(kind)}</td><td>{store.All(kind).Count}</td></tr>");
            var body = $"<h1>{e(location?["name"])}</h1>" +
                       $"<p>Account <b>{e(d["account"]?["name"])}</b>, group {e(gid)}, location {e(location?["id"])}, time zone {e(location?["time_zone"])}</p>" +
                       $"<p>Signed in as {e(user?["name"] ?? user?["username"])}</p>" +
                       $"<p>{(d["lists"] as JsonArray)?.Count ?? 0} lists, {(d["timed_logs"] as JsonArray)?.Count ?? 0} timed logs, " +
                       $"{(d["messages"] as JsonArray)?.Count ?? 0} messages</p>" +
                       $"<h2>Received from tablets</h2><table>{rows}</table>" +
                       PortalForms(d, store, gid, csrf) + AlertForms(d, store, user, gid, csrf);
            return Page("Location dashboard", body, csrf);
        }

        /// <summary>
        /// The report-now form and a pause form per sensor of the data's "portal" section, as the portal's Rails forms
        /// (submitted in the background; the CSRF token in each).
        /// </summary>
        private static string PortalForms(JsonObject d, Store store, string gid, string csrf)
        {
            var e = (Func<object, string>)(o => System.Net.WebUtility.HtmlEncode(o?.ToString() ?? ""));
            var common = $"<input type=\"hidden\" name=\"utf8\" value=\"&#x2713;\"><input type=\"hidden\" name=\"authenticity_token\" value=\"{e(csrf)}\">";
            var html = new StringBuilder("<h2>Single location report</h2>");
            html.Append($"<form id=\"new_report\" action=\"/groups/{e(gid)}/request_single_location_report_now\" method=\"post\" data-remote=\"true\">{common}" +
                        $"<input type=\"hidden\" id=\"location_group_id\" name=\"location_group_id\" value=\"{e(gid)}\">" +
                        $"<input type=\"hidden\" name=\"setting_id_for_report_name\" value=\"{e(d["portal"]?["report_name_setting_id"])}\">" +
                        $"<label>Date <input type=\"date\" id=\"filter-start-date\" name=\"report_date\" value=\"{DateTime.UtcNow:yyyy-MM-dd}\"></label>" +
                        "<select name=\"report_locale\"><option value=\"en\" selected>English</option><option value=\"de\">Deutsch</option></select>" +
                        "<select name=\"temperature_unit\"><option value=\"C\" selected>C</option><option value=\"F\">F</option></select>" +
                        "<input type=\"submit\" name=\"commit\" value=\"Request report\"></form>");
            html.Append("<h2>Sensors</h2>");
            foreach (var sensor in (d["portal"]?["sensors"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                var id = e(sensor["id"]);
                var pause = store.All("sensor_pauses").LastOrDefault(p => p.Body["path"]?.ToString().EndsWith("/sensors/" + sensor["id"]) == true).Body;
                html.Append($"<p>{e(sensor["name"])}{(pause == null ? "" : ", paused until " + e(pause["body"]?["sensor[pause_until]"]))}</p>" +
                            $"<form id=\"edit_sensor_{id}\" class=\"edit_sensor\" action=\"/groups/{e(gid)}/sensors/{id}\" method=\"post\" data-remote=\"true\">{common}" +
                            "<input type=\"hidden\" name=\"_method\" value=\"patch\">" +
                            $"<label>Pause until <input type=\"datetime-local\" id=\"sensor_pause_until_{id}\" name=\"sensor[pause_until]\" value=\"\"></label>" +
                            "<input type=\"submit\" name=\"commit\" value=\"Pause\"></form>");
            }
            return html.ToString();
        }

        /// <summary>
        /// The triggered alerts of the data's "portal" section: a resolved one (a resolution stored for it) as a line,
        /// an open one in an open modal ("alert-modal-{id}") holding its resolve form "edit_alert_{id}".
        /// </summary>
        private static string AlertForms(JsonObject d, Store store, JsonObject user, string gid, string csrf)
        {
            var e = (Func<object, string>)(o => System.Net.WebUtility.HtmlEncode(o?.ToString() ?? ""));
            var html = new StringBuilder("<h2>Triggered alerts</h2>");
            foreach (var alert in (d["portal"]?["triggered_alerts"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                var id = e(alert["id"]);
                var resolved = store.All("resolve_alerts").LastOrDefault(r => r.Body["path"]?.ToString().EndsWith("/resolve_alerts/" + alert["id"]) == true).Body;
                if (resolved != null)
                {
                    html.Append($"<p>{e(alert["message"])}: resolved by {e(resolved["body"]?["alert[resolved_by]"])}: {e(resolved["body"]?["alert[handled_description]"])}</p>");
                    continue;
                }
                html.Append($"<div class=\"modal\" data-modal-id=\"alert-modal-{id}\" data-modal-open=\"true\"><p>{e(alert["message"])} ({e(alert["triggered_at"])})</p>" +
                            $"<form id=\"edit_alert_{id}\" class=\"edit_alert\" action=\"/groups/{e(gid)}/resolve_alerts/{id}\" method=\"post\" data-remote=\"true\">" +
                            $"<input type=\"hidden\" name=\"utf8\" value=\"&#x2713;\"><input type=\"hidden\" name=\"_method\" value=\"patch\">" +
                            $"<input type=\"hidden\" name=\"authenticity_token\" value=\"{e(csrf)}\">" +
                            $"<input type=\"hidden\" name=\"alert[user_id]\" value=\"{e(user?["id"])}\">" +
                            $"<input type=\"hidden\" name=\"alert[resolved_by]\" value=\"{e(user?["name"] ?? user?["username"])}\">" +
                            $"<input type=\"hidden\" name=\"alert[resolved_date]\" value=\"{DateTime.UtcNow:yyyy-MM-dd HH:mm}\">" +
                            "<input type=\"hidden\" name=\"alert[handled]\" value=\"0\"><label><input type=\"checkbox\" name=\"alert[handled]\" value=\"1\" checked> Handled</label>" +
                            "<label>Corrective action <textarea name=\"alert[handled_description]\"></textarea></label>" +
                            "<input type=\"submit\" name=\"commit\" value=\"Resolve alert\"></form></div>");
            }
            return html.ToString();
        }

        private static string Page(string title, string body, string csrf = null) =>
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\">{(csrf == null ? "" : $"<meta name=\"csrf-token\" content=\"{System.Net.WebUtility.HtmlEncode(csrf)}\">")}<title>{title}</title></head><body>{body}</body></html>";

        // ---- request helpers -----------------------------------------------------------------

        private static IResult Json(JsonNode node) => Results.Text(node?.ToJsonString() ?? "null", "application/json; charset=utf-8");

        private static IResult Refuse(string message) => Results.Json(new { errors = message }, statusCode: 401);

        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        private static JsonObject Wrap(HttpContext ctx, JsonNode body) =>
            new JsonObject { ["received_at"] = Now(), ["path"] = ctx.Request.Path.Value, ["body"] = body?.DeepClone() };

        /// <summary>JSON (object, array or value), a form as an object, or other text as a JSON string; null when empty.</summary>
        private static async Task<JsonNode> ReadBody(HttpRequest request)
        {
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                var o = new JsonObject();
                foreach (var kv in form)
                    o[kv.Key] = kv.Value.ToString();
                return o;
            }
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                return JsonNode.Parse(text);
            }
            catch (System.Text.Json.JsonException)
            {
                return JsonValue.Create(text);
            }
        }

        /// <summary>The items of a body: an array's elements, the array/object under one of the wrapper names, or the body itself.</summary>
        private static IEnumerable<JsonNode> Entries(JsonNode body, params string[] wrappers)
        {
            if (body is JsonObject o)
            {
                var inner = o.FirstOrDefault(kv => wrappers.Contains(Norm(kv.Key)) && (kv.Value is JsonArray || kv.Value is JsonObject)).Value;
                if (inner != null)
                    body = inner;
            }
            if (body is JsonArray a)
                return a.ToList();
            return body == null ? Enumerable.Empty<JsonNode>() : new[] { body };
        }

        private static string Norm(string key) => key.Replace("_", "").Replace("-", "").ToLowerInvariant();

        /// <summary>The first property whose name, lower-cased without '_' or '-', is one of names.</summary>
        private static JsonNode Field(JsonNode node, params string[] names)
        {
            if (node is not JsonObject o)
                return null;
            foreach (var name in names)
                foreach (var kv in o)
                    if (Norm(kv.Key) == name && kv.Value != null)
                        return kv.Value;
            return null;
        }

        private static string Str(JsonNode node) => node is JsonValue v ? v.ToString() : null;
    }
}

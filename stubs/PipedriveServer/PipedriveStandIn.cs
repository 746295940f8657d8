// Stand-in for the Pipedrive service: a small HTTP server on 127.0.0.1 that answers the Pipedrive API v1
// routes the SOLRINEX.PipedriveApi library calls, in Pipedrive's JSON shapes, from data held in memory.
// The data is loaded from a JSON seed file (pipedrive-data.json beside the exe) or given by a test; every
// answer is computed from it, and creates, edits and deletes change it. A wrong api_token gets 401.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PipedriveServer
{
    /// <summary>
    /// Answers plain HTTP on a loopback port, where the real Pipedrive API answers HTTPS on the
    /// company's host. Only the routes in Route are served, and every other endpoint of the real
    /// API gets a 404 "Unknown route" reply. Records live in the in-memory Data object, so creates,
    /// edits and deletes change it and are lost on disposal. Each accept callback starts the next
    /// accept before it handles its request, so requests can overlap. Routing, however, runs under
    /// a lock on Data, so changes apply one request at a time.
    /// </summary>
    public class PipedriveStandIn : IDisposable
    {
        private readonly HttpListener _listener;
        private readonly string _apiToken;

        public PipedriveStandIn(string apiToken, string dataJson) : this(apiToken, dataJson, 0)
        {
        }

        private PipedriveStandIn(string apiToken, string dataJson, int port)
        {
            _apiToken = apiToken;
            Data = ParseJson(dataJson);
            for (int attempt = 0; ; attempt++)
            {
                int freePort = port != 0 ? port : FreePort();
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{freePort}/");
                try
                {
                    _listener.Start();
                    BaseUrl = $"http://127.0.0.1:{freePort}/v1/";
                    break;
                }
                catch (HttpListenerException) when (port == 0 && attempt < 5)
                {
                    _listener.Close();
                }
            }
            _listener.BeginGetContext(OnContext, null);
        }

        public string BaseUrl { get; }

        // The stored data: one array per kind of record, named as in the seed file.
        public JObject Data { get; }

        public void Dispose()
        {
            _listener.Close();
        }

        // args: [dataFile [apiToken [port]]]
        public static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pipedrive-data.json");
            string token = args.Length > 1 ? args[1] : "pd-demo-token";
            int port = args.Length > 2 ? int.Parse(args[2]) : 0;
            using (var server = new PipedriveStandIn(token, File.ReadAllText(file), port))
            {
                Console.WriteLine($"Pipedrive stand-in at {server.BaseUrl} (api_token {token}, data {file})");
                if (Console.IsInputRedirected)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static JObject ParseJson(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return;
            }
            int status = 200;
            JObject answer;
            try
            {
                if (context.Request.QueryString["api_token"] != _apiToken)
                {
                    status = 401;
                    answer = Failure("unauthorized access");
                }
                else
                {
                    lock (Data)
                    {
                        answer = Route(context.Request);
                    }
                }
            }
            catch (HttpError e)
            {
                status = e.Status;
                answer = Failure(e.Message);
            }
            catch (Exception e)
            {
                status = 500;
                answer = Failure(e.Message);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
                // The client went away (a cancelled call).
            }
        }

        private class HttpError : Exception
        {
            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }

        private static JObject Failure(string error)
        {
            return new JObject { ["success"] = false, ["error"] = error };
        }

        private static JObject Ok(JToken data, JToken additionalData = null)
        {
            var answer = new JObject { ["success"] = true, ["data"] = data };
            if (additionalData != null)
            {
                answer["additional_data"] = additionalData;
            }
            return answer;
        }

        private JObject Route(HttpListenerRequest request)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (path.Length < 2 || path[0] != "v1")
            {
                throw new HttpError(404, "Unknown route");
            }
            var query = request.QueryString;
            string route = request.HttpMethod + " " + path[1] + (path.Length > 2 ? (int.TryParse(path[2], out _) ? "/{id}" : "/" + path[2]) : "")
                + (path.Length > 3 ? "/" + path[3] : "");
            int id = path.Length > 2 && int.TryParse(path[2], out int parsed) ? parsed : 0;
            switch (route)
            {
                case "GET users":
                    return Page(Table("users"), query);
                case "GET users/me":
                    // The current user is the first record flagged is_you in the seed, whatever
                    // api_token was sent. The real service answers the user that owns the token.
                    return Ok(Table("users").FirstOrDefault(u => Truthy(u["is_you"])) ?? throw new HttpError(404, "User not found"));
                case "GET organizations/search":
                    return Ok(new JObject { ["items"] = new JArray(Table("organizations").Where(o => Matches(query, o["name"]))
                        .Select(o => Item(new JObject { ["id"] = o["id"], ["type"] = "organization", ["name"] = o["name"], ["address"] = o["address"] }))) });
                case "GET persons/search":
                    return Ok(new JObject { ["items"] = new JArray(Table("persons")
                        .Where(p => Matches(query, p["name"]) || Values(p["email"]).Concat(Values(p["phone"])).Any(v => Matches(query, v)))
                        .Select(p => Item(new JObject
                        {
                            ["id"] = p["id"], ["type"] = "person", ["name"] = p["name"],
                            ["phones"] = new JArray(Values(p["phone"])), ["emails"] = new JArray(Values(p["email"])),
                            ["organization"] = Find("organizations", (int?)p["org_id"]) is JObject org
                                ? new JObject { ["id"] = org["id"], ["name"] = org["name"], ["address"] = org["address"] } : null
                        }))) });
                case "GET organizations/{id}/persons":
                    Get("organizations", id);
                    return Page(Table("persons").Where(p => (int?)p["org_id"] == id).Select(PersonOut), query);
                case "GET organizations/{id}/deals":
                    Get("organizations", id);
                    return Page(DealsWith("org_id", id, query["status"]), query);
                case "GET persons/{id}/deals":
                    Get("persons", id);
                    return Page(DealsWith("person_id", id, query["status"]), query);
                case "GET deals/{id}":
                    return Ok(DealOut(Get("deals", id)));
                case "POST deals":
                    return Ok(DealOut(AddDeal(Body(request))));
                case "PUT deals/{id}":
                    return Ok(DealOut(FollowStage(Merge(Get("deals", id), Body(request)))));
                case "GET organizations/{id}":
                    return Ok(Get("organizations", id));
                case "PUT organizations/{id}":
                    return Ok(Merge(Get("organizations", id), Body(request)));
                case "GET persons/{id}":
                    return Ok(PersonOut(Get("persons", id)));
                case "PUT persons/{id}":
                    return Ok(PersonOut(Merge(Get("persons", id), Body(request))));
                case "GET pipelines":
                    return Page(Table("pipelines"), query);
                case "GET stages":
                    return Page(Table("stages").Where(s => query["pipeline_id"] == null || (string)s["pipeline_id"] == query["pipeline_id"]), query);
                case "GET deals/{id}/activities":
                    Get("deals", id);
                    return Page(Table("activities").Where(a => (int?)a["deal_id"] == id), query);
                case "GET activities/{id}":
                    return Ok(Get("activities", id));
                case "POST activities":
                    return Ok(AddActivity(Body(request)));
                case "PUT activities/{id}":
                    return Ok(Merge(Get("activities", id), CheckType(Body(request))));
                case "DELETE activities/{id}":
                    Get("activities", id).Remove();
                    return Ok(new JObject { ["id"] = id });
                case "GET activityTypes":
                    return Ok(Table("activityTypes"));
                case "POST notes":
                    return Ok(AddNote(Body(request)));
                case "GET notes":
                    return Page(Table("notes").Where(n => (query["deal_id"] == null || (string)n["deal_id"] == query["deal_id"])
                        && (query["pinned_to_deal_flag"] == null || Truthy(n["pinned_to_deal_flag"]) == (query["pinned_to_deal_flag"] == "1"))), query);
                case "GET organizationFields":
                case "GET personFields":
                case "GET dealFields":
                    return Page(Table(path[1]), query);
                case "POST files":
                    return Ok(AddFile(request));
                default:
                    throw new HttpError(404, "Unknown route " + route);
            }
        }

        private JArray Table(string name)
        {
            if (!(Data[name] is JArray table))
            {
                Data[name] = table = new JArray();
            }
            return table;
        }

        private JObject Find(string table, int? id)
        {
            return id == null ? null : Table(table).OfType<JObject>().FirstOrDefault(r => (int?)r["id"] == id);
        }

        private JObject Get(string table, int id)
        {
            return Find(table, id) ?? throw new HttpError(404, $"{table} {id} not found");
        }

        private JObject Me()
        {
            return (JObject)Table("users").First(u => Truthy(u["is_you"]));
        }

        private JObject Store(string table, JObject record)
        {
            record["id"] = Table(table).Select(r => (int?)r["id"] ?? 0).DefaultIfEmpty(0).Max() + 1;
            record["add_time"] = Now();
            Table(table).Add(record);
            return record;
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // Pipedrive answers its flags as booleans whether they were sent as 0/1 or true/false.
        private static JObject Merge(JObject record, JObject changes)
        {
            foreach (var property in changes.Properties())
            {
                bool flag = property.Name.EndsWith("_flag") || property.Name == "done";
                record[property.Name] = flag ? new JValue(Truthy(property.Value)) : property.Value;
            }
            record["update_time"] = Now();
            return record;
        }

        private static JObject Body(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                try
                {
                    return ParseJson(reader.ReadToEnd());
                }
                catch (JsonException e)
                {
                    throw new HttpError(400, "Invalid JSON: " + e.Message);
                }
            }
        }

        private static bool Truthy(JToken value)
        {
            switch (value?.Type)
            {
                case JTokenType.Boolean:
                    return (bool)value;
                case JTokenType.Integer:
                    return (long)value != 0;
                case JTokenType.String:
                    return (string)value == "1" || ((string)value).ToLowerInvariant() == "true";
                default:
                    return false;
            }
        }

        // Search by term: a part of the value, or the whole value with exact_match, case ignored.
        private static bool Matches(System.Collections.Specialized.NameValueCollection query, JToken value)
        {
            string term = (query["term"] ?? "").Trim().ToLowerInvariant();
            string text = ((string)value ?? "").ToLowerInvariant();
            return term != "" && (query["exact_match"] == "true" ? text == term : text.Contains(term));
        }

        private static IEnumerable<string> Values(JToken list)
        {
            return (list as JArray ?? new JArray()).Select(v => (string)v["value"]).Where(v => !string.IsNullOrEmpty(v));
        }

        private static JObject Item(JObject item)
        {
            // Every search hit gets the fixed result_score 1.0 and stays in seed order. The real
            // search gives each hit a computed relevance score.
            return new JObject { ["result_score"] = 1.0, ["item"] = item };
        }

        // A page of a list (start, limit) with Pipedrive's pagination block.
        private static JObject Page(IEnumerable<JToken> items, System.Collections.Specialized.NameValueCollection query)
        {
            var all = items.ToList();
            int start = int.TryParse(query["start"], out int s) ? s : 0;
            int limit = int.TryParse(query["limit"], out int l) && l > 0 ? Math.Min(l, 500) : 100;
            var page = all.Skip(start).Take(limit).Select(i => i.DeepClone()).ToList();
            bool more = start + limit < all.Count;
            var pagination = new JObject { ["start"] = start, ["limit"] = limit, ["more_items_in_collection"] = more };
            if (more)
            {
                pagination["next_start"] = start + limit;
            }
            return Ok(page.Count == 0 ? (JToken)JValue.CreateNull() : new JArray(page), new JObject { ["pagination"] = pagination });
        }

        private IEnumerable<JToken> DealsWith(string key, int id, string status)
        {
            return Table("deals").Where(d => (int?)d[key] == id
                && (status == null || status == "all_not_deleted" ? (string)d["status"] != "deleted" : (string)d["status"] == status))
                .Select(d => DealOut((JObject)d));
        }

        // Deals are stored with plain ids; Pipedrive answers org_id, person_id and user_id as objects.
        private JObject DealOut(JObject deal)
        {
            var answer = (JObject)deal.DeepClone();
            var org = Find("organizations", (int?)deal["org_id"]);
            var person = Find("persons", (int?)deal["person_id"]);
            var user = Find("users", (int?)deal["user_id"]);
            answer["org_id"] = org == null ? null : new JObject { ["name"] = org["name"], ["address"] = org["address"], ["value"] = org["id"] };
            answer["person_id"] = person == null ? null
                : new JObject { ["name"] = person["name"], ["email"] = person["email"], ["phone"] = person["phone"], ["value"] = person["id"] };
            answer["user_id"] = user == null ? null : new JObject { ["id"] = user["id"], ["name"] = user["name"], ["email"] = user["email"], ["value"] = user["id"] };
            answer["org_name"] = org?["name"];
            answer["person_name"] = person?["name"];
            return answer;
        }

        private JObject PersonOut(JToken person)
        {
            var answer = (JObject)person.DeepClone();
            var org = Find("organizations", (int?)person["org_id"]);
            answer["org_id"] = org == null ? null : new JObject { ["name"] = org["name"], ["address"] = org["address"], ["value"] = org["id"] };
            answer["org_name"] = org?["name"];
            return answer;
        }

        private JObject AddDeal(JObject body)
        {
            if (string.IsNullOrEmpty((string)body["title"]))
            {
                throw new HttpError(400, "Deal title is required");
            }
            var me = Me();
            var deal = new JObject
            {
                ["status"] = "open", ["value"] = 0, ["currency"] = me["default_currency"], ["user_id"] = me["id"],
                ["pipeline_id"] = Table("pipelines").First["id"], ["probability"] = null, ["expected_close_date"] = null
            };
            Merge(deal, body);
            if (((int?)deal["stage_id"] ?? 0) == 0)
            {
                deal["stage_id"] = Table("stages").FirstOrDefault(s => (int?)s["pipeline_id"] == (int?)deal["pipeline_id"])?["id"];
            }
            Store("deals", FollowStage(deal));
            deal["cc_email"] = $"{Data["company_domain"]}+deal{deal["id"]}@pipedrivemail.com";
            return deal;
        }

        // A deal is in the pipeline of its stage.
        private JObject FollowStage(JObject deal)
        {
            deal["pipeline_id"] = Find("stages", (int?)deal["stage_id"])?["pipeline_id"] ?? throw new HttpError(400, "Stage not found");
            return deal;
        }

        private JObject CheckType(JObject activity)
        {
            if (activity["type"] != null && !Table("activityTypes").Any(t => (string)t["key_string"] == (string)activity["type"]))
            {
                throw new HttpError(400, "Activity type is not valid");
            }
            return activity;
        }

        private JObject AddActivity(JObject body)
        {
            var activity = new JObject { ["done"] = false, ["user_id"] = Me()["id"], ["type"] = Table("activityTypes").First["key_string"], ["due_time"] = "", ["duration"] = "" };
            Merge(activity, CheckType(body));
            activity["subject"] = activity["subject"] ?? Table("activityTypes").First(t => (string)t["key_string"] == (string)activity["type"])["name"];
            return Store("activities", activity);
        }

        private JObject AddNote(JObject body)
        {
            if (string.IsNullOrEmpty((string)body["content"]) || new[] { "deal_id", "person_id", "org_id" }.All(k => body[k] == null))
            {
                throw new HttpError(400, "Note content and a deal, person or organization are required");
            }
            var note = new JObject { ["user_id"] = Me()["id"], ["pinned_to_deal_flag"] = false };
            return Store("notes", Merge(note, body));
        }

        // A multipart/form-data upload: the "file" part and the deal_id it belongs to.
        private JObject AddFile(HttpListenerRequest request)
        {
            string boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            if (boundary == "")
            {
                throw new HttpError(400, "A multipart/form-data body is required");
            }
            var latin1 = Encoding.GetEncoding(28591);
            string body;
            using (var reader = new StreamReader(request.InputStream, latin1))
            {
                body = reader.ReadToEnd();
            }
            var parts = new Dictionary<string, string>();
            string fileName = null;
            foreach (string part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n");
                string name = split < 0 ? "" : Regex.Match(part.Substring(0, split), "(?<!file)name=\"?([^\";\r\n]+)").Groups[1].Value;
                if (name != "")
                {
                    string value = part.Substring(split + 4);
                    parts[name] = value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value;
                    if (name == "file")
                    {
                        fileName = Regex.Match(part.Substring(0, split), "filename=\"?([^\";\r\n]+)").Groups[1].Value;
                    }
                }
            }
            if (!parts.ContainsKey("file") || !int.TryParse(parts.TryGetValue("deal_id", out string dealId) ? dealId : "", out int id))
            {
                throw new HttpError(400, "A file and a deal_id are required");
            }
            Get("deals", id);
            // Only the file name, the byte count of the "file" part and its deal are recorded, and
            // the uploaded content itself is dropped. The real service stores the file so it can
            // be downloaded later.
            var file = new JObject
            {
                ["deal_id"] = id, ["user_id"] = Me()["id"], ["file_name"] = fileName, ["file_size"] = latin1.GetByteCount(parts["file"]),
                ["active_flag"] = true
            };
            return Store("files", file);
        }
    }
}

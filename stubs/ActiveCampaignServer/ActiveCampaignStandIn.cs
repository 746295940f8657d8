// Stand-in for the ActiveCampaign service: a small working replacement of the ActiveCampaign API v3
// (https://ACCOUNT.api-us1.com/api/3/) for the tests and the example. It listens on 127.0.0.1, keeps
// its data in memory (loaded from a JSON seed such as activecampaign-data.json, whose top-level
// arrays are named after the API's collections), serves only the routes the ActiveCampaignApi
// library calls and computes every answer from the stored data. A wrong Api-Token gets 401.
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
using System.Threading;
using System.Threading.Tasks;

namespace ActiveCampaignServer
{
    /// <summary>
    /// Answers plain HTTP on a loopback port, where the real ActiveCampaign API answers HTTPS on an
    /// account host. It keeps every record in one in-memory JObject, so all creates and edits are
    /// lost once the server is disposed or the process ends. Only the routes listed in Route are
    /// served: any other endpoint the real API offers gets a 404 "No route" reply here. Each
    /// request runs on its own task, but routing and data changes run under one lock, so they take
    /// effect one request at a time.
    /// </summary>
    public class ActiveCampaignStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiToken;
        private readonly object _lock = new object();

        public ActiveCampaignStandIn(string apiToken, string dataJson) : this(apiToken, dataJson, 0)
        {
        }

        private ActiveCampaignStandIn(string apiToken, string dataJson, int port)
        {
            _apiToken = apiToken;
            Data = (JObject)Read(dataJson);
            for (int attempt = 0; ; attempt++)
            {
                int tryPort = port != 0 ? port : FreePort();
                try
                {
                    _listener.Prefixes.Add("http://127.0.0.1:" + tryPort + "/");
                    _listener.Start();
                    BaseUrl = "http://127.0.0.1:" + tryPort + "/api/3/";
                    break;
                }
                catch (HttpListenerException) when (port == 0 && attempt < 10)
                {
                    _listener.Prefixes.Clear();
                }
            }
            Task.Run(AcceptLoop);
        }

        public string BaseUrl { get; }
        public JObject Data { get; }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Arguments: [dataFile [apiToken [port]]]. Prints the base URL and serves until its
        /// standard input closes (or, when it has none, until it is killed).
        /// </summary>
        public static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "activecampaign-data.json");
            string token = args.Length > 1 ? args[1] : "ac-demo-token";
            int port = args.Length > 2 ? int.Parse(args[2]) : 0;
            using (var server = new ActiveCampaignStandIn(token, File.ReadAllText(file), port))
            {
                Console.WriteLine(server.BaseUrl);
                Console.WriteLine("Api-Token: " + token + " (stop with Ctrl+C or by closing stdin)");
                // Input that ends at once (such as /dev/null for a background job) is no input:
                // then only killing it stops the server.
                var started = DateTime.UtcNow;
                while (Console.In.ReadLine() != null)
                {
                }
                if (DateTime.UtcNow - started < TimeSpan.FromSeconds(1))
                {
                    Thread.Sleep(Timeout.Infinite);
                }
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

        private static JToken Read(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                var _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var request = context.Request;
                string path = request.Url.AbsolutePath;
                if (request.Headers["Api-Token"] != _apiToken)
                {
                    reply = new Reply(401, new JObject { ["message"] = "The Api-Token is missing or invalid" });
                }
                else if (!path.StartsWith("/api/3/"))
                {
                    reply = Error(404, "No route " + path);
                }
                else
                {
                    string text;
                    using (var bodyReader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        text = bodyReader.ReadToEnd();
                    }
                    JToken body = string.IsNullOrWhiteSpace(text) ? null : Read(text);
                    string[] segments = path.Substring("/api/3/".Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    lock (_lock)
                    {
                        reply = Route(request.HttpMethod, segments, Query(request.Url.Query), body);
                    }
                }
            }
            catch (Exception e)
            {
                reply = Error(400, e.Message);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Json.ToString(Formatting.None));
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away (a cancelled request).
            }
        }

        private static Dictionary<string, string> Query(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                result[Unescape(parts[0])] = parts.Length > 1 ? Unescape(parts[1]) : "";
            }
            return result;
        }

        private static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private class Reply
        {
            public Reply(int status, JToken json)
            {
                Status = status;
                Json = json;
            }
            public int Status { get; }
            public JToken Json { get; }
        }

        private Reply Route(string method, string[] s, Dictionary<string, string> q, JToken body)
        {
            // "PUT deals/12" is routed as "PUT deals/{id}" with id 12.
            int id = 0;
            bool hasId = s.Length > 1 && int.TryParse(s[1], out id);
            string route = method + " " + string.Join("/", s.Select((x, i) => i == 1 && hasId ? "{id}" : x));
            switch (route)
            {
                case "GET users":
                    return List(Coll("users"), "users", q);
                case "GET users/me":
                    // This route always answers the user named by the seed's currentUserId,
                    // whatever token was sent. The real service answers the user that the
                    // Api-Token belongs to.
                    return Found("user", Find("users", Int(Data["currentUserId"])), "User", Int(Data["currentUserId"]));
                case "GET contacts":
                    return List(SearchContacts(Get(q, "search")), "contacts", q);
                case "GET contacts/{id}":
                    return Found("contact", WithOrgName(Find("contacts", id)), "Subscriber", id);
                case "GET contacts/{id}/fieldValues":
                    return Find("contacts", id) == null ? NotFound("Subscriber", id) : List(Where("fieldValues", "contact", id.ToString()), "fieldValues", q);
                case "GET contacts/{id}/deals":
                    return Find("contacts", id) == null ? NotFound("Subscriber", id) : List(Where("deals", "contact", id.ToString()), "deals", q);
                case "PUT contacts/{id}":
                    return UpdateContactFields(id, body["contact"]);
                case "GET accounts/{id}":
                    return Found("account", Find("accounts", id), "Account", id);
                case "GET accountCustomFieldData":
                    return List(Where("accountCustomFieldData", "accountId", Get(q, "filters[customerAccountId]")), "accountCustomFieldData", q);
                case "POST accountCustomFieldData/bulkCreate":
                    return BulkCreate((JArray)body, "accountCustomFieldData", "accountId", "accounts", "accountCustomFieldMeta");
                case "GET accountCustomFieldMeta":
                case "GET fields":
                case "GET dealCustomFieldMeta":
                case "GET dealGroups":
                case "GET dealTasktypes":
                    return List(Coll(s[0]), s[0], q);
                case "GET dealCustomFieldData":
                    return List(Where("dealCustomFieldData", "dealId", Get(q, "filters[dealId]")), "dealCustomFieldData", q);
                case "POST dealCustomFieldData/bulkCreate":
                    return BulkCreate((JArray)body, "dealCustomFieldData", "dealId", "deals", "dealCustomFieldMeta");
                case "GET dealStages":
                    return List(Where("dealStages", "group", Get(q, "filters[d_groupid]")), "dealStages", q);
                case "GET deals/{id}":
                    return Found("deal", Find("deals", id), "Deal", id);
                case "POST deals":
                    return SaveDeal(null, (JObject)body["deal"]);
                case "PUT deals/{id}":
                    return Find("deals", id) == null ? NotFound("Deal", id) : SaveDeal(Find("deals", id), (JObject)body["deal"]);
                case "POST deals/{id}/notes":
                    return AddNote(id, (string)body["note"]?["note"]);
                case "GET dealTasks":
                    return List(Where(Where("dealTasks", "reltype", Get(q, "filters[reltype]")), "relid", Get(q, "filters[relid]")), "dealTasks", q);
                case "GET dealTasks/{id}":
                    return Found("dealTask", Find("dealTasks", id), "DealTask", id);
                case "POST dealTasks":
                    return SaveTask(null, (JObject)body["dealTask"]);
                case "PUT dealTasks/{id}":
                    return Find("dealTasks", id) == null ? NotFound("DealTask", id) : SaveTask(Find("dealTasks", id), (JObject)body["dealTask"]);
                case "DELETE dealTasks/{id}":
                    var task = Find("dealTasks", id);
                    if (task == null)
                    {
                        return NotFound("DealTask", id);
                    }
                    task.Remove();
                    return new Reply(200, new JObject());
                case "POST eventTrackingEvents":
                    return AddEvent((string)body["eventTrackingEvent"]?["name"]);
            }
            return Error(404, "No route " + method + " /api/3/" + string.Join("/", s));
        }

        private IEnumerable<JToken> SearchContacts(string term)
        {
            var contacts = Coll("contacts").Select(WithOrgName);
            if (string.IsNullOrEmpty(term))
            {
                return contacts;
            }
            return contacts.Where(c => Contains((string)c["firstName"] + " " + (string)c["lastName"], term) || Contains((string)c["email"], term));
        }

        /// <summary>
        /// A copy of the contact with the name of its account (orgid) as orgname.
        /// </summary>
        private JObject WithOrgName(JToken contact)
        {
            if (contact == null)
            {
                return null;
            }
            var copy = (JObject)contact.DeepClone();
            copy["orgname"] = (string)Find("accounts", Int(contact["orgid"]))?["name"] ?? "";
            return copy;
        }

        private Reply UpdateContactFields(int contactId, JToken contact)
        {
            if (Find("contacts", contactId) == null)
            {
                return NotFound("Subscriber", contactId);
            }
            var values = (JArray)contact?["fieldValues"] ?? new JArray();
            var unknown = values.FirstOrDefault(v => Find("fields", Int(v["field"])) == null);
            if (unknown != null)
            {
                return Invalid("Field " + unknown["field"] + " does not exist");
            }
            foreach (var v in values)
            {
                var stored = Upsert("fieldValues", "contact", contactId, "field", Int(v["field"]));
                stored["value"] = v["value"];
                stored["udate"] = Now();
            }
            return new Reply(200, new JObject
            {
                ["contact"] = WithOrgName(Find("contacts", contactId)),
                ["fieldValues"] = new JArray(Where("fieldValues", "contact", contactId.ToString()))
            });
        }

        private Reply BulkCreate(JArray values, string collection, string ownerKey, string owners, string fieldMeta)
        {
            foreach (var v in values)
            {
                // The account's value names its owner accountId or customerAccountId.
                int owner = Int(v[ownerKey] ?? v["customerAccountId"]);
                if (Find(owners, owner) == null || Find(fieldMeta, Int(v["customFieldId"])) == null)
                {
                    return Invalid("No " + owners + " " + owner + " with custom field " + v["customFieldId"]);
                }
            }
            foreach (var v in values)
            {
                var stored = Upsert(collection, ownerKey, Int(v[ownerKey] ?? v["customerAccountId"]), "customFieldId", Int(v["customFieldId"]));
                stored["fieldValue"] = v["fieldValue"];
                stored["updatedTimestamp"] = Now();
            }
            return new Reply(200, new JObject { ["message"] = "the bulk insert was successful" });
        }

        /// <summary>
        /// Creates (stored == null) or edits a deal. An edit keeps what the request leaves out.
        /// </summary>
        private Reply SaveDeal(JObject stored, JObject deal)
        {
            var merged = (JObject)(stored ?? new JObject { ["status"] = 0, ["description"] = "", ["percent"] = 0 }).DeepClone();
            foreach (var p in deal.Properties().Where(p => p.Name != "id" && p.Name != "cdate"))
            {
                merged[p.Name] = p.Value;
            }
            var stage = Find("dealStages", Int(merged["stage"]));
            if (string.IsNullOrWhiteSpace((string)merged["title"]) || string.IsNullOrWhiteSpace((string)merged["currency"]))
            {
                return Invalid("A deal needs a title and a currency");
            }
            // A group of 0 (none given) takes the stage's pipeline.
            if (stage == null || (Int(merged["group"]) != 0 && Int(merged["group"]) != Int(stage["group"])))
            {
                return Invalid("Stage " + merged["stage"] + " is not a stage of pipeline " + merged["group"]);
            }
            if (Find("contacts", Int(merged["contact"])) == null && Find("accounts", Int(merged["account"])) == null)
            {
                return Invalid("A deal needs an existing contact or account");
            }
            if (Find("users", Int(merged["owner"])) == null)
            {
                return Invalid("Owner " + merged["owner"] + " is not a user");
            }
            merged["group"] = stage["group"];
            merged["mdate"] = Now();
            if (stored == null)
            {
                merged["id"] = NextId("deals");
                merged["cdate"] = Now();
                Coll("deals").Add(merged);
                return new Reply(201, new JObject { ["deal"] = merged });
            }
            stored.Replace(merged);
            return new Reply(200, new JObject { ["deal"] = merged });
        }

        private Reply AddNote(int dealId, string text)
        {
            if (Find("deals", dealId) == null)
            {
                return NotFound("Deal", dealId);
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return Invalid("A note needs its text");
            }
            var note = new JObject { ["id"] = NextId("notes"), ["note"] = text, ["relid"] = dealId, ["reltype"] = "Deal", ["cdate"] = Now() };
            Coll("notes").Add(note);
            return new Reply(201, new JObject { ["note"] = note });
        }

        /// <summary>
        /// Creates (stored == null) or edits a deal task; ownerType "deal" or "contact" gives its
        /// reltype. Dates are stored with their UTC offset, as the service answers them.
        /// </summary>
        private Reply SaveTask(JObject stored, JObject task)
        {
            var merged = (JObject)(stored ?? new JObject { ["status"] = 0, ["user"] = Data["currentUserId"], ["title"] = "", ["note"] = "" }).DeepClone();
            foreach (var p in task.Properties().Where(p => p.Name != "id" && p.Name != "ownerType"))
            {
                merged[p.Name] = p.Value;
            }
            if (stored == null || task["ownerType"] != null)
            {
                merged["reltype"] = string.Equals((string)task["ownerType"], "contact", StringComparison.OrdinalIgnoreCase) ? "Subscriber" : "Deal";
            }
            foreach (string date in new[] { "duedate", "edate" })
            {
                DateTimeOffset when;
                if (merged[date] != null && merged[date].Type != JTokenType.Null)
                {
                    if (!DateTimeOffset.TryParse((string)merged[date], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when))
                    {
                        return Invalid("The " + date + " is not a date: " + merged[date]);
                    }
                    merged[date] = when.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
                }
            }
            if (merged["duedate"] == null)
            {
                return Invalid("A task needs a duedate");
            }
            if (Find("dealTasktypes", Int(merged["dealTasktype"])) == null)
            {
                return Invalid("Task type " + merged["dealTasktype"] + " does not exist");
            }
            if (Find((string)merged["reltype"] == "Deal" ? "deals" : "contacts", Int(merged["relid"])) == null)
            {
                return Invalid("No " + merged["reltype"] + " with id " + merged["relid"]);
            }
            merged["udate"] = Now();
            if (stored == null)
            {
                merged["id"] = NextId("dealTasks");
                merged["cdate"] = Now();
                Coll("dealTasks").Add(merged);
                return new Reply(201, new JObject { ["dealTask"] = merged });
            }
            stored.Replace(merged);
            return new Reply(200, new JObject { ["dealTask"] = merged });
        }

        private Reply AddEvent(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Invalid("An event needs a name");
            }
            if (Coll("eventTrackingEvents").Any(e => string.Equals((string)e["name"], name, StringComparison.OrdinalIgnoreCase)))
            {
                return Invalid("The event name \"" + name + "\" is already being tracked");
            }
            var trackingEvent = new JObject { ["name"] = name };
            Coll("eventTrackingEvents").Add(trackingEvent);
            return new Reply(201, new JObject { ["eventTrackingEvent"] = trackingEvent.DeepClone() });
        }

        // Data helpers

        private JArray Coll(string name)
        {
            if (!(Data[name] is JArray items))
            {
                items = new JArray();
                Data[name] = items;
            }
            return items;
        }

        private JObject Find(string collection, int id)
        {
            return Coll(collection).FirstOrDefault(x => Int(x["id"]) == id) as JObject;
        }

        private IEnumerable<JToken> Where(string collection, string key, string value)
        {
            return Where(Coll(collection), key, value);
        }

        /// <summary>
        /// The items whose key has the value; no value (no filter asked) keeps them all.
        /// </summary>
        private static IEnumerable<JToken> Where(IEnumerable<JToken> items, string key, string value)
        {
            return value == null ? items : items.Where(x => string.Equals((string)x[key], value, StringComparison.OrdinalIgnoreCase));
        }

        private JObject Upsert(string collection, string ownerKey, int owner, string fieldKey, int field)
        {
            var stored = Coll(collection).FirstOrDefault(x => Int(x[ownerKey]) == owner && Int(x[fieldKey]) == field) as JObject;
            if (stored == null)
            {
                stored = new JObject { ["id"] = NextId(collection), [ownerKey] = owner, [fieldKey] = field };
                Coll(collection).Add(stored);
            }
            return stored;
        }

        private int NextId(string collection)
        {
            return Coll(collection).Select(x => Int(x["id"])).DefaultIfEmpty(0).Max() + 1;
        }

        private static int Int(JToken token)
        {
            int value;
            return token != null && int.TryParse(token.ToString(), out value) ? value : 0;
        }

        private static string Get(Dictionary<string, string> q, string key)
        {
            string value;
            return q.TryGetValue(key, out value) ? value : null;
        }

        private static bool Contains(string text, string term)
        {
            return text != null && text.IndexOf(term.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Now()
        {
            return DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        // Replies

        /// <summary>
        /// One page (offset, limit: 20 by default, at most 100) with meta.total.
        /// </summary>
        private static Reply List(IEnumerable<JToken> items, string key, Dictionary<string, string> q)
        {
            int offset, limit;
            if (!int.TryParse(Get(q, "offset"), out offset) || offset < 0)
            {
                offset = 0;
            }
            if (!int.TryParse(Get(q, "limit"), out limit) || limit <= 0)
            {
                limit = 20;
            }
            var all = items.ToList();
            return new Reply(200, new JObject
            {
                [key] = new JArray(all.Skip(offset).Take(Math.Min(limit, 100)).Select(x => x.DeepClone())),
                ["meta"] = new JObject { ["total"] = all.Count.ToString() }
            });
        }

        private static Reply Found(string key, JToken item, string entity, int id)
        {
            return item == null ? NotFound(entity, id) : new Reply(200, new JObject { [key] = item.DeepClone() });
        }

        private static Reply NotFound(string entity, int id)
        {
            return Error(404, "No Result found for " + entity + " with id " + id);
        }

        private static Reply Invalid(string title)
        {
            return new Reply(422, new JObject { ["errors"] = new JArray(new JObject { ["title"] = title }) });
        }

        private static Reply Error(int status, string message)
        {
            return new Reply(status, new JObject { ["message"] = message });
        }
    }
}

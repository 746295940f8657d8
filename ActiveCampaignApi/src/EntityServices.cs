/*
 * Wraps ActiveCampaignClient in one typed service per record kind, each built on a generic base
 * whose helpers send a request, check its status and turn a named member of the JSON answer into
 * records through the client's serializer. Reads go through GetOneAsync for a single record,
 * GetPageAsync for one page at a caller-given offset and limit, or GetAllPagesAsync, which repeats
 * requests of 100 until the list ends. Writes build a JObject or JArray body, most often wrapped
 * under the record kind's name. They then either throw through EnsureSuccess or answer a bool or
 * ACResult taken from the status. The services hold nothing but the shared client, so its
 * cancellation token and serializer apply to every call they make.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ActiveCampaignApi
{
    /// <summary>
    /// Shared request helpers of the entity services. A failed request throws
    /// HttpRequestException with the service's message, unless the method answers a result.
    /// </summary>
    public abstract class ACEntityService<T> where T : class
    {
        // The API's largest page.
        private const int PageSize = 100;

        /// <summary>
        /// The client is stored as given; every helper sends through it, so a null client fails at
        /// the first request rather than here.
        /// </summary>
        protected ACEntityService(ActiveCampaignClient client)
        {
            Client = client;
        }

        internal ActiveCampaignClient Client { get; }

        internal async Task<ACResponse> SendAsync(HttpMethod method, string path, JToken body = null, IEnumerable<SearchTerm> query = null)
        {
            // Passes straight to the client, so a refused request comes back as an ACResponse
            // carrying its status instead of an exception, and each caller decides whether to
            // throw.
            return await Client.SendAsync(method, path, body, query).ConfigureAwait(false);
        }

        internal async Task<JToken> GetJsonAsync(string path, IEnumerable<SearchTerm> query = null)
        {
            var response = await SendAsync(HttpMethod.Get, path, null, query).ConfigureAwait(false);
            // Throws HttpRequestException for any status outside 200 to 299, before the JSON is
            // touched, so the callers below can index the answer without checking the status.
            response.EnsureSuccess(HttpMethod.Get, path);
            return response.Json;
        }

        internal async Task<T> GetOneAsync(string path, string key)
        {
            var json = await GetJsonAsync(path).ConfigureAwait(false);
            // The record sits under a named member, e.g. {"deal": {...}} for key "deal"; an answer
            // without that member makes json[key] null, and this line then throws
            // NullReferenceException.
            return json[key].ToObject<T>(Client.Serializer);
        }

        internal async Task<IReadOnlyList<T>> GetPageAsync(string path, string key, int offset, int limit, params SearchTerm[] terms)
        {
            // The caller's terms come first and offset and limit last; with ("search", "smith"),
            // offset 200 and limit 50, the query is search=smith&offset=200&limit=50.
            var query = terms.Concat(new[] { new SearchTerm("offset", offset.ToString()), new SearchTerm("limit", limit.ToString()) });
            var json = await GetJsonAsync(path, query).ConfigureAwait(false);
            // A missing member yields an empty list through ToList, unlike GetOneAsync, which
            // throws.
            return ToList<T>(json[key]);
        }

        /// <summary>
        /// Reads page after page until the list is complete (meta.total reached, or a short page).
        /// </summary>
        internal async Task<IReadOnlyList<T>> GetAllPagesAsync(string path, string key, params SearchTerm[] terms)
        {
            // The list's own count serves as the next offset, so each request starts right after
            // the records already read.
            var all = new List<T>();
            while (true)
            {
                // With 230 records in all, offsets 0, 100 and 200 are requested; the third page
                // holds 30 and the loop ends.
                var query = terms.Concat(new[] { new SearchTerm("offset", all.Count.ToString()), new SearchTerm("limit", PageSize.ToString()) });
                var json = await GetJsonAsync(path, query).ConfigureAwait(false);
                var page = ToList<T>(json[key]);
                all.AddRange(page);
                int total;
                // When meta.total is absent or not a whole number, hasTotal is false and only a
                // short page can end the loop.
                bool hasTotal = int.TryParse((string)json.SelectToken("meta.total"), out total);
                // A full page that reaches the total stops without a further request; with exactly
                // 200 records and total 200 the loop ends after the second page, while without a
                // total it asks a third time and gets an empty page.
                if (page.Count != PageSize || (hasTotal && all.Count >= total))
                {
                    return all;
                }
            }
        }

        internal List<TItem> ToList<TItem>(JToken items)
        {
            // Null items, as from an absent member, give an empty list; each element is converted
            // with the client's serializer, so camel-case keys and the model converters apply.
            return items == null ? new List<TItem>() : items.Select(t => t.ToObject<TItem>(Client.Serializer)).ToList();
        }

        /// <summary>
        /// The record as a request body, without its id (which goes in the path).
        /// </summary>
        internal JObject Body(object record)
        {
            // Serialized with the client's settings, so null members are absent from the body.
            var body = JObject.FromObject(record, Client.Serializer);
            // The id travels in the path, e.g. deals/12, so it is dropped from the body even when
            // it is 0.
            body.Remove("id");
            return body;
        }
    }

    public class ACUserEntityService<T> : ACEntityService<T> where T : ACUser
    {
        public ACUserEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<IReadOnlyList<T>> GetUsers()
        {
            // Reads every user through the paged loop, one request per 100 users.
            return GetAllPagesAsync("users", "users");
        }

        public Task<IReadOnlyList<T>> GetAllAsync()
        {
            // Sends the same requests as GetUsers and answers the same list.
            return GetAllPagesAsync("users", "users");
        }

        /// <summary>
        /// The user whose API token the client holds.
        /// </summary>
        public Task<T> GetCurrentUser()
        {
            // The answer wraps the token's own user under "user".
            return GetOneAsync("users/me", "user");
        }
    }

    public class ACContactEntityService<T> : ACEntityService<T> where T : ACContact
    {
        public ACContactEntityService(ActiveCampaignClient client) : base(client) { }

        /// <summary>
        /// One page of contacts matching the term, such as ("search", "smith").
        /// </summary>
        public Task<IReadOnlyList<T>> FindAsync(SearchTerm searchTerm, int offset, int limit)
        {
            // The one term is sent together with offset and limit; contacts beyond this page need
            // further calls with a larger offset.
            return GetPageAsync("contacts", "contacts", offset, limit, searchTerm);
        }

        /// <summary>
        /// Null when there is no contact with this id.
        /// </summary>
        public async Task<T> GetByID(int contactId)
        {
            string path = "contacts/" + contactId;
            var response = await SendAsync(HttpMethod.Get, path).ConfigureAwait(false);
            // Only 404 maps to null; any other failure still throws at EnsureSuccess.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            response.EnsureSuccess(HttpMethod.Get, path);
            return response.Json["contact"].ToObject<T>(Client.Serializer);
        }

        /// <summary>
        /// The contact's custom field values; empty when the contact does not exist.
        /// </summary>
        public async Task<List<ACContactFieldValue>> GetCustomFieldsByID(int contactId)
        {
            string path = "contacts/" + contactId + "/fieldValues";
            var response = await SendAsync(HttpMethod.Get, path).ConfigureAwait(false);
            // A 404 gives an empty list, so a missing contact and one without values look the same
            // to the caller.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new List<ACContactFieldValue>();
            }
            response.EnsureSuccess(HttpMethod.Get, path);
            // No offset or limit is sent, so the list is whatever this single request answers.
            return ToList<ACContactFieldValue>(response.Json["fieldValues"]);
        }
    }

    public class ACAccountEntityService<T> : ACEntityService<T> where T : ACAccount
    {
        public ACAccountEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<T> GetByID(int accountId)
        {
            // Throws through GetOneAsync on any failure, 404 included, unlike the contact lookup,
            // which answers null.
            return GetOneAsync("accounts/" + accountId, "account");
        }
    }

    public class ACAccountFieldValueEntityService<T> : ACEntityService<T> where T : ACAccountFieldValue
    {
        public ACAccountFieldValueEntityService(ActiveCampaignClient client) : base(client) { }

        /// <summary>
        /// One page of values, such as those of ("filters[customerAccountId]", "3").
        /// </summary>
        public Task<IReadOnlyList<T>> FindAsync(SearchTerm searchTerm, int offset, int limit)
        {
            return GetPageAsync("accountCustomFieldData", "accountCustomFieldData", offset, limit, searchTerm);
        }

        public async Task<bool> BulkCreate(int accountId, IEnumerable<T> values)
        {
            // Each value becomes {accountId, customFieldId, fieldValue}; with MultiValue the whole
            // list is sent as an array, otherwise only its first entry as a string, so ["a","b"]
            // without MultiValue sends "a" and an empty list sends "".
            var body = new JArray(values.Select(v => new JObject
            {
                ["accountId"] = accountId,
                ["customFieldId"] = v.CustomFieldId,
                ["fieldValue"] = v.MultiValue ? (JToken)new JArray(v.FieldValue) : v.FieldValue.FirstOrDefault() ?? ""
            }));
            var response = await SendAsync(HttpMethod.Post, "accountCustomFieldData/bulkCreate", body).ConfigureAwait(false);
            // Only the status is answered; the service's error text is dropped and a refusal does
            // not throw.
            return response.Success;
        }
    }

    public class ACContactFieldValueEntityService<T> : ACEntityService<T> where T : ACContactFieldValue
    {
        public ACContactFieldValueEntityService(ActiveCampaignClient client) : base(client) { }

        /// <summary>
        /// Sets the contact's field values, creating those it does not have yet.
        /// </summary>
        public async Task<bool> CreateUpdate(int contactId, IEnumerable<T> values)
        {
            // Field is sent as text; a null Value becomes JSON null, otherwise FieldValueConverter
            // writes it as a string, an array of strings, or null when both are unset.
            var fieldValues = new JArray(values.Select(v => new JObject
            {
                ["field"] = v.Field.ToString(),
                ["value"] = v.Value == null ? JValue.CreateNull() : JToken.FromObject(v.Value, Client.Serializer)
            }));
            // The values ride on a contact update shaped {"contact": {"fieldValues": [...]}}, so
            // one PUT sets all of them.
            var body = new JObject { ["contact"] = new JObject { ["fieldValues"] = fieldValues } };
            var response = await SendAsync(HttpMethod.Put, "contacts/" + contactId, body).ConfigureAwait(false);
            return response.Success;
        }
    }

    public class ACDealFieldValueEntityService<T> : ACEntityService<T> where T : ACDealFieldValue
    {
        public ACDealFieldValueEntityService(ActiveCampaignClient client) : base(client) { }

        /// <summary>
        /// Every value matching the term, such as ("filters[dealId]", "12").
        /// </summary>
        public Task<IReadOnlyList<T>> GetAllDealFields(SearchTerm searchTerm)
        {
            return GetAllPagesAsync("dealCustomFieldData", "dealCustomFieldData", searchTerm);
        }

        public async Task<bool> BulkCreate(int dealId, IEnumerable<T> values)
        {
            var body = new JArray(values.Select(v => new JObject
            {
                ["dealId"] = dealId,
                ["customFieldId"] = v.CustomFieldId,
                ["fieldValue"] = v.FieldValue == null ? JValue.CreateNull() : JToken.FromObject(v.FieldValue, Client.Serializer)
            }));
            var response = await SendAsync(HttpMethod.Post, "dealCustomFieldData/bulkCreate", body).ConfigureAwait(false);
            // Only the status is answered; a refusal does not throw.
            return response.Success;
        }
    }

    public class ACDealEntityService<T> : ACEntityService<T> where T : ACDeal
    {
        public ACDealEntityService(ActiveCampaignClient client) : base(client) { }

        /// <summary>
        /// The contact's deals whose status is 0 (open).
        /// </summary>
        public async Task<IReadOnlyList<T>> OpenDealsForContact(int contactId)
        {
            // All the contact's deals are read page by page, and the status filter runs here on
            // the client side.
            var deals = await GetAllPagesAsync("contacts/" + contactId + "/deals", "deals").ConfigureAwait(false);
            // Status 0 keeps open deals; won (1) and lost (2) are dropped.
            return deals.Where(d => d.Status == 0).ToList();
        }

        public Task<T> GetByID(int dealId)
        {
            return GetOneAsync("deals/" + dealId, "deal");
        }

        /// <summary>
        /// Answers the deal as stored, with its new id.
        /// </summary>
        public async Task<T> AddDeal(T deal)
        {
            // The deal goes under "deal", without id and cdate.
            var body = new JObject { ["deal"] = DealBody(deal) };
            var response = await SendAsync(HttpMethod.Post, "deals", body).ConfigureAwait(false);
            // A refused create throws, carrying the service's message.
            response.EnsureSuccess(HttpMethod.Post, "deals");
            // The returned object is built from the answer, so it carries the new id rather than
            // the one passed in.
            return response.Json["deal"].ToObject<T>(Client.Serializer);
        }

        public async Task<bool> EditDeal(T deal)
        {
            // Value, Status and the other int members are never null, so an edit always sends
            // them, 0 included.
            var body = new JObject { ["deal"] = DealBody(deal) };
            // The id appears only in the path; Body has removed it from the JSON.
            var response = await SendAsync(HttpMethod.Put, "deals/" + deal.Id, body).ConfigureAwait(false);
            return response.Success;
        }

        private JObject DealBody(T deal)
        {
            var body = Body(deal);
            // The creation date is the service's to set.
            body.Remove("cdate");
            return body;
        }
    }

    public class ACAccountFieldEntityService<T> : ACEntityService<T> where T : ACAccountField
    {
        public ACAccountFieldEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<IReadOnlyList<T>> GetAllAsync()
        {
            return GetAllPagesAsync("accountCustomFieldMeta", "accountCustomFieldMeta");
        }
    }

    public class ACContactFieldEntityService<T> : ACEntityService<T> where T : ACContactField
    {
        public ACContactFieldEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<IReadOnlyList<T>> GetAllAsync()
        {
            return GetAllPagesAsync("fields", "fields");
        }
    }

    public class ACDealFieldEntityService<T> : ACEntityService<T> where T : ACDealField
    {
        public ACDealFieldEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<IReadOnlyList<T>> GetAllAsync()
        {
            return GetAllPagesAsync("dealCustomFieldMeta", "dealCustomFieldMeta");
        }
    }

    public class ACPipelineEntityService<T> : ACEntityService<T> where T : ACPipeline
    {
        public ACPipelineEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<IReadOnlyList<T>> GetAll()
        {
            return GetAllPagesAsync("dealGroups", "dealGroups");
        }
    }

    public class ACStageEntityService<T> : ACEntityService<T> where T : ACStage
    {
        public ACStageEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<IReadOnlyList<T>> GetStagesForPipeline(int pipelineId)
        {
            // The pipeline id is sent as filters[d_groupid] on every page request.
            return GetAllPagesAsync("dealStages", "dealStages", new SearchTerm("filters[d_groupid]", pipelineId.ToString()));
        }
    }

    public class ACTaskTypeEntityService<T> : ACEntityService<T> where T : ACTaskType
    {
        public ACTaskTypeEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<IReadOnlyList<T>> GetAll()
        {
            return GetAllPagesAsync("dealTasktypes", "dealTasktypes");
        }
    }

    public class ACTaskEntityService<T> : ACEntityService<T> where T : ACTask
    {
        public ACTaskEntityService(ActiveCampaignClient client) : base(client) { }

        public Task<IReadOnlyList<T>> GetTasksForDeal(int dealId)
        {
            // Both filters go with every page request, limiting tasks to those related to a deal
            // with this id.
            return GetAllPagesAsync("dealTasks", "dealTasks",
                new SearchTerm("filters[reltype]", "Deal"), new SearchTerm("filters[relid]", dealId.ToString()));
        }

        public Task<T> GetTask(int taskId)
        {
            // Throws on any failure, a missing task included.
            return GetOneAsync("dealTasks/" + taskId, "dealTask");
        }

        /// <summary>
        /// Adds the task to the deal in Relid and answers the new task's id.
        /// </summary>
        public async Task<int> AddTask(T task)
        {
            // Body drops id and every null member; AssignedDate is never serialized.
            var body = Body(task);
            // Added after Body, so ownerType "deal" is sent whatever the record holds; Relid in
            // the body names the deal.
            body["ownerType"] = "deal";
            var response = await SendAsync(HttpMethod.Post, "dealTasks", new JObject { ["dealTask"] = body }).ConfigureAwait(false);
            response.EnsureSuccess(HttpMethod.Post, "dealTasks");
            // The new id is read from the answer's dealTask and is not written back into the task
            // passed in.
            return (int)response.Json["dealTask"]["id"];
        }

        public async Task<ACResult> EditTask(T task)
        {
            var body = new JObject { ["dealTask"] = Body(task) };
            var response = await SendAsync(HttpMethod.Put, "dealTasks/" + task.Id, body).ConfigureAwait(false);
            // A refusal answers an ACResult with the service's message instead of throwing;
            // success gives an empty message.
            return response.ToResult();
        }

        public async Task<bool> DeleteTask(int taskId)
        {
            // Only the status counts, so a task that no longer exists answers false rather than
            // throwing.
            var response = await SendAsync(HttpMethod.Delete, "dealTasks/" + taskId).ConfigureAwait(false);
            return response.Success;
        }
    }

    public class ACNoteEntityService<T> : ACEntityService<T> where T : ACNote
    {
        public ACNoteEntityService(ActiveCampaignClient client) : base(client) { }

        public async Task<ACResult> AddNote(T note)
        {
            // Only the note text is sent; Relid goes into the path deals/{Relid}/notes.
            var body = new JObject { ["note"] = new JObject { ["note"] = note.Note } };
            var response = await SendAsync(HttpMethod.Post, "deals/" + note.Relid + "/notes", body).ConfigureAwait(false);
            // A refusal comes back as the result's Message, not as an exception.
            return response.ToResult();
        }
    }

    public class ACEventTrackingEntityService<T> : ACEntityService<T> where T : ACEventTrackingEvent
    {
        public ACEventTrackingEntityService(ActiveCampaignClient client) : base(client) { }

        /// <summary>
        /// Adds the event name to those tracked; the service refuses a name it already tracks.
        /// </summary>
        public async Task<ACResult> AddEvent(T trackingEvent)
        {
            // Only the name is sent, wrapped under eventTrackingEvent.
            var body = new JObject { ["eventTrackingEvent"] = new JObject { ["name"] = trackingEvent.Name } };
            var response = await SendAsync(HttpMethod.Post, "eventTrackingEvents", body).ConfigureAwait(false);
            // A refusal, such as a name already tracked, comes back in the result's Message rather
            // than as an exception.
            return response.ToResult();
        }
    }
}

/*
 * Wraps Pipedrive v1 routes in small generic services, each holding the one PipedriveClient passed
 * to its constructor. Reads go through the client's GetListAsync, which follows pagination across
 * every page, or GetDataAsync, which converts the answer's data member to the requested type; both
 * throw when an answer fails. Edits, deletes and the file upload go through SendAndCheck, which
 * turns the success flag into a bool instead of throwing. AddDeal, AddActivity and AddNote use the
 * throwing SendAsync and read the created object from data. The field services flatten each
 * field's subfields into the list they return.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SOLRINEX.PipedriveApi.EntityServices
{
    // Each service reads its entity T from one Pipedrive v1 route.
    public abstract class EntityService<T>
    {
        protected readonly PipedriveClient Client;

        protected EntityService(PipedriveClient client)
        {
            Client = client;
        }

        /// <summary>
        /// Passes throwOnFailure false, so an HTTP error, a non-JSON body or success false all give
        /// false rather than an exception; an exception from HttpClient itself, such as
        /// cancellation, still propagates. The empty query means only api_token is added to the
        /// URL.
        /// </summary>
        protected async Task<bool> SendAndCheck(HttpMethod method, string path, HttpContent content = null)
        {
            return PipedriveClient.Succeeded(await Client.SendAsync(method, path, "", content, false).ConfigureAwait(false));
        }
    }

    public class UserEntityService<T> : EntityService<T>
    {
        public UserEntityService(PipedriveClient client) : base(client)
        {
        }

        public async Task<IReadOnlyList<T>> GetAllAsync()
        {
            // GetListAsync reads every page, so the result holds all users, not just the first
            // page.
            return await Client.GetListAsync<T>("users").ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<T>> GetActiveUsers()
        {
            // Users are read as JObject so active_flag can be tested before conversion, whatever T
            // maps.
            var users = await Client.GetListAsync<JObject>("users").ConfigureAwait(false);
            // A missing or null active_flag casts to null, which is not true, so that user is left
            // out.
            return users.Where(u => (bool?)u["active_flag"] == true).Select(u => u.ToObject<T>()).ToList();
        }

        public Task<T> GetCurrentUser()
        {
            // Answers the user the API token belongs to.
            return Client.GetDataAsync<T>("users/me");
        }
    }

    public class OrganizationSearchEntityService<T> : EntityService<T>
    {
        public OrganizationSearchEntityService(PipedriveClient client) : base(client)
        {
        }

        public Task<T> Search(string term)
        {
            // The whole data member becomes T, such as OrganizationSearchResult with its Items;
            // Query escapes the term, so "A&B" is sent as "&term=A%26B".
            return Client.GetDataAsync<T>("organizations/search", PipedriveClient.Query("term", term));
        }
    }

    public class PersonSearchEntityService<T> : EntityService<T>
    {
        public PersonSearchEntityService(PipedriveClient client) : base(client)
        {
        }

        public Task<T> Search(string term, bool exactMatch)
        {
            // The flag is spelled out in lower case because Query uses Convert.ToString, which
            // would give "True" or "False".
            return Client.GetDataAsync<T>("persons/search", PipedriveClient.Query("term", term) + PipedriveClient.Query("exact_match", exactMatch ? "true" : "false"));
        }
    }

    // The people of an organization (A) in one page from start.
    public class PersonsInOrganizationEntityService<T> : EntityService<T>
    {
        public PersonsInOrganizationEntityService(PipedriveClient client) : base(client)
        {
        }

        /// <summary>
        /// Only one page: start and limit go straight to the route and no pagination is followed.
        /// For example, start 0 and limit 100 gives "&amp;start=0&amp;limit=100".
        /// </summary>
        public async Task<IReadOnlyList<T>> ListAinB(int orgId, int start, int limit)
        {
            return await Client.GetDataAsync<List<T>>($"organizations/{orgId}/persons", PipedriveClient.Query("start", start) + PipedriveClient.Query("limit", limit)).ConfigureAwait(false);
        }
    }

    public class OrganizationDealsAssociatedEntityService<T> : EntityService<T>
    {
        public OrganizationDealsAssociatedEntityService(PipedriveClient client) : base(client)
        {
        }

        public async Task<IReadOnlyList<T>> GetOpenDeals(int orgId)
        {
            // The status filter is added before GetListAsync appends its own start parameter for
            // each page.
            return await Client.GetListAsync<T>($"organizations/{orgId}/deals", PipedriveClient.Query("status", "open")).ConfigureAwait(false);
        }
    }

    public class PersonDealsAssociatedEntityService<T> : EntityService<T>
    {
        public PersonDealsAssociatedEntityService(PipedriveClient client) : base(client)
        {
        }

        public async Task<IReadOnlyList<T>> GetOpenDeals(int personId)
        {
            // Same as the organization case but through the person route; all pages of open deals
            // are read.
            return await Client.GetListAsync<T>($"persons/{personId}/deals", PipedriveClient.Query("status", "open")).ConfigureAwait(false);
        }
    }

    public class DealEntityService<T> : EntityService<T>
    {
        public DealEntityService(PipedriveClient client) : base(client)
        {
        }

        public Task<T> GetByID(int id)
        {
            return Client.GetDataAsync<T>("deals/" + id);
        }

        public async Task<T> AddDeal(NewDeal deal)
        {
            // JsonBody leaves out the deal's null members; a failed answer throws, otherwise the
            // created deal is read from data.
            var json = await Client.SendAsync(HttpMethod.Post, "deals", "", PipedriveClient.JsonBody(deal)).ConfigureAwait(false);
            return json["data"].ToObject<T>();
        }

        public Task<bool> EditDeal(EditedDeal deal)
        {
            // The id goes in the path only, since EditedDeal marks it JsonIgnore; members left
            // null are not sent, so Pipedrive keeps their values.
            return SendAndCheck(HttpMethod.Put, "deals/" + deal.id, PipedriveClient.JsonBody(deal));
        }

        // The whole answer, success flag included, so that custom field keys can be read.
        public Task<JObject> GetJsonByID(int id)
        {
            // A failure is not thrown: a non-JSON answer comes back as an object with success
            // false and the raw text as error.
            return Client.SendAsync(HttpMethod.Get, "deals/" + id, "", null, false);
        }

        public Task<bool> EditDealByJson(int id, string json)
        {
            // JsonBody sends a string unchanged, so json must already be a valid request body.
            return SendAndCheck(HttpMethod.Put, "deals/" + id, PipedriveClient.JsonBody(json));
        }
    }

    public class OrganizationEntityService<T> : EntityService<T>
    {
        public OrganizationEntityService(PipedriveClient client) : base(client)
        {
        }

        public Task<JObject> GetJsonByID(int id)
        {
            // Returns the full answer without throwing on failure, as for deals.
            return Client.SendAsync(HttpMethod.Get, "organizations/" + id, "", null, false);
        }

        public Task<bool> EditOrgByJson(int id, string json)
        {
            // The caller's JSON string is sent as the body unchanged; the result is only the
            // success flag.
            return SendAndCheck(HttpMethod.Put, "organizations/" + id, PipedriveClient.JsonBody(json));
        }
    }

    public class PersonEntityService<T> : EntityService<T>
    {
        public PersonEntityService(PipedriveClient client) : base(client)
        {
        }

        public Task<JObject> GetJsonByID(int id)
        {
            return Client.SendAsync(HttpMethod.Get, "persons/" + id, "", null, false);
        }

        public Task<bool> EditPersonByJson(int id, string json)
        {
            return SendAndCheck(HttpMethod.Put, "persons/" + id, PipedriveClient.JsonBody(json));
        }
    }

    public class PipelineEntityService<T> : EntityService<T>
    {
        public PipelineEntityService(PipedriveClient client) : base(client)
        {
        }

        public async Task<IReadOnlyList<T>> GetAll()
        {
            return await Client.GetListAsync<T>("pipelines").ConfigureAwait(false);
        }
    }

    public class StageEntityService<T> : EntityService<T>
    {
        public StageEntityService(PipedriveClient client) : base(client)
        {
        }

        public async Task<IReadOnlyList<T>> GetStagesForPipeline(int pipelineId)
        {
            // The pipeline filter is joined with the start parameter on every page.
            return await Client.GetListAsync<T>("stages", PipedriveClient.Query("pipeline_id", pipelineId)).ConfigureAwait(false);
        }
    }

    public class ActivityEntityService<T> : EntityService<T>
    {
        public ActivityEntityService(PipedriveClient client) : base(client)
        {
        }

        public async Task<IReadOnlyList<T>> GetActivities(int dealId)
        {
            return await Client.GetListAsync<T>($"deals/{dealId}/activities").ConfigureAwait(false);
        }

        public Task<T> GetActivity(int id)
        {
            // Throws on a failed answer, as does every GetDataAsync call.
            return Client.GetDataAsync<T>("activities/" + id);
        }

        // Returns the new activity's id.
        public async Task<int> AddActivity(NewActivity activity)
        {
            // Throws on a failed answer, so the id is read only from a successful one.
            var json = await Client.SendAsync(HttpMethod.Post, "activities", "", PipedriveClient.JsonBody(activity)).ConfigureAwait(false);
            return (int)json["data"]["id"];
        }

        public Task<bool> DeleteActivity(int id)
        {
            // A failure gives false instead of an exception.
            return SendAndCheck(HttpMethod.Delete, "activities/" + id);
        }
    }

    public class ActivityEditEntityService<T> : EntityService<T>
    {
        public ActivityEditEntityService(PipedriveClient client) : base(client)
        {
        }

        public Task<bool> EditActivity(EditedActivity activity)
        {
            // The id is taken for the path only; EditedActivity's JsonIgnore keeps it out of the
            // body, and null members are dropped.
            return SendAndCheck(HttpMethod.Put, "activities/" + activity.id, PipedriveClient.JsonBody(activity));
        }
    }

    public class ActivityTypeEntityService<T> : EntityService<T>
    {
        public ActivityTypeEntityService(PipedriveClient client) : base(client)
        {
        }

        public async Task<IReadOnlyList<T>> GetAll()
        {
            return await Client.GetListAsync<T>("activityTypes").ConfigureAwait(false);
        }
    }

    public class NoteEntityService<T> : EntityService<T>
    {
        public NoteEntityService(PipedriveClient client) : base(client)
        {
        }

        public async Task<T> AddNote(T note)
        {
            // The note is serialized with the model's converters; for Note, pinned_to_deal_flag
            // goes out as 1 or 0.
            var json = await Client.SendAsync(HttpMethod.Post, "notes", "", PipedriveClient.JsonBody(note)).ConfigureAwait(false);
            return json["data"].ToObject<T>();
        }

        public async Task<IReadOnlyList<T>> NotesByDeal(int dealId, bool pinned)
        {
            // The pinned flag is sent as the number 1 or 0, not as true or false.
            return await Client.GetListAsync<T>("notes", PipedriveClient.Query("deal_id", dealId) + PipedriveClient.Query("pinned_to_deal_flag", pinned ? 1 : 0)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Pipedrive lists an address field's parts in its "subfields"; they are listed here right
    /// after their field, with is_subfield set, as fields of their own.
    /// </summary>
    public abstract class FieldsEntityService<T> : EntityService<T>
    {
        /// <summary>
        /// The fields route, fixed by each subclass's constructor.
        /// </summary>
        private readonly string _path;

        protected FieldsEntityService(PipedriveClient client, string path) : base(client)
        {
            _path = path;
        }

        public async Task<IReadOnlyList<T>> GetAllAsync()
        {
            // Read as JObject so the subfields array, which T need not map, can still be seen.
            var fields = await Client.GetListAsync<JObject>(_path).ConfigureAwait(false);
            var result = new List<T>();
            foreach (JObject field in fields)
            {
                result.Add(field.ToObject<T>());
                // Fields without a subfields array add one entry; an address field with two
                // subfields adds three, the parent first.
                if (field["subfields"] is JArray subfields)
                {
                    // OfType skips array entries that are not objects.
                    foreach (JObject subfield in subfields.OfType<JObject>())
                    {
                        // The clone keeps the is_subfield mark out of the parsed answer; only the
                        // copy gets the mark.
                        var copy = (JObject)subfield.DeepClone();
                        copy["is_subfield"] = true;
                        result.Add(copy.ToObject<T>());
                    }
                }
            }
            return result;
        }
    }

    public class OrganizationFieldEntityService<T> : FieldsEntityService<T>
    {
        public OrganizationFieldEntityService(PipedriveClient client) : base(client, "organizationFields")
        {
        }
    }

    public class PersonFieldEntityService<T> : FieldsEntityService<T>
    {
        public PersonFieldEntityService(PipedriveClient client) : base(client, "personFields")
        {
        }
    }

    public class DealFieldEntityService<T> : FieldsEntityService<T>
    {
        public DealFieldEntityService(PipedriveClient client) : base(client, "dealFields")
        {
        }
    }

    public class FileEntityService<T> : EntityService<T>
    {
        public FileEntityService(PipedriveClient client) : base(client)
        {
        }

        // Uploads the file (multipart/form-data) and attaches it to the deal.
        public async Task<bool> AddFileToDeal(int dealId, string path)
        {
            // Disposing the multipart content after the send also disposes the byte and string
            // parts added to it.
            using (var content = new MultipartFormDataContent())
            {
                // The whole file is read into memory; a missing file throws before any request is
                // made. The part and file names carry their own quotes.
                content.Add(new ByteArrayContent(System.IO.File.ReadAllBytes(path)), "\"file\"", "\"" + Path.GetFileName(path) + "\"");
                // The deal id goes as a plain form field beside the file.
                content.Add(new StringContent(dealId.ToString()), "\"deal_id\"");
                return await SendAndCheck(HttpMethod.Post, "files", content).ConfigureAwait(false);
            }
        }
    }
}

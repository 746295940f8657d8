using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRINEX.PipedriveApi
{
    /// <summary>
    /// Talks to the Pipedrive API v1: every request carries the api_token query parameter and every
    /// answer is {"success":..,"data":..,"additional_data":..}. The entity services build on it.
    /// </summary>
    public class PipedriveClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly JsonSerializerSettings BodySettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        private readonly string _apiToken;
        private readonly string _baseUrl;
        private CancellationToken _cancellationToken = CancellationToken.None;

        public PipedriveClient(string apiToken, string baseUrl)
        {
            _apiToken = apiToken;
            _baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        }

        // Every later request of this client is made with this token.
        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public void ClearCancellationToken()
        {
            _cancellationToken = CancellationToken.None;
        }

        internal static string Query(string name, object value)
        {
            return "&" + name + "=" + Uri.EscapeDataString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        // The body is sent without its null members, so an edit leaves what it does not send as it was.
        internal static HttpContent JsonBody(object body)
        {
            string json = body as string ?? JsonConvert.SerializeObject(body, BodySettings);
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Sends one request and returns the parsed answer. A failed answer (HTTP error or success
        /// false) throws unless throwOnFailure is false, in which case the answer is returned as it is.
        /// </summary>
        internal async Task<JObject> SendAsync(HttpMethod method, string path, string query = "", HttpContent content = null, bool throwOnFailure = true)
        {
            string url = _baseUrl + path + "?api_token=" + Uri.EscapeDataString(_apiToken ?? "") + query;
            using (var request = new HttpRequestMessage(method, url) { Content = content })
            using (var response = await Http.SendAsync(request, _cancellationToken).ConfigureAwait(false))
            {
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject json = null;
                try
                {
                    using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                    {
                        json = JObject.Load(reader);
                    }
                }
                catch (JsonException)
                {
                }
                bool success = response.IsSuccessStatusCode && json != null && (bool?)json["success"] == true;
                if (!success && throwOnFailure)
                {
                    string error = (string)json?["error"] ?? text;
                    throw new HttpRequestException($"Pipedrive {method} {path} failed ({(int)response.StatusCode}): {error}");
                }
                return json ?? new JObject(new JProperty("success", false), new JProperty("error", text));
            }
        }

        internal async Task<T> GetDataAsync<T>(string path, string query = "")
        {
            var json = await SendAsync(HttpMethod.Get, path, query).ConfigureAwait(false);
            return json["data"].ToObject<T>();
        }

        // Reads every page of a list, following additional_data.pagination.
        internal async Task<List<T>> GetListAsync<T>(string path, string query = "")
        {
            var items = new List<T>();
            int start = 0;
            while (true)
            {
                var json = await SendAsync(HttpMethod.Get, path, query + Query("start", start)).ConfigureAwait(false);
                if (json["data"] is JArray page)
                {
                    items.AddRange(page.ToObject<List<T>>());
                }
                var pagination = json.SelectToken("additional_data.pagination");
                if (pagination == null || (bool?)pagination["more_items_in_collection"] != true)
                {
                    return items;
                }
                start = (int)pagination["next_start"];
            }
        }

        internal static bool Succeeded(JObject json)
        {
            return (bool?)json["success"] == true;
        }
    }
}

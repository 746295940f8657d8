using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ActiveCampaignApi
{
    /// <summary>
    /// HTTP client for the ActiveCampaign API v3. The base URL is the account's API address ending
    /// in "/api/3/", for example "https://ACCOUNT.api-us1.com/api/3/"; the token goes in the
    /// Api-Token header of every request.
    /// </summary>
    public class ActiveCampaignClient
    {
        private readonly HttpClient _http;
        private CancellationToken _cancellationToken = CancellationToken.None;

        // The API writes its keys in camel case ("firstName", "dealTasktype"), and a null member
        // is left out of a request, so an edit only sends what was set.
        internal readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None
        });

        public ActiveCampaignClient(string apiToken, string baseUrl)
        {
            _http = new HttpClient();
            _http.BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            _http.DefaultRequestHeaders.Add("Api-Token", apiToken);
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Every request made after this call uses the token, until it is cleared or replaced.
        /// </summary>
        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        public void ClearCancellationToken()
        {
            _cancellationToken = CancellationToken.None;
        }

        internal async Task<ACResponse> SendAsync(HttpMethod method, string path, JToken body = null, IEnumerable<SearchTerm> query = null)
        {
            string uri = path;
            if (query != null && query.Any())
            {
                uri += "?" + string.Join("&", query.Select(q => Uri.EscapeDataString(q.Name) + "=" + Uri.EscapeDataString(q.Value ?? "")));
            }
            using (var request = new HttpRequestMessage(method, uri))
            {
                if (body != null)
                {
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }
                using (var response = await _http.SendAsync(request, _cancellationToken).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new ACResponse(response.StatusCode, response.ReasonPhrase, Parse(text));
                }
            }
        }

        private static JToken Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    return JToken.ReadFrom(reader);
                }
            }
            catch (JsonReaderException)
            {
                return new JValue(text);
            }
        }
    }

    /// <summary>
    /// A query parameter, such as ("search", "smith") or ("filters[dealId]", "12").
    /// </summary>
    public class SearchTerm
    {
        public SearchTerm(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; }
        public string Value { get; }
    }

    /// <summary>
    /// Outcome of a write the service may refuse; Message holds the service's error text.
    /// </summary>
    public class ACResult
    {
        internal ACResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }
        public bool Success { get; }
        public string Message { get; }
    }

    internal class ACResponse
    {
        public ACResponse(HttpStatusCode statusCode, string reason, JToken json)
        {
            StatusCode = statusCode;
            Reason = reason;
            Json = json;
        }
        public HttpStatusCode StatusCode { get; }
        public string Reason { get; }
        public JToken Json { get; }
        public bool Success { get { return (int)StatusCode >= 200 && (int)StatusCode < 300; } }

        /// <summary>
        /// The error text of a refused request: {"message": ...} or the titles and details of
        /// {"errors": [...]}.
        /// </summary>
        public string Message
        {
            get
            {
                var obj = Json as JObject;
                if (obj != null && obj["message"] != null)
                {
                    return (string)obj["message"];
                }
                if (obj != null && obj["errors"] is JArray errors)
                {
                    return string.Join("; ", errors.Select(e => string.Join(": ",
                        new[] { (string)e["title"], (string)e["detail"] }.Where(s => !string.IsNullOrEmpty(s)))));
                }
                return Json is JValue ? Json.ToString() : Reason;
            }
        }

        public ACResult ToResult()
        {
            return new ACResult(Success, Success ? "" : Message);
        }

        public void EnsureSuccess(HttpMethod method, string path)
        {
            if (!Success)
            {
                throw new HttpRequestException("ActiveCampaign " + method + " " + path + " failed: " + (int)StatusCode + " " + Message);
            }
        }
    }
}

/*
 * Sends the Connect service's REST calls as JSON over one HttpClient. It turns each answer into a
 * success flag, a retry flag and, for client creation and pincodes, a deserialized body. Every
 * call passes through Send, which records the rate-limit headers and the consecutive timeout and
 * error counts that the MaxConsecutive properties compare with their limits. A successful
 * CreateClient stores the client id that the other paths are built from, along with the service's
 * transfer timing, so it has to come before those calls.
 */
using log4net;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// The HTTP client of the Connect service. It keeps the client id from CreateClient for the
    /// calls that take none, and counts consecutive timeouts and errors.
    /// </summary>
    public class ConnectResources : IConnectResources
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Web defaults: properties are written in camelCase and read case-insensitively, so Code
        /// matches the answer's "code".
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        /// <summary>
        /// Stays null until a CreateClient call succeeds and its answer deserializes to an object.
        /// </summary>
        private string _clientId;
        /// <summary>
        /// Raised by each call that gets no answer and reset by any answer at all, including an
        /// error status.
        /// </summary>
        private int _consecutiveTimeouts;
        /// <summary>
        /// Raised by each non-2xx answer and reset by a 2xx answer; calls without an answer leave
        /// it unchanged.
        /// </summary>
        private int _consecutiveErrors;
        private int _transferStaleTimeout = Constants.DEFAULT_TRANSFER_STALE_TIMEOUT;

        public ConnectResources(string appName, string releaseTypeOrCustomUrl, bool demoMode)
        {
            // An absolute http(s) URL is used as it is; anything else names a release type.
            var customUrl = Uri.TryCreate(releaseTypeOrCustomUrl, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            _baseUrl = (customUrl ? releaseTypeOrCustomUrl : Constants.BASE_URLS[releaseTypeOrCustomUrl]).TrimEnd('/');
            // When this timeout runs out, SendAsync throws TaskCanceledException, which Send
            // counts as a timeout.
            _httpClient = new HttpClient { Timeout = Constants.HTTP_TIMEOUT };
            // TryAddWithoutValidation accepts an app name that is not a well-formed product token
            // instead of throwing.
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", appName);
            // bool.ToString gives "True" or "False" as the header value.
            _httpClient.DefaultRequestHeaders.Add(Constants.DEMO_MODE_HEADER, demoMode.ToString());
        }

        /// <summary>
        /// Stays at int.MaxValue until an answer carries X-RateLimit-Remaining.
        /// </summary>
        public int RateLimitRemaining { get; private set; } = int.MaxValue;
        public TimeSpan RateLimitReset { get; private set; }
        public bool MaxConsecutiveTimeoutsReached => _consecutiveTimeouts >= Constants.MAX_CONSECUTIVE_TIMEOUTS;
        public bool MaxConsecutiveErrorsReached => _consecutiveErrors >= Constants.MAX_CONSECUTIVE_ERRORS;
        public int TransferPreferredUpdateInterval { get; private set; } = Constants.DEFAULT_TRANSFER_PREFERRED_UPDATE_INTERVAL;
        /// <summary>
        /// Example: the default of 60 gives 60 − 5 = 55 seconds.
        /// </summary>
        public int TransferStaleTimeoutWithOffset => _transferStaleTimeout - Constants.TRANSFER_STALE_TIMEOUT_OFFSET;

        public async Task<(bool success, bool retry, ClientResponse? clientResponse)> CreateClient(ClientCreate client)
        {
            var (success, retry, content) = await Send(HttpMethod.Post, "/clients", client);
            // A failed call leaves the stored id and timings as they were. A 2xx body of "null"
            // gives success with a null response and also stores nothing.
            var clientResponse = success ? JsonSerializer.Deserialize<ClientResponse>(content, _jsonOptions) : null;
            if (clientResponse != null)
            {
                _clientId = clientResponse.Id;
                TransferPreferredUpdateInterval = clientResponse.TransferPreferredUpdateInterval;
                _transferStaleTimeout = clientResponse.TransferStaleTimeout;
            }
            return (success, retry, clientResponse);
        }

        public Task<(bool success, bool retry)> UpdateClient(ClientUpdate client, string id) => Call(HttpMethod.Put, $"/clients/{id}", client);

        public Task<(bool success, bool retry)> DestroyClient(string id) => Call(HttpMethod.Delete, $"/clients/{id}");

        public async Task<(bool success, bool retry, Pincode? pincode)> GeneratePincode()
        {
            var (success, retry, content) = await Send(HttpMethod.Post, $"/clients/{_clientId}/pincodes");
            return (success, retry, success ? JsonSerializer.Deserialize<Pincode>(content, _jsonOptions) : null);
        }

        public Task<(bool success, bool retry)> DeletePincodes() => Call(HttpMethod.Delete, $"/clients/{_clientId}/pincodes");

        public Task<(bool success, bool retry)> DeleteSubscribers() => Call(HttpMethod.Delete, $"/clients/{_clientId}/subscribers");

        public Task<(bool success, bool retry)> CreateTransferGroup(TransferGroupCreate transferGroup) => Call(HttpMethod.Post, $"/clients/{_clientId}/transfergroups", transferGroup);

        /// <summary>
        /// The transfer's own Uuid picks the path, so the same value is both URL segment and body
        /// field.
        /// </summary>
        public Task<(bool success, bool retry)> UpdateTransfer(TransferUpdate transferUpdate) => Call(HttpMethod.Put, $"/clients/{_clientId}/transfers/{transferUpdate.Uuid}", transferUpdate);

        public Task<(bool success, bool retry)> DeleteTransfers() => Call(HttpMethod.Delete, $"/clients/{_clientId}/transfers");

        private async Task<(bool success, bool retry)> Call(HttpMethod method, string path, object? body = null)
        {
            var (success, retry, _) = await Send(method, path, body);
            return (success, retry);
        }

        /// <summary>
        /// 2xx gives success; 429, 5xx, a timeout or no connection give retry; any other answer
        /// gives neither.
        /// </summary>
        private async Task<(bool success, bool retry, string? content)> Send(HttpMethod method, string path, object? body = null)
        {
            using var request = new HttpRequestMessage(method, _baseUrl + path);
            if (body != null)
            {
                // Serializes by the runtime type, so the record's properties are written rather
                // than an empty object.
                request.Content = JsonContent.Create(body, body.GetType(), options: _jsonOptions);
            }
            HttpResponseMessage response;
            try
            {
                response = await _httpClient.SendAsync(request);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                _consecutiveTimeouts++;
                _logger.Warn($"{method} {path}: no answer. {ex.Message}");
                return (false, true, null);
            }
            using (response)
            {
                _consecutiveTimeouts = 0;
                // A missing or unparsable header keeps the previous value.
                if (response.Headers.TryGetValues("X-RateLimit-Remaining", out var remaining) && int.TryParse(remaining.First(), out var remainingCalls))
                {
                    RateLimitRemaining = remainingCalls;
                }
                if (response.Headers.TryGetValues("X-RateLimit-Reset", out var reset) && double.TryParse(reset.First(), out var resetSeconds))
                {
                    RateLimitReset = TimeSpan.FromSeconds(resetSeconds);
                }
                var content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    _consecutiveErrors = 0;
                    return (true, false, content);
                }
                _consecutiveErrors++;
                _logger.Warn($"{method} {path}: {(int)response.StatusCode} {content}");
                // Examples: 429 or 503 gives (false, true), and 400 or 404 gives (false, false).
                // The content is returned either way.
                return (false, response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500, content);
            }
        }
    }
}

/*
 * Wraps one HttpClient for the agent's server calls. Each public method names an HTTP method, a
 * path relative to the base address and a body, and all of them go through SendAsync. SendAsync
 * applies a per-call deadline, sends the body as JSON, turns a non-success status into
 * ServerApiException with the server's message, and deserializes the answer. The bearer token
 * lives in the client's default headers, so UseToken changes it for every later call.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorriTec.AccountingSync.Contracts;

namespace TorleLix.Agent
{
    /// <summary>
    /// The agent's side of the TorriTec server's agent API: JSON over HTTP, the agent token as a bearer header.
    /// </summary>
    internal sealed class ServerClient : IDisposable
    {
        /// <summary>
        /// Deadline for ordinary calls; polling computes its own, longer one.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Null properties are left out of request bodies, and DateTime values keep their UTC or
        /// local kind through serialization.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
        };

        private readonly HttpClient _http;

        public ServerClient(string baseUrl, string token)
        {
            // Each call sets its own deadline, so a long poll can outlast the ordinary timeout.
            _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // Trailing slashes are trimmed and exactly one is added, so relative paths resolve
            // under the base path. A base ending in /sync becomes /sync/, and api/agent/pair then
            // lands at /sync/api/agent/pair instead of replacing sync. An unparsable base leaves
            // BaseAddress unset.
            if (Uri.TryCreate((baseUrl ?? string.Empty).TrimEnd('/') + "/", UriKind.Absolute, out var address))
                _http.BaseAddress = address;
            UseToken(token);
        }

        /// <summary>
        /// Three parts, major.minor.build, the form SelfUpdater compares offered versions against.
        /// </summary>
        public static string AgentVersion { get; } = typeof(ServerClient).Assembly.GetName().Version.ToString(3);

        public void UseToken(string token)
        {
            // A blank token removes the header, so later calls go out without authorization.
            _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
                ? null
                : new AuthenticationHeaderValue("Bearer", token);
        }

        public Task<AgentPairResponse> PairAsync(AgentPairRequest request, CancellationToken cancellationToken) =>
            SendAsync<AgentPairResponse>(HttpMethod.Post, "api/agent/pair", request, RequestTimeout, cancellationToken);

        public Task<AgentCompanyInfo> LinkCompanyAsync(string code, CancellationToken cancellationToken) =>
            SendAsync<AgentCompanyInfo>(HttpMethod.Post, "api/agent/link", new AgentLinkRequest { code = code }, RequestTimeout, cancellationToken);

        public Task<AgentProfileResponse> GetProfileAsync(CancellationToken cancellationToken, bool freshRelease = false) =>
            SendAsync<AgentProfileResponse>(HttpMethod.Get, "api/agent/profile?freshRelease=" + (freshRelease ? "true" : "false"), null, RequestTimeout, cancellationToken);

        public Task<AgentLoginTicketResponse> CreateLoginTicketAsync(int companyId, CancellationToken cancellationToken) =>
            SendAsync<AgentLoginTicketResponse>(HttpMethod.Post, "api/agent/login-ticket", new AgentLoginTicketRequest { companyId = companyId }, RequestTimeout, cancellationToken);

        /// <summary>The server holds the request up to waitSeconds; the client waits half a minute longer.</summary>
        public Task<AgentCommandBatch> PollCommandsAsync(int waitSeconds, CancellationToken cancellationToken)
        {
            // For example, waitSeconds 25 gives a 55-second deadline, leaving room for the answer
            // after the server's hold.
            return SendAsync<AgentCommandBatch>(HttpMethod.Get, "api/agent/commands?waitSeconds=" + waitSeconds, null, TimeSpan.FromSeconds(waitSeconds + 30), cancellationToken);
        }

        public Task ReportStatusAsync(AgentStatusReport report, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Post, "api/agent/status", report, RequestTimeout, cancellationToken);

        public Task CompleteCommandAsync(AgentCommandResultRequest result, CancellationToken cancellationToken) =>
            SendAsync<object>(HttpMethod.Post, "api/agent/commands/result", result, RequestTimeout, cancellationToken);

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The linked source cancels on either the caller's token or the deadline, whichever
            // comes first.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var request = new HttpRequestMessage(method, path))
            {
                deadline.CancelAfter(timeout);
                // GET calls pass a null body and so send no content.
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, Json), Encoding.UTF8, "application/json");
                using (var response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false))
                {
                    // The body is read before the status check so that a failure can carry the
                    // server's own message.
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new ServerApiException(response.StatusCode, ServerMessage(text) ?? response.ReasonPhrase);
                    // An empty body yields default(T), so callers typed as object get null.
                    return string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text, Json);
                }
            }
        }

        private static string ServerMessage(string text)
        {
            // When the body is a JSON object with a message property, its value is returned. JSON
            // without that property and text that is not JSON are returned whole. Blank text gives
            // null, so the reason phrase is used instead.
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                var message = JToken.Parse(text)["message"];
                if (message != null) return (string)message;
            }
            catch (JsonException)
            {
            }
            return text;
        }

        public void Dispose() => _http.Dispose();
    }

    /// <summary>A non-success answer from the TorriTec server.</summary>
    internal sealed class ServerApiException : Exception
    {
        public ServerApiException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Only 401, whereas IsAgentTokenRejected also counts 403.
        /// </summary>
        public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;

        public bool IsAgentTokenRejected => StatusCode == HttpStatusCode.Unauthorized || StatusCode == HttpStatusCode.Forbidden;
    }
}

/*
 * Holds the action names and the request and response shapes that both ends of the control channel
 * serialize, plus the tray's client. Each helper fills an AgentControlRequest for one action and
 * goes through SendAsync. SendAsync opens a new loopback TCP connection per call, writes one JSON
 * request line, reads one JSON response line, and gives up after a timeout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TorleLix.Core
{
    /// <summary>The actions the agent answers on its local control channel.</summary>
    public static class AgentControlActions
    {
        /// <summary>
        /// These strings must match the cases LocalControlServer.HandleAsync switches on; any other
        /// value is answered with ok=false.
        /// </summary>
        public const string Status = "status";
        public const string Pair = "pair";
        public const string Unpair = "unpair";
        public const string TestConnection = "test-connection";
        public const string SaveConnection = "save-connection";
        public const string PanelUrl = "panel-url";
        public const string RefreshProfile = "refresh-profile";
        public const string InstallUpdate = "install-update";
    }

    public sealed class AgentControlRequest
    {
        public string action { get; set; }
        /// <summary>
        /// Zero when not set, as for actions that take no company.
        /// </summary>
        public int companyId { get; set; }
        public string code { get; set; }
        public DatabaseConnectionSettings connection { get; set; }
    }

    public sealed class AgentControlResponse
    {
        public bool ok { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Filled by actions that report the agent's state; null otherwise.
        /// </summary>
        public AgentStatusSnapshot status { get; set; }
        /// <summary>
        /// Set only by the PanelUrl action.
        /// </summary>
        public string url { get; set; }
    }

    /// <summary>
    /// The tray's side of the control channel: one JSON line each way over TCP on 127.0.0.1. The port is 48731, or
    /// the value of TORLELIX_CONTROL_PORT.
    /// </summary>
    public static class AgentControlClient
    {
        /// <summary>
        /// 90 seconds, for actions that wait on the server or a database.
        /// </summary>
        private const int LongTimeoutMs = 90_000;

        /// <summary>
        /// Read on every access. A missing or non-numeric variable gives 48731, so the tray and the
        /// agent meet only if both see the same value.
        /// </summary>
        public static int Port =>
            int.TryParse(Environment.GetEnvironmentVariable("TORLELIX_CONTROL_PORT"), out var port) ? port : 48731;

        public static async Task<AgentStatusSnapshot> GetStatusAsync(int timeoutMs)
        {
            var response = await SendAsync(new AgentControlRequest { action = AgentControlActions.Status }, timeoutMs).ConfigureAwait(false);
            // A refused status becomes an InvalidOperationException carrying the agent's message.
            return response.ok ? response.status : throw new InvalidOperationException(response.message);
        }

        public static Task<AgentControlResponse> PairAsync(string code) =>
            SendAsync(new AgentControlRequest { action = AgentControlActions.Pair, code = code }, LongTimeoutMs);

        public static Task<AgentControlResponse> UnpairAsync() =>
            SendAsync(new AgentControlRequest { action = AgentControlActions.Unpair }, LongTimeoutMs);

        /// <summary>Tests the candidate connection, or the saved one when candidate is null.</summary>
        public static Task<AgentControlResponse> TestConnectionAsync(int companyId, DatabaseConnectionSettings candidate) =>
            SendAsync(new AgentControlRequest { action = AgentControlActions.TestConnection, companyId = companyId, connection = candidate }, LongTimeoutMs);

        public static Task<AgentControlResponse> SaveConnectionAsync(int companyId, DatabaseConnectionSettings connection) =>
            SendAsync(new AgentControlRequest { action = AgentControlActions.SaveConnection, companyId = companyId, connection = connection }, LongTimeoutMs);

        public static Task<AgentControlResponse> GetPanelUrlAsync(int companyId) =>
            SendAsync(new AgentControlRequest { action = AgentControlActions.PanelUrl, companyId = companyId }, LongTimeoutMs);

        public static Task<AgentControlResponse> RefreshProfileAsync() =>
            SendAsync(new AgentControlRequest { action = AgentControlActions.RefreshProfile }, LongTimeoutMs);

        public static Task<AgentControlResponse> InstallUpdateAsync() =>
            SendAsync(new AgentControlRequest { action = AgentControlActions.InstallUpdate }, LongTimeoutMs);

        public static async Task<AgentControlResponse> SendAsync(AgentControlRequest request, int timeoutMs)
        {
            using (var client = new TcpClient())
            {
                var exchange = ExchangeAsync(client, request);
                // Whichever task ends first wins. On timeout, the using block disposes the
                // TcpClient, which breaks off the exchange still in flight.
                if (await Task.WhenAny(exchange, Task.Delay(timeoutMs)).ConfigureAwait(false) != exchange)
                    throw new TimeoutException("سرویس TorleLix در زمان مقرر پاسخ نداد.");
                // Awaiting the finished exchange rethrows its own failure, such as a refused
                // connection when the agent is not listening.
                return await exchange.ConfigureAwait(false);
            }
        }

        private static async Task<AgentControlResponse> ExchangeAsync(TcpClient client, AgentControlRequest request)
        {
            // A new connection per call, matching the server's one request per connection.
            await client.ConnectAsync(IPAddress.Loopback, Port).ConfigureAwait(false);
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
            {
                await writer.WriteLineAsync(JsonConvert.SerializeObject(request)).ConfigureAwait(false);
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                // A connection closed without an answer is reported as an IOException.
                if (line == null) throw new IOException("سرویس TorleLix پاسخی نفرستاد.");
                return JsonConvert.DeserializeObject<AgentControlResponse>(line);
            }
        }
    }
}

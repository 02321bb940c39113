/*
 * Serves the local control channel. Start binds a listener on the loopback address at
 * AgentControlClient.Port and runs an accept loop in the background. Each accepted connection is
 * served on its own task: ServeAsync reads one JSON request line, hands it to HandleAsync and
 * writes one JSON response line, then closes. HandleAsync turns each action into calls on the
 * shared AgentHost and AgentState and usually attaches a fresh state snapshot. A failure while
 * handling a request becomes an ok=false response carrying the exception message, while transport
 * failures are only logged, and Stop ends the loop by stopping the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TorriTec.Observability;
using TorleLix.Core;

namespace TorleLix.Agent
{
    /// <summary>
    /// The agent's side of the local control channel (see AgentControlClient): one JSON request line and one JSON
    /// answer line per connection, on 127.0.0.1 only.
    /// </summary>
    internal sealed class LocalControlServer : IDisposable
    {
        private readonly AgentState _state;
        private readonly AgentHost _host;
        /// <summary>
        /// Set by Start and cleared by Stop; null means the server is not listening.
        /// </summary>
        private TcpListener _listener;

        public LocalControlServer(AgentState state, AgentHost host)
        {
            _state = state;
            _host = host;
        }

        public void Start(CancellationToken cancellationToken)
        {
            // The port is read from AgentControlClient.Port at this moment, so any environment
            // override must be in place before Start. Binding to the loopback address keeps the
            // channel unreachable from other machines.
            _listener = new TcpListener(IPAddress.Loopback, AgentControlClient.Port);
            _listener.Start();
            // The accept loop runs unawaited, so Start returns as soon as the listener is bound. A
            // port already in use surfaces as an exception from the Start call above, not from the
            // loop.
            _ = Task.Run(() => AcceptAsync(_listener, cancellationToken));
        }

        private async Task AcceptAsync(TcpListener listener, CancellationToken cancellationToken)
        {
            // The token is checked only between accepts; an accept that is already waiting ends
            // when Stop stops the listener.
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // A disposed listener means Stop has run, so the loop ends without logging.
                    return;
                }
                catch (SocketException ex)
                {
                    // A socket error is logged, and the loop goes on to the next accept.
                    TorriTecLog.Warning("Control channel accept failed: {Message}", ex.Message);
                    continue;
                }
                // Each client gets its own task, so a slow request does not hold up later
                // connections.
                _ = Task.Run(() => ServeAsync(client, cancellationToken));
            }
        }

        private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
                {
                    // Exactly one line is read; anything the client sends after it is ignored, and
                    // the connection closes once the answer is written.
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    // A null line means the client closed without sending a request, so nothing is
                    // written back.
                    if (line == null) return;
                    AgentControlResponse response;
                    try
                    {
                        // A line holding JSON null deserializes to null and reaches HandleAsync's
                        // default case; malformed JSON throws and is caught below.
                        response = await HandleAsync(JsonConvert.DeserializeObject<AgentControlRequest>(line), cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in parsing or handling is reported to the client as ok=false
                        // with the exception's message, rather than dropping the connection.
                        response = new AgentControlResponse { ok = false, message = ex.Message };
                    }
                    await writer.WriteLineAsync(JsonConvert.SerializeObject(response)).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                // Only transport errors land here; they are logged, and the using blocks close the
                // connection.
                TorriTecLog.Warning("Control channel connection failed: {Message}", ex.Message);
            }
        }

        internal async Task<AgentControlResponse> HandleAsync(AgentControlRequest request, CancellationToken cancellationToken)
        {
            // The null-conditional lets a null request fall through to default with an empty
            // action name.
            switch (request?.action)
            {
                case AgentControlActions.Status:
                    return new AgentControlResponse { ok = true, status = _state.Snapshot() };

                case AgentControlActions.Pair:
                    // The pairing code goes straight to the host. The company's display name is
                    // preferred for the message, with its company name as the fallback.
                    var company = await _host.PairAsync(request.code, cancellationToken).ConfigureAwait(false);
                    return new AgentControlResponse { ok = true, message = company.displayName ?? company.companyName, status = _state.Snapshot() };

                case AgentControlActions.Unpair:
                    _host.Unpair();
                    return new AgentControlResponse { ok = true, status = _state.Snapshot() };

                case AgentControlActions.TestConnection:
                    // Tests without saving; the test's own ok flag and message are passed through,
                    // and no snapshot is attached.
                    var test = await _host.TestConnectionAsync(request.companyId, request.connection).ConfigureAwait(false);
                    return new AgentControlResponse { ok = test.ok, message = test.message };

                case AgentControlActions.SaveConnection:
                    // Only a connection that passes its test replaces the saved one.
                    var check = await _host.TestConnectionAsync(request.companyId, request.connection).ConfigureAwait(false);
                    if (!check.ok) return new AgentControlResponse { ok = false, message = check.message };
                    // The connection is stored first, then the successful check is recorded
                    // against it, then a status report is requested. The snapshot returned below
                    // is taken after all three, so it shows the saved connection.
                    _state.UpdateConnection(request.companyId, request.connection);
                    _state.RecordConnectionCheck(request.companyId, true, check.message);
                    _host.RequestStatusReport();
                    return new AgentControlResponse { ok = true, message = "تنظیمات اتصال ذخیره شد.", status = _state.Snapshot() };

                case AgentControlActions.PanelUrl:
                    // If the host fails to create the URL, the exception is turned into ok=false
                    // by ServeAsync.
                    return new AgentControlResponse { ok = true, url = await _host.CreatePanelUrlAsync(request.companyId, cancellationToken).ConfigureAwait(false) };

                case AgentControlActions.RefreshProfile:
                    // A null profile is answered with ok=false. Otherwise the message is the
                    // update version held in the state, which is null when none is offered.
                    if (await _host.RefreshProfileAsync(cancellationToken).ConfigureAwait(false) == null)
                        return new AgentControlResponse { ok = false, message = "برنامه هنوز با کد اتصال جفت نشده است." };
                    return new AgentControlResponse { ok = true, message = _state.UpdateAvailableVersion, status = _state.Snapshot() };

                case AgentControlActions.InstallUpdate:
                    // freshRelease asks the server for current release information before the
                    // decision below.
                    var profile = await _host.RefreshProfileAsync(cancellationToken, freshRelease: true).ConfigureAwait(false);
                    // Both a profile and an available version in the state are needed. The update
                    // is not installed here: it is handed to the state through RequestUpdateCheck,
                    // and the answer returns at once with the offered version.
                    if (profile == null || _state.UpdateAvailableVersion == null)
                        return new AgentControlResponse { ok = false, message = "نسخه تازه‌تری برای نصب وجود ندارد." };
                    _state.RequestUpdateCheck(AgentHost.OfferedUpdate(profile));
                    return new AgentControlResponse { ok = true, message = profile.latestAgentVersion };

                default:
                    // For example, action "reboot" is answered ok=false with that name appended to
                    // the message.
                    return new AgentControlResponse { ok = false, message = "درخواست ناشناخته: " + request?.action };
            }
        }

        public void Stop()
        {
            // Clearing the field makes a second Stop, or Dispose after Stop, do nothing.
            _listener?.Stop();
            _listener = null;
        }

        public void Dispose() => Stop();
    }
}

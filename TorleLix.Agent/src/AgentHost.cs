/*
 * Runs the agent's background work and the local supervision actions around it. The constructor
 * builds a shared AgentState from the stored settings, wires its wake and settings-changed events,
 * and creates the ServerClient. Start launches a worker loop that waits while unpaired; once
 * paired, each pass does the timed maintenance (profile, database checks, status report, pending
 * self-update), long-polls for commands and runs each through CommandExecutor before reporting its
 * result. A zero-count semaphore lets state events and Stop cut any wait short. Server failures
 * back off exponentially, and a rejected token parks the loop in a revoked state.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;
using TorleLix.Core;

namespace TorleLix.Agent
{
    /// <summary>
    /// The long-running host: keeps the agent paired, long-polls the server for commands, executes them against the
    /// company's accounting database and reports results back.
    /// </summary>
    internal sealed class AgentHost : IDisposable
    {
        /// <summary>
        /// Starting backoff, restored after a successful poll or pairing. Each network or server
        /// failure doubles it up to MaximumBackoff: 5, 10, 20, 40, 80, 160, then 300 seconds,
        /// because 320 is capped.
        /// </summary>
        private static readonly TimeSpan MinimumBackoff = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(5);
        /// <summary>
        /// RecreateClient resets _lastProfileUtc to MinValue, so a new URL or token forces a
        /// refresh on the next pass instead of waiting out this interval.
        /// </summary>
        private static readonly TimeSpan ProfileRefreshInterval = TimeSpan.FromMinutes(60);
        // How long a self-update that could not be applied waits before another attempt.
        private static readonly TimeSpan SelfUpdateRetryDelay = TimeSpan.FromMinutes(10);
        // The connection flag the agent reports lives only in this machine's memory, so the configured databases are
        // re-verified periodically to keep it from going stale.
        private static readonly TimeSpan ConnectionCheckInterval = TimeSpan.FromMinutes(10);

        private readonly AgentState _state;
        private readonly CommandExecutor _executor;
        private readonly LocalControlServer _controlServer;
        /// <summary>
        /// Replaced only by RecreateClient. The null-forgiving uses elsewhere rely on the
        /// constructor having created it.
        /// </summary>
        private ServerClient? _client;
        private Task? _loop;
        /// <summary>
        /// The "url|token" key of the current client, compared ordinally to decide whether a
        /// settings change needs a new client.
        /// </summary>
        private string? _clientIdentity;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        /// <summary>
        /// Starts at zero, so waits block until timeout or Release. Releases accumulate, so several
        /// wakes before a wait let that many later waits return at once.
        /// </summary>
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0);
        /// <summary>
        /// All three timestamps start at MinValue so the first paired pass of MaintainAsync does
        /// every periodic job immediately.
        /// </summary>
        private DateTime _lastStatusReportUtc = DateTime.MinValue;
        private DateTime _lastProfileUtc = DateTime.MinValue;
        private DateTime _lastConnectionCheckUtc = DateTime.MinValue;
        private TimeSpan _backoff = MinimumBackoff;

        public AgentHost()
        {
            // The state must exist before the executor, the control server and the event handlers,
            // which all take or use it.
            _state = new AgentState(AgentSettingsStore.Load());
            _executor = new CommandExecutor(_state);
            _controlServer = new LocalControlServer(_state, this);
            // Any wake request from the state releases the semaphore, ending the loop's current
            // WaitAsync early.
            _state.WakeRequested += (s, e) => _wake.Release();
            // RecreateClient returns early unless the URL or token changed, so other settings
            // edits keep the existing client.
            _state.SettingsChanged += (s, e) => RecreateClient();
            RecreateClient();
        }

        public AgentState State => _state;

        public void Start()
        {
            TorriTecLog.Information("TorleLix agent {Version} starting on {Machine} as {Account}",
                ServerClient.AgentVersion, Environment.MachineName, _state.ServiceAccount);
            // The control server and the loop share the stopping token, so one Cancel in Stop ends
            // both.
            _controlServer.Start(_stopping.Token);
            TrayLauncher.EnsureRunningInConsoleSession();
            // Runs on the thread pool so Start returns at once. _loop is kept so Stop can wait for
            // it.
            _loop = Task.Run(() => RunAsync(_stopping.Token));
        }

        public void Stop()
        {
            // Cancel comes before Release: the released WaitAsync returns, the loop sees
            // cancellation and exits.
            _stopping.Cancel();
            _wake.Release();
            // Waits at most 20 seconds. Faults from the loop task are swallowed so the control
            // server is still stopped.
            try { _loop?.Wait(TimeSpan.FromSeconds(20)); } catch (AggregateException) { }
            _controlServer.Stop();
            TorriTecLog.Information("TorleLix agent stopped");
        }

        // ---------- Pairing ----------

        public async Task<AgentCompanyInfo> PairAsync(string code, CancellationToken cancellationToken)
        {
            // Two paths: an already paired agent links one more business with its existing token;
            // otherwise, or if that token is rejected, the code is redeemed as a full pairing that
            // replaces the identity.
            var settings = _state.Settings;
            // A short-lived client, separate from _client and disposed on return, so pairing never
            // depends on the loop's client or its token.
            using var client = new ServerClient(settings.ServerBaseUrl, null);
            // Already linked: this is how another business joins the same agent, using the agent token it already holds.
            if (settings.IsPaired)
            {
                try
                {
                    client.UseToken(settings.Token);
                    var linked = await client.LinkCompanyAsync(code, cancellationToken).ConfigureAwait(false);
                    _state.ReplaceSettings(s =>
                    {
                        // EnsureCompany adds or updates the linked business while keeping every
                        // business already linked, unlike ApplyPairing.
                        var company = s.EnsureCompany(linked.companyId);
                        company.CompanyName = linked.companyName;
                        company.EconomicCode = linked.economicCode;
                        company.DisplayName = linked.displayName;
                        return s;
                    });
                    _state.MarkServerContact();
                    _state.Wake();
                    return linked;
                }
                catch (ServerApiException ex) when (ex.IsAgentTokenRejected)
                {
                    // The stored token no longer works; redeem the same code as a fresh pairing below.
                    TorriTecLog.Warning("Agent token rejected while linking a business; pairing anew with the same code");
                }
            }

            // InstallationId comes from local settings, so repeated pairings of this machine carry
            // the same installation identity.
            var request = new AgentPairRequest
            {
                code = code,
                installationId = settings.InstallationId,
                machineName = Environment.MachineName,
                osVersion = Environment.OSVersion.VersionString,
                agentVersion = ServerClient.AgentVersion,
                serviceAccount = _state.ServiceAccount
            };
            var response = await client.PairAsync(request, cancellationToken).ConfigureAwait(false);

            // The settings are rewritten first, then contact is marked, backoff reset and the loop
            // woken, so a loop sleeping in the unpaired wait or a long backoff resumes right away.
            _state.ReplaceSettings(s => ApplyPairing(s, response, DateTime.UtcNow));
            _state.MarkServerContact();
            _backoff = MinimumBackoff;
            _state.Wake();
            TorriTecLog.Information("Agent paired with company {CompanyId}", response.company.companyId);
            return response.company;
        }

        /// <summary>
        /// Records a completed pairing as this installation's single identity: the agent key, the agent token, and
        /// the paired business as the only linked one.
        /// </summary>
        /// <remarks>
        /// The other businesses are forgotten here so switching between pairings does not accumulate unusable tiles.
        /// </remarks>
        internal static AgentSettings ApplyPairing(AgentSettings settings, AgentPairResponse response, DateTime pairedAtUtc)
        {
            // Stored as text in the "N" format, which has no separators.
            settings.AgentKey = response.agentKey.ToString("N");
            settings.Token = response.token;
            settings.PairedAtUtc = pairedAtUtc;
            // Other businesses are removed before EnsureCompany. With companies 3 and 7, pairing
            // to 7 keeps 7's existing entry and its database settings and drops 3; pairing to 9
            // drops both and creates 9.
            settings.Companies.RemoveAll(x => x.CompanyId != response.company.companyId);
            var company = settings.EnsureCompany(response.company.companyId);
            company.CompanyName = response.company.companyName;
            company.EconomicCode = response.company.economicCode;
            company.DisplayName = response.company.displayName;
            return settings;
        }

        public async Task<AgentProfileResponse?> RefreshProfileAsync(CancellationToken cancellationToken, bool freshRelease = false)
        {
            // Returns null instead of throwing when unpaired. A server failure propagates to the
            // caller.
            if (!_state.Settings.IsPaired) return null;
            var profile = await _client!.GetProfileAsync(cancellationToken, freshRelease).ConfigureAwait(false);
            _state.MarkServerContact();
            _state.SetProfile(profile);
            // Recording the time here defers the loop's own profile refresh for a full interval.
            // Unlike MaintainAsync, this path does not apply the panel settings or merge
            // companies.
            _lastProfileUtc = DateTime.UtcNow;
            return profile;
        }

        /// <summary>
        /// Maps the profile's latest offered release into the payload shape the self-update queue
        /// takes.
        /// </summary>
        internal static SelfUpdatePayload OfferedUpdate(AgentProfileResponse profile) => new SelfUpdatePayload
        {
            version = profile.latestAgentVersion,
            downloadUrl = profile.latestAgentDownloadUrl,
            sha256 = profile.latestAgentSha256
        };

        // ---------- Local supervision actions (called from the control channel) ----------

        public void Unpair()
        {
            // Clears the key, token, pairing time and every linked business in one settings
            // replacement.
            _state.ReplaceSettings(s =>
            {
                s.AgentKey = null;
                s.Token = null;
                s.PairedAtUtc = null;
                s.Companies.Clear();
                return s;
            });
            // Puts the reported server state into failure, showing the user how to reconnect.
            _state.MarkServerFailure("برنامه از معتمد نمونه جدا شد؛ برای اتصال دوباره کد اتصال جدید بگیرید.");
        }

        public async Task<TestConnectionResult> TestConnectionAsync(int companyId, DatabaseConnectionSettings? candidate)
        {
            // A candidate tests unsaved settings from the caller. Without one, the stored database
            // of that business is used.
            var connection = candidate ?? _state.Settings.FindCompany(companyId)?.Database;
            if (connection == null || !connection.IsConfigured)
                return new TestConnectionResult { ok = false, message = "اتصال به پایگاه داده برای این کسب‌وکار تنظیم نشده است." };
            var database = new AccountingDatabase(connection);
            var result = await database.TestConnectionAsync().ConfigureAwait(false);
            result.message = ExplainServiceAccount(connection, result);
            // Only a test of the stored settings is recorded, so trying a candidate never changes
            // the connection flag the agent reports.
            if (candidate == null) _state.RecordConnectionCheck(companyId, result.ok, result.message);
            return result;
        }

        private string? ExplainServiceAccount(DatabaseConnectionSettings connection, TestConnectionResult result)
        {
            // Failed Windows-integrated results get extra text; any other result returns its
            // message unchanged, including null.
            if (result == null || result.ok || connection == null || connection.AuthMode != DatabaseAuthMode.WindowsIntegrated)
                return result?.message;
            // With Windows authentication the connection is made by the Windows service's account, not by the person
            // clicking the button. Explain who is being refused, and what to change instead of retyping the same connection.
            var account = string.IsNullOrWhiteSpace(_state.ServiceAccount) ? "حساب سرویس ویندوز" : _state.ServiceAccount;
            // A null message becomes empty before the account explanation is appended, so the text
            // is never null here.
            return (result.message ?? string.Empty).TrimEnd() + $" سرویس Example TSP Sync با حساب «{account}» اجرا می‌شود و اتصال با همین حساب انجام شد؛ یا به این حساب روی پایگاه داده دسترسی بدهید، یا حساب SQL Server وارد کنید، یا سرویس را با حساب ویندوزی دیگری اجرا کنید.";
        }

        /// <summary>
        /// A link to the panel that signs the owner in. The agent asks the server for a one-time ticket so the
        /// business's invoices open with no password typed at all; when the ticket cannot be issued the address of
        /// the panel still comes back and the login page appears as before.
        /// </summary>
        public async Task<string> CreatePanelUrlAsync(int companyId, CancellationToken cancellationToken)
        {
            var settings = _state.Settings;
            // The trailing slash is trimmed first, so a base with or without one gives a single
            // slash before "apps".
            var fallback = settings.PanelBaseUrl.TrimEnd('/') + "/apps/accounting-sync/invoices";
            // Unpaired agents cannot ask for a ticket, so they get the plain panel address
            // straight away.
            if (!settings.IsPaired) return fallback;
            try
            {
                var ticket = await _client!.CreateLoginTicketAsync(companyId, cancellationToken).ConfigureAwait(false);
                // A missing ticket or blank URL falls back to the login page address.
                return string.IsNullOrWhiteSpace(ticket?.url) ? fallback : ticket!.url;
            }
            catch (ServerApiException ex)
            {
                // Only server and HTTP errors fall back; cancellation and other exceptions reach
                // the caller.
                TorriTecLog.Warning("Login ticket not issued: {Error}", ex.Message);
                return fallback;
            }
            catch (HttpRequestException ex)
            {
                TorriTecLog.Warning("Login ticket request failed: {Error}", ex.Message);
                return fallback;
            }
        }

        public void RequestStatusReport()
        {
            // MinValue makes the status interval test in MaintainAsync true on the next pass; the
            // wake makes that pass happen now.
            _lastStatusReportUtc = DateTime.MinValue;
            _state.Wake();
        }

        // ---------- Main loop ----------

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            // Every catch below waits before looping, so no failure turns into a tight retry loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // One settings snapshot per pass, so a concurrent change takes effect on the
                    // next iteration.
                    var settings = _state.Settings;
                    if (!settings.IsPaired)
                    {
                        _state.SetActivity("در انتظار اتصال به معتمد نمونه", "unpaired");
                        // Waits 30 seconds or until woken, for example by PairAsync, then checks
                        // pairing again.
                        await WaitAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Any exception from maintenance skips polling this pass and goes through the
                    // handlers below, so a failed profile fetch or status report also triggers
                    // backoff.
                    await MaintainAsync(settings, cancellationToken).ConfigureAwait(false);

                    _state.SetActivity("متصل؛ در انتظار دستور", "idle");
                    // Long poll: the server may hold the request up to PollWaitSeconds, so an idle
                    // agent loops about once per poll window.
                    var batch = await _client!.PollCommandsAsync(settings.PollWaitSeconds, cancellationToken).ConfigureAwait(false);
                    _state.MarkServerContact();
                    _backoff = MinimumBackoff;

                    // A null batch or command list is treated as empty.
                    foreach (var command in batch?.commands ?? new System.Collections.Generic.List<AgentCommandEnvelope>())
                    {
                        // Checked between commands so a stop takes effect after the current
                        // command, not mid-batch.
                        cancellationToken.ThrowIfCancellationRequested();
                        await ExecuteAndReportAsync(command, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Only a cancellation from our own token ends the loop. An HTTP timeout's
                    // TaskCanceledException falls through to the network handler below.
                    break;
                }
                catch (ServerApiException ex) when (ex.IsUnauthorized)
                {
                    // A rejected token gets a fixed two-minute retry and leaves _backoff
                    // unchanged. Re-pairing wakes the loop sooner.
                    _state.MarkAccessRevoked("دسترسی این برنامه از پنل معتمد نمونه قطع شده است؛ از پنل کد اتصال جدید بگیرید و «اتصال با کد…» را بزنید.");
                    _state.SetActivity("دسترسی باطل شده", "revoked");
                    TorriTecLog.Warning("Server rejected the agent token: {Message}", ex.Message);
                    await WaitAsync(TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is ServerApiException || ex is TaskCanceledException || ex is System.IO.IOException)
                {
                    // Cancellation of our own token was caught above, so a TaskCanceledException
                    // here is a request timeout.
                    var message = ex is TaskCanceledException ? "پاسخی از سرور دریافت نشد (timeout)." : ex.Message;
                    _state.MarkServerFailure(message);
                    _state.SetActivity("در تلاش برای اتصال به سرور", "connecting");
                    TorriTecLog.Warning("Server unreachable, retrying in {Backoff}: {Message}", _backoff, message);
                    await WaitAsync(_backoff, cancellationToken).ConfigureAwait(false);
                    // Doubling after the wait, capped in ticks so it never exceeds MaximumBackoff.
                    _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaximumBackoff.Ticks));
                }
                catch (Exception ex)
                {
                    // Unexpected errors wait the current backoff without doubling it.
                    TorriTecLog.Error(ex, "Agent loop failed unexpectedly");
                    _state.MarkServerFailure(ex.Message);
                    await WaitAsync(_backoff, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task MaintainAsync(AgentSettings settings, CancellationToken cancellationToken)
        {
            // One timestamp serves all three interval checks and is stored as the last run time.
            var now = DateTime.UtcNow;
            // The profile is the single channel for server-driven changes: the releases on offer and the companies
            // this agent serves.
            if (now - _lastProfileUtc >= ProfileRefreshInterval)
            {
                // The interval test uses the time of the last successful refresh, because a
                // failure throws before _lastProfileUtc is set, so the profile is retried on the
                // next pass.
                var profile = await _client!.GetProfileAsync(cancellationToken).ConfigureAwait(false);
                _state.MarkServerContact();
                _state.SetProfile(profile);
                _lastProfileUtc = now;
                // Panel settings are applied before the auto-update check, so a newly enabled
                // AutoUpdateEnabled is already visible to that test.
                ApplyServerSettings(profile);
                // With automatic updates on, a newer release on offer is installed without waiting for a command.
                if (_state.Settings.AutoUpdateEnabled && _state.UpdateAvailableVersion != null)
                    _state.RequestUpdateCheck(OfferedUpdate(profile!));
                // Companies are merged, never removed: null names from the server keep the local
                // values, and unknown ids are added.
                if (profile?.companies != null)
                {
                    _state.ReplaceSettings(s =>
                    {
                        foreach (var company in profile.companies)
                        {
                            var local = s.EnsureCompany(company.companyId);
                            local.CompanyName = company.companyName ?? local.CompanyName;
                            local.EconomicCode = company.economicCode ?? local.EconomicCode;
                            local.DisplayName = company.displayName ?? local.DisplayName;
                        }
                        return s;
                    });
                }
            }

            // Re-verify every configured database so the connection state the dashboard shows stays true.
            if (now - _lastConnectionCheckUtc >= ConnectionCheckInterval)
            {
                // Set before the tests, so a test that throws still waits a full interval, and the
                // remaining companies are checked then.
                _lastConnectionCheckUtc = now;
                foreach (var company in _state.Settings.Companies.Where(x => x.Database.IsConfigured))
                {
                    var test = await new AccountingDatabase(company.Database).TestConnectionAsync().ConfigureAwait(false);
                    _state.RecordConnectionCheck(company.CompanyId, test.ok, test.message);
                }
            }

            // The interval never goes below 60 seconds: StatusReportSeconds of 30 or 0 both give
            // 60.
            if (now - _lastStatusReportUtc >= TimeSpan.FromSeconds(Math.Max(60, settings.StatusReportSeconds)))
            {
                var report = _state.BuildStatusReport();
                // Marked as sent before it goes, so a report requested meanwhile (RequestStatusReport) is not lost;
                // a failed one stays due.
                _lastStatusReportUtc = now;
                try
                {
                    await _client!.ReportStatusAsync(report, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Restored to MinValue so the failed report stays due and is retried on the
                    // next pass.
                    _lastStatusReportUtc = DateTime.MinValue;
                    throw;
                }
                _state.MarkServerContact();
            }

            // Handed the current time; a pending update comes back only when due, which is how the
            // retry delay is honoured.
            var pending = _state.TakePendingUpdate(DateTime.UtcNow);
            if (pending != null)
            {
                try
                {
                    // Exceptions caused by our own cancellation are not caught here and propagate
                    // to the loop.
                    await SelfUpdater.TryUpdateAsync(pending, _state, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed update is retried after a delay so one transient hiccup does not strand the agent.
                    // After a few attempts it waits for the server to offer the release again.
                    if (_state.RetryUpdateLater(pending, DateTime.UtcNow.Add(SelfUpdateRetryDelay)))
                    {
                        TorriTecLog.Warning("Self-update to {Version} failed; trying again in {Delay}: {Error}",
                            pending.version, SelfUpdateRetryDelay, ex.GetBaseException().Message);
                        return;
                    }
                    // Retries are exhausted: logged as an error with the attempt count, and the
                    // update is dropped until a profile refresh offers it again.
                    TorriTecLog.Error(ex, "Self-update to {Version} failed {Attempts} times; waiting for the server to offer it again",
                        pending.version, AgentState.MaxUpdateRetries + 1);
                }
            }
        }

        /// <summary>
        /// Maps command types to the activity text for the dashboard; unknown types get a generic
        /// phrase with the type name appended.
        /// </summary>
        private static string Describe(string commandType) => commandType switch
        {
            "QueryInvoices" => "در حال خواندن فهرست صورتحساب‌ها",
            "ReadInvoiceRows" => "در حال خواندن اقلام صورتحساب",
            "WriteInvoiceLogs" => "در حال نوشتن نتیجه ارسال در نرم‌افزار حسابداری",
            "UpdateInvoiceLogs" => "در حال به‌روزرسانی وضعیت صورتحساب‌ها",
            "ListInvoiceLogs" => "در حال خواندن ارسال‌های قبلی",
            "TestConnection" => "در حال آزمایش اتصال پایگاه داده",
            "GetSchemaStatus" => "در حال بررسی ساختار پایگاه داده",
            "EnsureLogTables" => "در حال آماده‌سازی جدول‌های گزارش",
            "ApplyScript" => "در حال اجرای اسکریپت روی پایگاه داده",
            "RunProcedure" => "در حال اجرای رویه پایگاه داده",
            "UpdateConnection" => "در حال به‌روزرسانی تنظیمات اتصال",
            "SelfUpdate" => "در حال به‌روزرسانی برنامه",
            "Ping" => "در حال پاسخ به بررسی سلامت",
            _ => "در حال اجرای " + commandType
        };

        /// <summary>
        /// Applies the behaviour the panel chose and this machine cannot choose for itself. Applied whenever the
        /// profile is refreshed, so a change made in the panel reaches the machine without waiting for a restart.
        /// </summary>
        private void ApplyServerSettings(AgentProfileResponse? profile)
        {
            // A non-positive poll or status value means "keep the local value". AutoUpdateEnabled
            // is always taken from the profile.
            if (profile == null) return;
            var current = _state.Settings;
            var pollChanged = profile.pollWaitSeconds > 0 && profile.pollWaitSeconds != current.PollWaitSeconds;
            var statusChanged = profile.statusReportSeconds > 0 && profile.statusReportSeconds != current.StatusReportSeconds;
            var updateChanged = profile.autoUpdateEnabled != current.AutoUpdateEnabled;
            // Nothing is written or logged when the profile matches the local settings, so an
            // unchanged hourly refresh is silent.
            if (!pollChanged && !statusChanged && !updateChanged) return;
            _state.ReplaceSettings(s =>
            {
                if (pollChanged) s.PollWaitSeconds = profile.pollWaitSeconds;
                if (statusChanged) s.StatusReportSeconds = profile.statusReportSeconds;
                if (updateChanged) s.AutoUpdateEnabled = profile.autoUpdateEnabled;
                return s;
            });
            TorriTecLog.Information("Settings from the panel applied: poll {Poll} s, status {Status} s, automatic updates {AutoUpdate}",
                _state.Settings.PollWaitSeconds, _state.Settings.StatusReportSeconds, _state.Settings.AutoUpdateEnabled);
        }

        private async Task ExecuteAndReportAsync(AgentCommandEnvelope command, CancellationToken cancellationToken)
        {
            _state.SetActivity(Describe(command.commandType), "working");
            // The correlation scope covers both execution and result reporting, so their log lines
            // share the command's correlation id.
            using (CorrelationContext.Begin(command.correlationId, null, "AgentCommand"))
            {
                var outcome = await _executor.ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
                // Counted once per execution, whether or not the result later reaches the server.
                _state.MarkCommand(outcome.Success);
                if (outcome.Success)
                    TorriTecLog.Information("Command {CommandType} #{CommandId} completed in {Duration} ms",
                        command.commandType, command.commandId, outcome.DurationMs);
                else
                    TorriTecLog.Warning("Command {CommandType} #{CommandId} failed: {Code} {Message}",
                        command.commandType, command.commandId, outcome.ErrorCode, outcome.ErrorMessage);

                var result = new AgentCommandResultRequest
                {
                    commandKey = command.commandKey,
                    success = outcome.Success,
                    resultJson = outcome.ResultJson,
                    errorCode = outcome.ErrorCode,
                    errorMessage = outcome.ErrorMessage,
                    durationMs = outcome.DurationMs
                };
                // A lost result must never be the reason a command is silently executed twice: only a 404 (the server
                // no longer knows this command) stops the retries.
                const int attempts = 5;
                // Up to five sends with waits of 3, 6, 9 and 12 seconds between them. A fifth
                // failure propagates to RunAsync, which skips the rest of the batch and backs off.
                for (int attempt = 1; attempt <= attempts; attempt++)
                {
                    try
                    {
                        await _client!.CompleteCommandAsync(result, cancellationToken).ConfigureAwait(false);
                        _state.MarkServerContact();
                        return;
                    }
                    catch (ServerApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // A 404 means retrying cannot help, so the result is dropped instead of
                        // failing the batch.
                        TorriTecLog.Warning("Server no longer knows command #{CommandId}; result dropped", command.commandId);
                        return;
                    }
                    catch (Exception ex) when (attempt < attempts && (ex is HttpRequestException || ex is TaskCanceledException || ex is ServerApiException))
                    {
                        // Delay cancellation throws OperationCanceledException, which ends the
                        // loop on stop.
                        await Task.Delay(TimeSpan.FromSeconds(3 * attempt), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        private async Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            // Returns on timeout, wake or cancellation alike; the semaphore's bool result is
            // ignored and cancellation is swallowed, so callers re-check the loop condition.
            try { await _wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        private void RecreateClient()
        {
            var settings = _state.Settings;
            // Null parts become empty, so a null URL and an empty URL give the same key.
            var identity = (settings.ServerBaseUrl ?? string.Empty) + "|" + (settings.Token ?? string.Empty);
            if (_client != null && string.Equals(identity, _clientIdentity, StringComparison.Ordinal)) return;
            var previous = _client;
            // The new client is installed before the old one is disposed. Resetting
            // _lastProfileUtc forces a profile refresh with the new identity.
            _client = new ServerClient(settings.ServerBaseUrl, settings.Token);
            _clientIdentity = identity;
            _lastProfileUtc = DateTime.MinValue;
            previous?.Dispose();
        }

        public void Dispose()
        {
            // Disposal does not cancel or await the loop; Stop is what cancels it and waits for it
            // to finish.
            _stopping.Dispose();
            _wake.Dispose();
            _client?.Dispose();
            _controlServer.Dispose();
        }
    }
}

/*
 * Holds the agent service's runtime state: settings, server-contact status, command counters,
 * per-company connection check results and a single pending self-update slot. Settings change only
 * through ReplaceSettings. It edits a clone, saves it with AgentSettingsStore.Save, swaps the
 * reference under the lock, and then raises SettingsChanged outside the lock. Update payloads
 * enter through RequestUpdateCheck or RetryUpdateLater and leave through TakePendingUpdate, which
 * respects a not-before time. RetryUpdateLater caps attempts per version. Snapshot and
 * BuildStatusReport read the settings reference once and join it with the recorded connection
 * checks to build the local and server-facing status objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using TorriTec.AccountingSync.Contracts;
using TorleLix.Core;

namespace TorleLix.Agent
{
    /// <summary>
    /// Thread-safe state shared by the service components.
    /// Settings are snapshot-copied on every change so readers never observe a half-updated value.
    /// </summary>
    internal sealed class AgentState
    {
        /// <summary>
        /// Guards _settings, _connectionChecks, PendingUpdate with its not-before time, and the
        /// retry bookkeeping; the flags written by the Mark and Set methods do not take it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Keyed by company id and holds only the latest result per company; nothing in this class
        /// removes entries.
        /// </summary>
        private readonly Dictionary<int, ConnectionCheck> _connectionChecks = new Dictionary<int, ConnectionCheck>();
        /// <summary>
        /// ReplaceSettings edits a clone rather than this instance, so a reference read earlier
        /// from Settings does not change under the reader.
        /// </summary>
        private AgentSettings _settings;
        /// <summary>
        /// Incremented with Interlocked instead of the lock, and read with Interlocked.Read in
        /// Snapshot so the 64-bit values are not torn.
        /// </summary>
        private long _commandsExecuted;
        private long _commandsFailed;
        /// <summary>
        /// The version whose attempts _updateRetryCount counts; a payload with a different version
        /// resets the count to zero.
        /// </summary>
        private string _retriedUpdateVersion;
        private int _updateRetryCount;

        /// <summary>Self-updates abandoned after this many attempts are no longer retried.</summary>
        public const int MaxUpdateRetries = 3;

        /// <summary>
        /// Null settings throw; the service account is resolved once here and kept for the object's
        /// lifetime.
        /// </summary>
        public AgentState(AgentSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            StartedAtUtc = DateTime.UtcNow;
            ServiceAccount = ResolveServiceAccount();
        }

        /// <summary>Raised after the settings were replaced.</summary>
        public event EventHandler SettingsChanged;

        /// <summary>Raised when pending work should be picked up right away.</summary>
        public event EventHandler WakeRequested;

        public DateTime StartedAtUtc { get; }

        public string ServiceAccount { get; }

        /// <summary>
        /// Initial text paired with ActivityState "starting", kept until the first SetActivity
        /// call.
        /// </summary>
        public string CurrentActivity { get; private set; } = "در حال راه‌اندازی";

        public string ActivityState { get; private set; } = "starting";

        public bool ServerReachable { get; private set; }

        public bool AccessRevoked { get; private set; }

        public DateTime? LastServerContactUtc { get; private set; }

        public string LastServerError { get; private set; }

        public DateTime? LastCommandAtUtc { get; private set; }

        public string UpdateAvailableVersion { get; private set; }

        public SelfUpdatePayload PendingUpdate { get; private set; }

        public AgentProfileResponse LastProfile { get; private set; }

        public AgentSettings Settings
        {
            get { lock (_sync) { return _settings; } }
        }

        /// <summary>
        /// Save runs before the swap, so if it throws, _settings stays unchanged and no event is
        /// raised; the event fires after the lock is released, so handlers run without holding
        /// _sync.
        /// </summary>
        public void ReplaceSettings(Func<AgentSettings, AgentSettings> mutate)
        {
            lock (_sync)
            {
                // mutate receives a clone, so its edits reach the published settings only by being
                // returned; a null return falls back to the current settings, which are saved
                // again and still announced.
                var updated = mutate(_settings.Clone()) ?? _settings;
                AgentSettingsStore.Save(updated);
                _settings = updated;
            }
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateConnection(int companyId, DatabaseConnectionSettings connection)
        {
            ReplaceSettings(settings =>
            {
                // connection must not be null, since Clone is called on it.
                settings.EnsureCompany(companyId).Database = connection.Clone();
                return settings;
            });
        }

        public void RecordConnectionCheck(int companyId, bool ok, string message)
        {
            lock (_sync)
            {
                // Overwrites any earlier result for the company; the timestamp is taken here, not
                // supplied by the caller.
                _connectionChecks[companyId] = new ConnectionCheck
                {
                    Ok = ok,
                    Message = message,
                    CheckedAtUtc = DateTime.UtcNow
                };
            }
        }

        public ConnectionCheck GetConnectionCheck(int companyId)
        {
            lock (_sync)
            {
                // Null means no check was recorded yet, which both status builders report as
                // unknown.
                return _connectionChecks.TryGetValue(companyId, out var check) ? check : null;
            }
        }

        /// <summary>
        /// A successful contact also clears the revoked flag and the last error.
        /// </summary>
        public void MarkServerContact()
        {
            ServerReachable = true;
            AccessRevoked = false;
            LastServerContactUtc = DateTime.UtcNow;
            LastServerError = null;
        }

        /// <summary>
        /// LastServerContactUtc is left alone, so it keeps showing the last successful contact.
        /// </summary>
        public void MarkServerFailure(string message)
        {
            ServerReachable = false;
            LastServerError = message;
        }

        public void MarkAccessRevoked(string message)
        {
            // The failure is recorded first, then the flag; only a later MarkServerContact clears
            // AccessRevoked.
            MarkServerFailure(message);
            AccessRevoked = true;
        }

        public void MarkCommand(bool success)
        {
            // Set for failed commands too, and every failure is also counted in _commandsExecuted.
            LastCommandAtUtc = DateTime.UtcNow;
            System.Threading.Interlocked.Increment(ref _commandsExecuted);
            if (!success)
            {
                System.Threading.Interlocked.Increment(ref _commandsFailed);
            }
        }

        public void SetActivity(string activity, string state)
        {
            CurrentActivity = activity;
            ActivityState = state;
        }

        public void SetProfile(AgentProfileResponse profile)
        {
            LastProfile = profile;
            // Example: latestAgentVersion "2.1.0" against an AgentVersion of "2.0.5" yields
            // "2.1.0"; an equal, older, unparsable or missing version, or a null profile, yields
            // null.
            UpdateAvailableVersion = profile != null && IsNewer(profile.latestAgentVersion, ServerClient.AgentVersion)
                ? profile.latestAgentVersion
                : null;
        }

        /// <summary>Queues an update check that may run immediately.</summary>
        public void RequestUpdateCheck(SelfUpdatePayload payload)
        {
            lock (_sync)
            {
                PendingUpdate = payload;
                // Clears any retry delay, so a fresh request can be taken at once and replaces
                // whatever payload was queued; Wake is raised outside the lock.
                _pendingUpdateNotBeforeUtc = DateTime.MinValue;
            }
            Wake();
        }

        /// <summary>
        /// Put a downloaded-but-blocked update back so it is checked again at
        /// <paramref name="notBeforeUtc"/>. Bounded: at most <see cref="MaxUpdateRetries"/> attempts per
        /// version, so a permanently broken update cannot re-download forever. Returns false once the
        /// budget is spent.
        /// </summary>
        public bool RetryUpdateLater(SelfUpdatePayload payload, DateTime notBeforeUtc)
        {
            if (payload == null)
            {
                // A null payload is refused without touching the retry budget.
                return false;
            }
            lock (_sync)
            {
                // Ordinal comparison. Example with MaxUpdateRetries of 3: the first three calls
                // for "5.0" return true and leave the count at 3, and a fourth returns false; a
                // call for "5.1" then resets the count and returns true.
                if (!string.Equals(_retriedUpdateVersion, payload.version, StringComparison.Ordinal))
                {
                    _retriedUpdateVersion = payload.version;
                    _updateRetryCount = 0;
                }
                if (_updateRetryCount >= MaxUpdateRetries)
                {
                    return false;
                }
                // The attempt is counted even when the slot is already occupied and this payload
                // is dropped.
                _updateRetryCount++;
                // A newer request may already have arrived while this one was downloading.
                if (PendingUpdate == null)
                {
                    PendingUpdate = payload;
                    _pendingUpdateNotBeforeUtc = notBeforeUtc;
                }
                return true;
            }
        }

        /// <summary>Earliest moment a previously blocked update may be checked again.</summary>
        private DateTime _pendingUpdateNotBeforeUtc = DateTime.MinValue;

        public SelfUpdatePayload TakePendingUpdate(DateTime nowUtc)
        {
            lock (_sync)
            {
                // Before the not-before time the payload stays queued and null is returned. The
                // time itself is not reset here, because RequestUpdateCheck and RetryUpdateLater
                // each set it whenever they fill the slot.
                if (PendingUpdate == null || nowUtc < _pendingUpdateNotBeforeUtc)
                {
                    return null;
                }
                var update = PendingUpdate;
                PendingUpdate = null;
                return update;
            }
        }

        public void Wake()
        {
            // Handlers run synchronously on the caller's thread; with no subscribers nothing
            // happens.
            WakeRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Local status snapshot of the service and its companies.</summary>
        public AgentStatusSnapshot Snapshot()
        {
            // Read once so every field and the company list come from the same settings instance,
            // even if ReplaceSettings runs meanwhile.
            var settings = Settings;
            var snapshot = new AgentStatusSnapshot
            {
                serviceVersion = ServerClient.AgentVersion,
                machineName = Environment.MachineName,
                serviceAccount = ServiceAccount,
                startedAtUtc = StartedAtUtc,
                installationId = settings.InstallationId,
                paired = settings.IsPaired,
                agentKey = settings.AgentKey,
                serverBaseUrl = settings.ServerBaseUrl,
                panelBaseUrl = settings.PanelBaseUrl,
                serverReachable = ServerReachable,
                lastServerContactUtc = LastServerContactUtc,
                lastServerError = LastServerError,
                lastCommandAtUtc = LastCommandAtUtc,
                commandsExecuted = System.Threading.Interlocked.Read(ref _commandsExecuted),
                commandsFailed = System.Threading.Interlocked.Read(ref _commandsFailed),
                currentActivity = CurrentActivity,
                activityState = ActivityState,
                accessRevoked = AccessRevoked,
                updateAvailableVersion = UpdateAvailableVersion
            };
            // Ordered by company id for a stable listing; GetConnectionCheck takes the lock
            // separately for each company.
            foreach (var company in settings.Companies.OrderBy(x => x.CompanyId))
            {
                var check = GetConnectionCheck(company.CompanyId);
                snapshot.companies.Add(new CompanyStatusSnapshot
                {
                    companyId = company.CompanyId,
                    companyName = company.CompanyName,
                    economicCode = company.EconomicCode,
                    displayName = company.DisplayName,
                    server = company.Database.Server,
                    database = company.Database.Database,
                    authMode = company.Database.AuthMode,
                    username = company.Database.Username,
                    isConfigured = company.Database.IsConfigured,
                    connectionOk = check?.Ok,
                    connectionMessage = check?.Message,
                    connectionCheckedAtUtc = check?.CheckedAtUtc
                });
            }
            return snapshot;
        }

        /// <summary>
        /// Unlike Snapshot, companies stay in settings order and the connection state is encoded as
        /// a byte.
        /// </summary>
        public AgentStatusReport BuildStatusReport()
        {
            var settings = Settings;
            var report = new AgentStatusReport
            {
                agentVersion = ServerClient.AgentVersion,
                machineName = Environment.MachineName,
                osVersion = Environment.OSVersion.VersionString,
                serviceAccount = ServiceAccount,
                startedAtUtc = StartedAtUtc
            };
            foreach (var company in settings.Companies)
            {
                var check = GetConnectionCheck(company.CompanyId);
                report.companies.Add(new AgentCompanyStatus
                {
                    companyId = company.CompanyId,
                    databaseServer = company.Database.Server,
                    databaseName = company.Database.Database,
                    databaseAuthMode = company.Database.AuthMode,
                    databaseUsername = company.Database.Username,
                    connectionStatus = check == null ? (byte)0 : check.Ok ? (byte)1 : (byte)2,
                    connectionMessage = check?.Message,
                    connectionCheckedAtUtc = check?.CheckedAtUtc
                });
            }
            return report;
        }

        /// <summary>
        /// Any exception while reading the Windows identity yields null, so construction does not
        /// fail on it.
        /// </summary>
        private static string ResolveServiceAccount()
        {
            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// False whenever either version fails to parse, so a malformed version never counts as
        /// newer.
        /// </summary>
        internal static bool IsNewer(string candidate, string current)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }
            // Compare the numeric core only so "2.0.1-rc.1+sha.x" parses, and give a plain "9" the
            // minor part that Version.TryParse needs.
            string Core(string value) { var core = value.Split('-', '+')[0]; return core.Contains(".") ? core : core + ".0"; }
            if (Version.TryParse(Core(candidate), out var candidateVersion) &&
                Version.TryParse(Core(current ?? "0.0"), out var currentVersion))
            {
                return candidateVersion > currentVersion;
            }
            return false;
        }
    }

    /// <summary>
    /// Result of one connection test; RecordConnectionCheck stores a new instance each time instead
    /// of editing the stored one.
    /// </summary>
    internal sealed class ConnectionCheck
    {
        public bool Ok { get; set; }

        public string Message { get; set; }

        public DateTime CheckedAtUtc { get; set; }
    }
}

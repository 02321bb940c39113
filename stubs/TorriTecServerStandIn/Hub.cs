// A stand-in for the TorriTec server, used only for development and tests: its in-memory state, guarded by one lock.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TorriTecServerStandIn;

public record Company(int CompanyId, string? CompanyName, string? EconomicCode, string? DisplayName);
public record PairRequest(string? Code);
public record CodeRequest(string? Code);
public record CompanyRequest(int CompanyId);
public record AgentRequest(string? AgentKey);
public record QueueRequest(string? AgentKey, int? CompanyId, string? CommandType, string? PayloadJson);
public record Command(long CommandId, string CommandKey, string CommandType, int? CompanyId, string PayloadJson, string CorrelationId);
public record CommandResult(string? CommandKey, bool Success, string? ResultJson, string? ErrorCode, string? ErrorMessage, long DurationMs);
public record ProfileUpdate(int? PollWaitSeconds, int? StatusReportSeconds, bool? AutoUpdateEnabled, string? LatestAgentVersion, string? ReleaseFile);
public record StoredProfileView(int PollWaitSeconds, int StatusReportSeconds, bool AutoUpdateEnabled, string? LatestAgentVersion, string? ReleaseFile, string? ReleaseSha256);

public sealed class Agent
{
    public Guid AgentKey { get; init; }
    public string Token { get; init; } = "";
    public bool Revoked { get; set; }
    public List<Company> Companies { get; } = new();
    internal readonly List<Command> Queue = new();
    internal readonly HashSet<string> HandedOut = new();
    internal TaskCompletionSource Signal = NewSignal();
    internal static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class Hub(string panelBaseUrl, string releasesFolder)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (Company Company, bool Used)> _codes = new();
    private readonly List<Agent> _agents = new();
    private readonly Dictionary<string, bool> _tickets = new();
    private readonly Dictionary<string, CommandResult> _results = new();
    private readonly List<JsonObject> _status = new();
    private long _lastCommandId;
    private int _pollWait = 25, _statusReport = 300;
    private bool _autoUpdate = true;
    private string? _version, _releaseFile, _releaseSha;

    public Agent? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header[7..].Trim();
        lock (_gate) return _agents.FirstOrDefault(a => a.Token == token && !a.Revoked);
    }

    public string NewPairingCode(Company company)
    {
        lock (_gate)
        {
            string code;
            do code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(); while (_codes.ContainsKey(code));
            _codes[code] = (company, false);
            return code;
        }
    }

    private Company? Redeem(string? code)
    {
        if (code == null || !_codes.TryGetValue(code.Trim(), out var entry) || entry.Used) return null;
        _codes[code.Trim()] = (entry.Company, true);
        return entry.Company;
    }

    public Agent? Pair(string? code)
    {
        lock (_gate)
        {
            var company = Redeem(code);
            if (company == null) return null;
            var agent = new Agent { AgentKey = Guid.NewGuid(), Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)) };
            agent.Companies.Add(company);
            _agents.Add(agent);
            return agent;
        }
    }

    public Company? Link(Agent agent, string? code)
    {
        lock (_gate)
        {
            var company = Redeem(code);
            if (company == null) return null;
            agent.Companies.RemoveAll(c => c.CompanyId == company.CompanyId);
            agent.Companies.Add(company);
            return company;
        }
    }

    public object Profile(Agent agent, string baseUrl, bool freshRelease)
    {
        List<Company> companies;
        int pollWait, statusReport;
        bool autoUpdate;
        string? version, releaseFile, sha;
        lock (_gate)
            (companies, pollWait, statusReport, autoUpdate, version, releaseFile, sha) =
                (agent.Companies.ToList(), _pollWait, _statusReport, _autoUpdate, _version, _releaseFile, _releaseSha);
        // A fresh hash is read from the file as it is now, outside the lock.
        if (releaseFile != null && freshRelease) sha = HashOf(releaseFile);
        return new
        {
            companies,
            pollWaitSeconds = pollWait,
            statusReportSeconds = statusReport,
            autoUpdateEnabled = autoUpdate,
            latestAgentVersion = version,
            latestAgentDownloadUrl = releaseFile == null ? null : $"{baseUrl}/releases/{Uri.EscapeDataString(releaseFile)}",
            latestAgentSha256 = sha
        };
    }

    public string? CreateTicket(Agent agent, int companyId)
    {
        lock (_gate)
        {
            if (!agent.Companies.Any(c => c.CompanyId == companyId)) return null;
            var id = Guid.NewGuid().ToString("N");
            _tickets[id] = false;
            return $"{panelBaseUrl}/login/ticket/{id}?companyId={companyId}";
        }
    }

    /// <summary>true the first time, false once used, null for an unknown ticket.</summary>
    public bool? UseTicket(string id)
    {
        lock (_gate)
        {
            if (!_tickets.TryGetValue(id, out var used)) return null;
            _tickets[id] = true;
            return !used;
        }
    }

    public Command? Queue(QueueRequest request)
    {
        lock (_gate)
        {
            var agent = request.AgentKey == null ? _agents.LastOrDefault() : FindAgent(request.AgentKey);
            if (agent == null) return null;
            var command = new Command(++_lastCommandId, Guid.NewGuid().ToString("N"), request.CommandType!,
                request.CompanyId, request.PayloadJson ?? "{}", Guid.NewGuid().ToString("N"));
            agent.Queue.Add(command);
            var waiting = agent.Signal;
            agent.Signal = Agent.NewSignal();
            waiting.TrySetResult();
            return command;
        }
    }

    public async Task<List<Command>> Poll(Agent agent, TimeSpan wait, CancellationToken aborted)
    {
        var deadline = DateTime.UtcNow + wait;
        while (true)
        {
            Task signal;
            lock (_gate)
            {
                if (agent.Queue.Count > 0)
                {
                    var batch = agent.Queue.ToList();
                    agent.Queue.Clear();
                    foreach (var c in batch) agent.HandedOut.Add(c.CommandKey);
                    return batch;
                }
                signal = agent.Signal.Task;
            }
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return new List<Command>();
            await Task.WhenAny(signal, Task.Delay(left, aborted));
            aborted.ThrowIfCancellationRequested();
        }
    }

    public bool StoreResult(Agent agent, CommandResult result)
    {
        lock (_gate)
        {
            if (result.CommandKey == null || !agent.HandedOut.Contains(result.CommandKey)) return false;
            _results[result.CommandKey] = result;
            return true;
        }
    }

    public CommandResult? Result(string commandKey)
    {
        lock (_gate) return _results.GetValueOrDefault(commandKey);
    }

    public void AddStatus(JsonObject report)
    {
        lock (_gate) _status.Add(report);
    }

    public JsonArray StatusReports()
    {
        lock (_gate) return new JsonArray(_status.Select(s => (JsonNode)s.DeepClone()).ToArray());
    }

    public bool Revoke(string? agentKey)
    {
        lock (_gate)
        {
            var agent = agentKey == null ? null : FindAgent(agentKey);
            if (agent != null) agent.Revoked = true;
            return agent != null;
        }
    }

    public string? UpdateProfile(ProfileUpdate update)
    {
        lock (_gate)
        {
            if (!string.IsNullOrEmpty(update.ReleaseFile))
            {
                var sha = ReleasePath(update.ReleaseFile) == null ? null : HashOf(update.ReleaseFile);
                if (sha == null) return $"release file '{update.ReleaseFile}' not found in {releasesFolder}";
                (_releaseFile, _releaseSha) = (update.ReleaseFile, sha);
            }
            else if (update.ReleaseFile == "") (_releaseFile, _releaseSha) = (null, null);
            _pollWait = update.PollWaitSeconds ?? _pollWait;
            _statusReport = update.StatusReportSeconds ?? _statusReport;
            _autoUpdate = update.AutoUpdateEnabled ?? _autoUpdate;
            _version = update.LatestAgentVersion ?? _version;
            return null;
        }
    }

    public StoredProfileView StoredProfile()
    {
        lock (_gate) return new(_pollWait, _statusReport, _autoUpdate, _version, _releaseFile, _releaseSha);
    }

    /// <summary>The full path of a file directly in the releases folder, or null when there is none.</summary>
    public string? ReleasePath(string file)
    {
        if (file.Length == 0 || Path.GetFileName(file) != file || file is "." or "..") return null;
        var path = Path.Combine(releasesFolder, file);
        return File.Exists(path) ? path : null;
    }

    private string? HashOf(string file)
    {
        var path = ReleasePath(file);
        if (path == null) return null;
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private Agent? FindAgent(string agentKey) =>
        Guid.TryParse(agentKey, out var key) ? _agents.FirstOrDefault(a => a.AgentKey == key) : null;
}

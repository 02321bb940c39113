// A stand-in for the TorriTec server, used only for development and tests: the agent routes ServerClient calls plus
// a few admin routes for a person or a test. All state lives in memory.
using System.Text.Json;
using System.Text.Json.Nodes;
using TorriTecServerStandIn;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var hub = new Hub(
    (builder.Configuration["panel"] ?? "http://127.0.0.1:5080/panel").TrimEnd('/'),
    Path.GetFullPath(builder.Configuration["releases"] ?? "releases"));
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

static IResult Err(int status, string message) => Results.Json(new { message }, statusCode: status);
IResult Unauthorized() => Err(401, "unknown or revoked agent token");
async Task<T?> Body<T>(HttpRequest r) where T : class
{
    try { return await r.ReadFromJsonAsync<T>(json); } catch (Exception) { return null; }
}

// ---------- Agent routes ----------

app.MapPost("/api/agent/pair", async (HttpRequest r) =>
{
    var body = await Body<PairRequest>(r);
    if (body == null) return Err(400, "bad request body");
    var paired = hub.Pair(body.Code);
    return paired == null ? Err(400, "unknown or already used pairing code")
        : Results.Json(new { agentKey = paired.AgentKey, token = paired.Token, company = paired.Companies[0] });
});

app.MapPost("/api/agent/link", async (HttpRequest r) =>
{
    var agent = hub.Authenticate(r);
    if (agent == null) return Unauthorized();
    var body = await Body<CodeRequest>(r);
    if (body == null) return Err(400, "bad request body");
    var company = hub.Link(agent, body.Code);
    return company == null ? Err(400, "unknown or already used pairing code") : Results.Json(company);
});

app.MapGet("/api/agent/profile", (HttpRequest r, bool? freshRelease) =>
{
    var agent = hub.Authenticate(r);
    if (agent == null) return Unauthorized();
    return Results.Json(hub.Profile(agent, $"{r.Scheme}://{r.Host}{r.PathBase}", freshRelease == true));
});

app.MapPost("/api/agent/login-ticket", async (HttpRequest r) =>
{
    var agent = hub.Authenticate(r);
    if (agent == null) return Unauthorized();
    var body = await Body<CompanyRequest>(r);
    if (body == null) return Err(400, "bad request body");
    var url = hub.CreateTicket(agent, body.CompanyId);
    return url == null ? Err(404, "the company is not linked to this agent") : Results.Json(new { url });
});

app.MapGet("/panel/login/ticket/{id}", (string id) => hub.UseTicket(id) switch
{
    true => Results.Text("signed in"),
    false => Err(410, "ticket already used"),
    null => Err(404, "unknown ticket")
});

app.MapGet("/api/agent/commands", async (HttpRequest r, int? waitSeconds) =>
{
    var agent = hub.Authenticate(r);
    if (agent == null) return Unauthorized();
    var wait = TimeSpan.FromSeconds(Math.Clamp(waitSeconds ?? 0, 0, 120));
    return Results.Json(new { commands = await hub.Poll(agent, wait, r.HttpContext.RequestAborted) });
});

app.MapPost("/api/agent/commands/result", async (HttpRequest r) =>
{
    var agent = hub.Authenticate(r);
    if (agent == null) return Unauthorized();
    var body = await Body<CommandResult>(r);
    if (body == null) return Err(400, "bad request body");
    return hub.StoreResult(agent, body) ? Results.NoContent() : Err(404, "unknown command key");
});

app.MapPost("/api/agent/status", async (HttpRequest r) =>
{
    var agent = hub.Authenticate(r);
    if (agent == null) return Unauthorized();
    if (await Body<JsonNode>(r) is not JsonObject report) return Err(400, "bad request body");
    report["agentKey"] = agent.AgentKey.ToString();
    report["receivedAtUtc"] = DateTime.UtcNow;
    hub.AddStatus(report);
    return Results.NoContent();
});

// ---------- Routes for a person or a test ----------

app.MapPost("/admin/pairing-codes", async (HttpRequest r) =>
{
    var company = await Body<Company>(r);
    return company == null ? Err(400, "bad request body") : Results.Json(new { code = hub.NewPairingCode(company) });
});

app.MapPost("/admin/commands", async (HttpRequest r) =>
{
    var body = await Body<QueueRequest>(r);
    if (body == null || string.IsNullOrWhiteSpace(body.CommandType)) return Err(400, "commandType is required");
    var command = hub.Queue(body);
    return command == null ? Err(404, "unknown agent") : Results.Json(new { command.CommandId, command.CommandKey });
});

app.MapGet("/admin/results/{commandKey}", (string commandKey) =>
    hub.Result(commandKey) is { } result ? Results.Json(result) : Err(404, "no result yet"));

app.MapGet("/admin/status", () => Results.Json(hub.StatusReports()));

app.MapPut("/admin/profile", async (HttpRequest r) =>
{
    var body = await Body<ProfileUpdate>(r);
    if (body == null) return Err(400, "bad request body");
    var error = hub.UpdateProfile(body);
    return error != null ? Err(400, error) : Results.Json(hub.StoredProfile());
});

app.MapPost("/admin/revoke", async (HttpRequest r) =>
{
    var body = await Body<AgentRequest>(r);
    return body != null && hub.Revoke(body.AgentKey) ? Results.NoContent() : Err(404, "unknown agent");
});

app.MapGet("/releases/{file}", (string file) =>
    hub.ReleasePath(file) is { } path ? Results.File(path, "application/octet-stream", file) : Err(404, "no such release file"));

app.Run();

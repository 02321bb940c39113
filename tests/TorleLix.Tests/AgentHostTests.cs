/*
 * Runs AgentHost end to end against the server at TestEnvironment.ServerUrl and the test SQL
 * Server, covering pairing, panel tickets, queued panel commands, status reports, profile settings
 * and offered updates. Each test starts from freshly saved settings and drives the server's admin
 * endpoints through Call. Work the agent does in the background is awaited with Until, which polls
 * until a read gives something other than null. Tests that start the host stop it in a finally
 * block. The automatic-update test also withdraws its release offer there, so it does not reach
 * later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorleLix.Agent;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using Xunit;

namespace TorleLix.Tests
{
    /// <summary>The agent as the program runs it, against the TorriTec server stand-in and the SQL Server stand-in.</summary>
    public class AgentHostTests
    {
        /// <summary>
        /// Shared by every test and never disposed; the relative paths passed to Call resolve
        /// against its BaseAddress.
        /// </summary>
        private static readonly HttpClient Server = new HttpClient { BaseAddress = new Uri(TestEnvironment.ServerUrl) };

        /// <summary>
        /// Saving here replaces whatever settings an earlier test left behind, such as its pairing,
        /// so each test pairs from the same starting point.
        /// </summary>
        public AgentHostTests()
        {
            TestEnvironment.Prepare();
            AgentSettingsStore.Save(new AgentSettings { InstallationId = "test", ServerBaseUrl = TestEnvironment.ServerUrl, PanelBaseUrl = "http://localhost/panel" });
        }

        /// <summary>
        /// Gives null both for a failed status and for an empty body, so a caller cannot tell the
        /// two apart; Until relies on that null to mean "not yet".
        /// </summary>
        private static async Task<JToken> Call(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            // Anonymous objects are serialized with the property names exactly as written, which
            // is why the bodies use the server's camelCase names.
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await Server.SendAsync(request))
            {
                var text = await response.Content.ReadAsStringAsync();
                return response.IsSuccessStatusCode && text.Length > 0 ? JToken.Parse(text) : null;
            }
        }

        /// <summary>
        /// Company name and economic code are derived from the id, e.g. 302 gives economicCode
        /// "1400302". If the request fails, Call returns null and the indexer throws here.
        /// </summary>
        private static async Task<string> Code(int companyId) =>
            (string)(await Call(HttpMethod.Post, "admin/pairing-codes", new { companyId, companyName = "شرکت " + companyId, economicCode = "1400" + companyId }))["code"];

        /// <summary>
        /// Up to 120 reads with a 250 ms pause after each empty one, so roughly 30 seconds plus the
        /// reads' own time before it gives up with TimeoutException.
        /// </summary>
        private static async Task<JToken> Until(Func<Task<JToken>> read)
        {
            for (var attempt = 0; attempt < 120; attempt++)
            {
                var value = await read();
                if (value != null) return value;
                await Task.Delay(250);
            }
            throw new TimeoutException();
        }

        /// <summary>Puts a release on offer at version 9.9.9 (served from the stand-in's releases folder); answers its file.</summary>
        private static async Task<string> OfferRelease(bool autoUpdateEnabled)
        {
            // A new random file name each call keeps one test's package from clashing with
            // another's. The method returns the full path in the releases folder, not just the
            // name.
            var releaseFile = Guid.NewGuid().ToString("N") + ".zip";
            var path = Path.Combine(TestEnvironment.Releases, releaseFile);
            TestEnvironment.Package(path, "release-probe.txt", "9.9.9");
            // Whether the server accepts the profile change is not checked here.
            await Call(HttpMethod.Put, "admin/profile", new { latestAgentVersion = "9.9.9", releaseFile, autoUpdateEnabled });
            return path;
        }

        [Fact]
        public async Task AutomaticUpdatesAskForTheOfferedRelease()
        {
            // The file changes once on offer, so its SHA-256 no longer fits: the update is tried, refused and kept
            // for a later try, and nothing is installed (MaintenanceTests installs one).
            File.WriteAllText(await OfferRelease(autoUpdateEnabled: true), "changed");
            using (var host = new AgentHost())
            {
                await host.PairAsync(await Code(501), CancellationToken.None);
                host.Start();
                try
                {
                    // JValue(true) only serves as a non-null marker, since Until stops on the
                    // first non-null read.
                    await Until(() => Task.FromResult<JToken>(host.State.PendingUpdate?.version == "9.9.9" ? new JValue(true) : null));
                }
                finally
                {
                    host.Stop();
                    // An empty releaseFile withdraws the offer and its hash, so later tests start
                    // with no release on offer.
                    await Call(HttpMethod.Put, "admin/profile", new { releaseFile = "" });
                }
            }
        }

        [Fact]
        public async Task InstallUpdateAsksForTheOfferedReleaseWithAutomaticUpdatesOff()
        {
            using (var host = new AgentHost())
            {
                await host.PairAsync(await Code(601), CancellationToken.None);
                // The host is never started in this test, so no background loop can fetch the
                // offer; only the InstallUpdate action below can set PendingUpdate.
                await OfferRelease(autoUpdateEnabled: false);
                // The tray's «بررسی به‌روزرسانی» ends in this action.
                var install = await new LocalControlServer(host.State, host).HandleAsync(new AgentControlRequest { action = AgentControlActions.InstallUpdate }, CancellationToken.None);
                Assert.True(install.ok, install.message);
                Assert.Equal("9.9.9", host.State.PendingUpdate.version);
            }
        }

        [Fact]
        public async Task PairingLinksASecondCompanyAndRefusesABadCode()
        {
            using (var host = new AgentHost())
            {
                // A code the server does not know surfaces as ServerApiException carrying the HTTP
                // status, here 400.
                var refused = await Assert.ThrowsAsync<ServerApiException>(() => host.PairAsync("no-such-code", CancellationToken.None));
                Assert.Equal(400, (int)refused.StatusCode);
                Assert.Equal(301, (await host.PairAsync(await Code(301), CancellationToken.None)).companyId);
                // Pairing with a second code adds a company rather than replacing the first; the
                // expected name is the one Code builds for 302.
                Assert.Equal("شرکت 302", (await host.PairAsync(await Code(302), CancellationToken.None)).companyName);
                // Companies are saved in the order they were paired.
                Assert.Equal(new[] { 301, 302 }, AgentSettingsStore.Load().Companies.Select(x => x.CompanyId));
                // The panel URL is a one-time login ticket, and it is issued only for a company
                // the agent has linked.
                Assert.Contains("/login/ticket/", await host.CreatePanelUrlAsync(302, CancellationToken.None));
            }
        }

        [Fact]
        public async Task RunsPanelCommandsReportsStatusAndFollowsTheProfile()
        {
            // Set before pairing so the profile the host reads carries these values; they are
            // checked only after the status wait below, by which time the host has read its
            // profile.
            await Call(HttpMethod.Put, "admin/profile", new { pollWaitSeconds = 3, statusReportSeconds = 90, autoUpdateEnabled = false });
            using (var host = new AgentHost())
            {
                await host.PairAsync(await Code(401), CancellationToken.None);
                var agentKey = host.State.Settings.AgentKey;
                host.Start();
                try
                {
                    // The tray's connection dialog saves a connection only after it passes its test.
                    var refused = await AgentControlClient.SaveConnectionAsync(401, TestEnvironment.Database("wrong"));
                    Assert.False(refused.ok);
                    Assert.True((await AgentControlClient.SaveConnectionAsync(401, TestEnvironment.Database())).ok);

                    // As a panel does: the view first, then the invoices through it.
                    var view = new ApplyScriptPayload { viewName = "TorriTecInvoiceView", sqlScript = DatabaseJobsTests.SampleScript("TorriTecInvoiceView") };
                    // The QueryInvoices command reads through this view, so the view is queued
                    // first.
                    await Call(HttpMethod.Post, "admin/commands", new { agentKey, companyId = 401, commandType = AgentCommandTypes.ApplyScript, payloadJson = JsonConvert.SerializeObject(view) });
                    var queued = await Call(HttpMethod.Post, "admin/commands", new
                    {
                        agentKey, companyId = 401, commandType = AgentCommandTypes.QueryInvoices,
                        payloadJson = JsonConvert.SerializeObject(new QueryInvoicesPayload { kinds = { 1 } })
                    });
                    // Call gives null until the agent has posted a result for this command key.
                    var result = await Until(() => Call(HttpMethod.Get, "admin/results/" + queued["commandKey"]));
                    Assert.True((bool)result["success"], (string)result["errorMessage"]);
                    // resultJson is itself a JSON string and is parsed a second time; 4 is the
                    // count of sale invoices 1001 to 1004 in the sample database.
                    Assert.Equal(4, (int)JToken.Parse((string)result["resultJson"])["sale"]["invoiceCount"]);

                    // Saving the connection asks for a status report at once, so the panel sees the new database.
                    await Until(async () => (await Call(HttpMethod.Get, "admin/status")).FirstOrDefault(x =>
                        Guid.Parse((string)x["agentKey"]) == Guid.Parse(agentKey) && (string)x["companies"][0]["databaseName"] != null));
                    Assert.Equal(3, host.State.Settings.PollWaitSeconds);
                    Assert.False(host.State.Settings.AutoUpdateEnabled);

                    var status = await AgentControlClient.GetStatusAsync(5000);
                    Assert.True(status.paired);
                    // Only company 401 was paired, and its saved connection has passed its test.
                    Assert.True(Assert.Single(status.companies).connectionOk);
                    Assert.True((await AgentControlClient.UnpairAsync()).ok);
                    Assert.False((await AgentControlClient.GetStatusAsync(5000)).paired);
                }
                finally
                {
                    host.Stop();
                }
            }
        }
    }
}

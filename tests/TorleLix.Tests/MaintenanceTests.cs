/*
 * Exercises the agent's maintenance commands through CommandExecutor: each test wraps a payload as
 * JSON in an envelope, runs it synchronously and reads fields from the JSON result. Ping, ReadLog,
 * UpdateSettings and RestartService are checked against their answers and side effects, such as
 * the persisted settings store and the static Program.RestartRequested handle. The self-update
 * test queues an update through the command, then calls SelfUpdater directly with a wrong
 * checksum, the running version and finally a matching package. The constructor clears the restart
 * handle so a signal seen by one test comes only from that test.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorleLix.Agent;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;
using Xunit;

namespace TorleLix.Tests
{
    /// <summary>The commands that look after the agent itself, and the self-update they lead to.</summary>
    public class MaintenanceTests
    {
        private readonly AgentState _state;
        private readonly CommandExecutor _executor;

        public MaintenanceTests()
        {
            // Prepare runs before the state and executor are built; the tests below use its
            // ServerUrl, Releases folder and settings store.
            TestEnvironment.Prepare();
            _state = new AgentState(new AgentSettings());
            _executor = new CommandExecutor(_state);
            // The restart request outlives a test, so each restart check starts from none.
            ((EventWaitHandle)Program.RestartRequested).Reset();
        }

        /// <summary>
        /// Blocking on Result means a thrown command surfaces as an exception, while a failed
        /// outcome fails the test with its ErrorMessage; a successful outcome must carry parseable
        /// JSON. A null payload serializes to the JSON text null.
        /// </summary>
        private JToken Run(string type, object payload)
        {
            var outcome = _executor.ExecuteAsync(new AgentCommandEnvelope { commandType = type, payloadJson = JsonConvert.SerializeObject(payload) }, CancellationToken.None).Result;
            Assert.True(outcome.Success, outcome.ErrorMessage);
            return JToken.Parse(outcome.ResultJson);
        }

        [Fact]
        public void PingAnswersTheAgentVersion()
        {
            Assert.Equal(ServerClient.AgentVersion, (string)Run(AgentCommandTypes.Ping, null)["agentVersion"]);
        }

        [Fact]
        public void ReadLogAnswersTheTailOfTheAgentLog()
        {
            // The log is flushed and closed before ReadLog runs, so all five lines are on disk
            // when the command reads the tail.
            TorriTecLog.Initialize(TorriTecLogOptions.FromEnvironment("TorleLix.Agent", "1.0.0", AgentSettingsStore.LogDirectory, false));
            using (CorrelationContext.Begin("corr-42", null, "Test"))
                for (var index = 0; index < 5; index++) TorriTecLog.Information("line {Index}", index);
            TorriTecLog.CloseAndFlush();
            var lines = Run(AgentCommandTypes.ReadLog, new ReadLogPayload { maxLines = 2 })["lines"].ToObject<string[]>();
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("corr-42 line 4", lines[1]);
        }

        [Fact]
        public void UpdateSettingsChangesOnlyTheGivenValues()
        {
            // A zero statusReportSeconds counts as not given, so it stays at 300 while
            // pollWaitSeconds becomes 40; the Load check shows the change is saved, not only
            // echoed.
            var result = Run(AgentCommandTypes.UpdateSettings, new AgentSettingsPayload { pollWaitSeconds = 40, statusReportSeconds = 0 }).ToObject<AgentSettingsPayload>();
            Assert.Equal(40, result.pollWaitSeconds);
            Assert.Equal(300, result.statusReportSeconds);
            Assert.Equal(40, AgentSettingsStore.Load().PollWaitSeconds);
        }

        [Fact]
        public void RestartServiceAnswersFirstThenAsksForTheRestart()
        {
            // The delay comes back as restartAfterSeconds before the restart is signalled; the
            // ten-second wait covers the one-second delay.
            Assert.Equal(1, (int)Run(AgentCommandTypes.RestartService, new RestartServicePayload { delaySeconds = 1 })["restartAfterSeconds"]);
            Assert.True(Program.RestartRequested.WaitOne(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task SelfUpdateInstallsACheckedPackage()
        {
            // A fresh file name per run keeps each package URL distinct.
            var file = Guid.NewGuid().ToString("N") + ".zip";
            var sha = TestEnvironment.Package(Path.Combine(TestEnvironment.Releases, file), "update-probe.txt", "9.0.0");
            var url = TestEnvironment.ServerUrl + "releases/" + file;

            // The command only queues the update; TakePendingUpdate hands it back, and its
            // checksum does not match the package, so installing it must throw
            // InvalidDataException.
            Run(AgentCommandTypes.SelfUpdate, new SelfUpdatePayload { version = "9.0.0", downloadUrl = url, sha256 = "00" });
            var pending = _state.TakePendingUpdate(DateTime.UtcNow);
            Assert.Equal("9.0.0", pending.version);
            await Assert.ThrowsAsync<InvalidDataException>(() => SelfUpdater.TryUpdateAsync(pending, _state, CancellationToken.None));

            var target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-probe.txt");
            File.WriteAllText(target, "old");
            // Offering the version already running installs nothing: the probe keeps "old" and no
            // restart is asked for.
            await SelfUpdater.TryUpdateAsync(new SelfUpdatePayload { version = ServerClient.AgentVersion, downloadUrl = url, sha256 = sha }, _state, CancellationToken.None);
            Assert.Equal("old", File.ReadAllText(target));
            Assert.False(Program.RestartRequested.WaitOne(0));
            // An upper-case checksum still matches, so the comparison ignores case; the probe is
            // replaced, its previous content is kept beside it as .old, and a restart is
            // requested.
            await SelfUpdater.TryUpdateAsync(new SelfUpdatePayload { version = "9.0.0", downloadUrl = url, sha256 = sha.ToUpperInvariant() }, _state, CancellationToken.None);
            Assert.Equal("9.0.0", File.ReadAllText(target));
            Assert.Equal("old", File.ReadAllText(target + ".old"));
            Assert.True(Program.RestartRequested.WaitOne(0));
        }
    }
}

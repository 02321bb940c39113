using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using TorriTec.Observability;
using TorleLix.Core;

namespace TorleLix.Agent
{
    internal static class Program
    {
        public const string ServiceName = "TorleLix.Agent";

        private static readonly ManualResetEvent Restart = new ManualResetEvent(false);

        /// <summary>
        /// Asks the start code to stop the agent and start it again (after a self-update or on the panel's request).
        /// </summary>
        internal static void RequestRestart() => Restart.Set();

        internal static WaitHandle RestartRequested => Restart;

        private static int Main(string[] args)
        {
            var console = args.Any(arg => string.Equals(arg, "--console", StringComparison.OrdinalIgnoreCase));
            Directory.CreateDirectory(AgentSettingsStore.LogDirectory);
            TorriTecLog.Initialize(TorriTecLogOptions.FromEnvironment("TorleLix.Agent", ServerClient.AgentVersion, AgentSettingsStore.LogDirectory, console));
            try
            {
                if (!console)
                {
                    ServiceBase.Run(new AgentService());
                    return 0;
                }
                using (var host = new AgentHost())
                using (var stop = new ManualResetEvent(false))
                {
                    Console.CancelKeyPress += (s, e) =>
                    {
                        e.Cancel = true;
                        stop.Set();
                    };
                    host.Start();
                    WaitHandle.WaitAny(new WaitHandle[] { stop, Restart });
                    host.Stop();
                }
                if (Restart.WaitOne(0))
                {
                    TorriTecLog.Information("Restarting the agent");
                    Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, string.Join(" ", args)) { UseShellExecute = false });
                }
                return 0;
            }
            catch (Exception ex)
            {
                TorriTecLog.Error(ex, "Agent failed to start");
                return 1;
            }
            finally
            {
                TorriTecLog.CloseAndFlush();
            }
        }
    }

    /// <summary>The Windows service: OnStart and OnStop run the host.</summary>
    internal sealed class AgentService : ServiceBase
    {
        private AgentHost _host;
        private RegisteredWaitHandle _restartWait;

        public AgentService()
        {
            ServiceName = Program.ServiceName;
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            _host = new AgentHost();
            _host.Start();
            // A service cannot start itself again: a detached command starts it once this one has stopped.
            _restartWait = ThreadPool.RegisterWaitForSingleObject(Program.RestartRequested, (state, timedOut) =>
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 5 /nobreak >nul & net start " + Program.ServiceName)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                Stop();
            }, null, Timeout.Infinite, true);
        }

        protected override void OnStop()
        {
            _restartWait?.Unregister(null);
            _host?.Stop();
            _host?.Dispose();
            _host = null;
        }
    }
}

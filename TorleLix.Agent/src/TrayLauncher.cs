/*
 * Starts the tray program from the agent's folder when its file is present and no process of that
 * name is running, logging instead of throwing on any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using TorriTec.Observability;

namespace TorleLix.Agent
{
    internal static class TrayLauncher
    {
        public const string TrayFileName = "TorleLix.Tray.exe";

        /// <summary>Starts the tray from the agent's folder, minimized, when it is installed there and not running.</summary>
        public static void EnsureRunningInConsoleSession()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TrayFileName);
                if (!File.Exists(path)) return;
                // Any running process with this name counts, whoever started it.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(TrayFileName)).Length > 0) return;
                // The tray is started directly rather than through the shell, with the agent
                // folder as its working directory.
                Process.Start(new ProcessStartInfo(path, "--minimized")
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
                TorriTecLog.Information("Tray started from {Path}", path);
            }
            catch (Exception ex)
            {
                TorriTecLog.Warning("Tray could not be started: {Message}", ex.Message);
            }
        }
    }
}

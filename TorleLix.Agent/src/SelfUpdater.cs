/*
 * Installs a server-offered release over the running program. It skips versions not newer than
 * ServerClient.AgentVersion and downloads the package into a per-version folder under the data
 * directory. The package is rejected unless its SHA-256 matches the payload; otherwise it is
 * unpacked and every file is copied over the program folder, with existing files moved aside
 * first. It then asks Program to restart, and any failure along the way throws to the caller.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;
using TorleLix.Core;

namespace TorleLix.Agent
{
    /// <summary>
    /// Installs a release offered by the server: download, SHA-256 check, unpack, replace the program files, restart.
    /// </summary>
    internal static class SelfUpdater
    {
        public static async Task TryUpdateAsync(SelfUpdatePayload payload, AgentState state, CancellationToken cancellationToken)
        {
            if (!AgentState.IsNewer(payload.version, ServerClient.AgentVersion))
            {
                TorriTecLog.Information("Update to {Version} skipped: not newer than {Current}", payload.version, ServerClient.AgentVersion);
                return;
            }
            state.SetActivity("در حال به‌روزرسانی برنامه به نسخه " + payload.version, "working");
            // Each version gets its own folder, so a retry of the same version reuses it and
            // overwrites the package.
            var work = Path.Combine(AgentSettingsStore.DataDirectory, "updates", payload.version);
            var package = Path.Combine(work, "package.zip");
            var unpacked = Path.Combine(work, "files");
            Directory.CreateDirectory(work);
            // Completing on headers streams the body to disk instead of buffering the whole
            // package in memory; the client waits up to ten minutes.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var response = await http.GetAsync(payload.downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var file = File.Create(package))
                    await response.Content.CopyToAsync(file).ConfigureAwait(false);
            }
            var hash = FileSha256(package);
            // A missing sha256 is treated as empty and so fails the comparison. Case and
            // surrounding spaces in the expected value are ignored.
            if (!string.Equals(hash, (payload.sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("هش SHA-256 بسته به‌روزرسانی با مقدار اعلام‌شده یکی نیست.");
            // Extraction does not overwrite existing files, so a leftover folder from an earlier
            // attempt is removed first.
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            ZipFile.ExtractToDirectory(package, unpacked);

            // A running program file cannot be overwritten on Windows, but it can be renamed out of the way.
            var target = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var source in Directory.GetFiles(unpacked, "*", SearchOption.AllDirectories))
            {
                // For example, source work\files\lib\a.dll loses the work\files prefix and its
                // leading separator, becoming lib\a.dll under the program folder; missing
                // subfolders are created.
                var destination = Path.Combine(target, source.Substring(unpacked.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                if (File.Exists(destination))
                {
                    // A previous .old copy is deleted so the rename can succeed; the renamed file
                    // stays until a later update replaces it.
                    var old = destination + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(destination, old);
                }
                File.Copy(source, destination);
            }
            TorriTecLog.Information("Agent files updated to {Version}; restarting", payload.version);
            Program.RequestRestart();
        }

        private static string FileSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}

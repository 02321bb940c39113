using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TorleLix.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleLix.Tests
{
    /// <summary>
    /// Gives the test run its own data folder and control port, and points at the stand-ins that .ci/run starts
    /// (their addresses come from the environment, as the README's test command sets them).
    /// </summary>
    internal static class TestEnvironment
    {
        private static readonly object Sync = new object();
        private static bool _prepared;

        public static void Prepare()
        {
            lock (Sync)
            {
                if (_prepared) return;
                var data = Path.Combine(Path.GetTempPath(), "torlelix-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(data);
                Environment.SetEnvironmentVariable(AgentSettingsStore.DataDirectoryVariable, data);
                Environment.SetEnvironmentVariable("TORLELIX_CONTROL_PORT", FreePort().ToString());
                _prepared = true;
            }
        }

        public static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        public static string ServerUrl => Setting("TORLELIX_TEST_SERVER_URL", "http://localhost:5080/");

        /// <summary>The folder the TorriTec server stand-in serves at /releases.</summary>
        public static string Releases => Setting("TORLELIX_TEST_RELEASES", "/tmp/torritec-server-standin/releases");

        public static DatabaseConnectionSettings Database(string password = null) => new DatabaseConnectionSettings
        {
            Server = Setting("TORLELIX_TEST_SQL_SERVER", "localhost,14330"),
            Database = Setting("TORLELIX_TEST_SQL_DATABASE", "Accounting"),
            AuthMode = DatabaseAuthMode.SqlLogin,
            Username = Setting("TORLELIX_TEST_SQL_USER", "torlelix"),
            Password = password ?? Setting("TORLELIX_TEST_SQL_PASSWORD", "Sample#Pass1")
        };

        /// <summary>A release package holding one file, written to path; answers its SHA-256.</summary>
        public static string Package(string path, string fileName, string content)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(fileName).Open()))
                writer.Write(content);
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

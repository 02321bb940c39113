/*
 * Works out where the agent keeps its data and reads and writes its settings as indented JSON.
 * DataDirectory is computed again on every access, so SettingsPath, BackupDirectory and
 * LogDirectory always follow the current value of the environment variable. Load and Save share
 * SettingsPath. Load calls Save at once when it has to assign an installation id, so the first
 * Load on a machine also creates the data folder and the file.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace TorleLix.Core
{
    /// <summary>
    /// The agent's settings file, settings.json, under the common application data folder; the environment variable
    /// TORLELIX_DATA_DIR points the data folder elsewhere.
    /// </summary>
    public static class AgentSettingsStore
    {
        public const string DataDirectoryVariable = "TORLELIX_DATA_DIR";

        public static string DataDirectory
        {
            get
            {
                var custom = Environment.GetEnvironmentVariable(DataDirectoryVariable);
                // A blank or whitespace-only value counts as unset and falls back to the common
                // application data folder.
                return string.IsNullOrWhiteSpace(custom)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorleLix")
                    : custom;
            }
        }

        public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

        public static string BackupDirectory => Path.Combine(DataDirectory, "backups");

        public static string LogDirectory => Path.Combine(DataDirectory, "logs");

        public static AgentSettings Load()
        {
            var path = SettingsPath;
            // A missing file gives default settings; an existing file is read as UTF-8.
            var settings = File.Exists(path)
                ? JsonConvert.DeserializeObject<AgentSettings>(File.ReadAllText(path, Encoding.UTF8))
                : new AgentSettings();
            if (string.IsNullOrWhiteSpace(settings.InstallationId))
            {
                // A new installation keeps the same id from its first start on.
                settings.InstallationId = Guid.NewGuid().ToString("N");
                Save(settings);
            }
            return settings;
        }

        public static void Save(AgentSettings settings)
        {
            // CreateDirectory does nothing when the folder already exists. It is needed because
            // Load may call Save on a machine where the data folder was never made.
            Directory.CreateDirectory(DataDirectory);
            // The file is written as UTF-8 without a byte order mark, and Load reads it back as
            // UTF-8.
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented), new UTF8Encoding(false));
        }
    }
}

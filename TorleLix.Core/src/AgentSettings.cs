/*
 * Defines the settings the agent keeps: server addresses and pairing token, timing and update
 * switches, and a list of companies, each with its SQL Server connection. Clone at each level
 * copies the company list and each connection object, so edits to a copy leave the original's
 * lists and connections untouched. DatabaseConnectionSettings builds a SqlClient connection string
 * from its fields.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json;

namespace TorleLix.Core
{
    /// <summary>How the agent signs in to a company's SQL Server.</summary>
    public static class DatabaseAuthMode
    {
        public const byte WindowsIntegrated = 1;
        public const byte SqlLogin = 2;
    }

    public sealed class DatabaseConnectionSettings
    {
        public string Server { get; set; }
        public string Database { get; set; }
        /// <summary>
        /// New settings default to Windows sign-in; BuildConnectionString treats any value other
        /// than SqlLogin the same way.
        /// </summary>
        public byte AuthMode { get; set; } = DatabaseAuthMode.WindowsIntegrated;
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>Server and database are always needed; a SQL login also needs its user name.</summary>
        [JsonIgnore]
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(Database) &&
            (AuthMode != DatabaseAuthMode.SqlLogin || !string.IsNullOrWhiteSpace(Username));

        /// <summary>
        /// A memberwise copy is enough because every member is a string or a byte.
        /// </summary>
        public DatabaseConnectionSettings Clone() => (DatabaseConnectionSettings)MemberwiseClone();

        public string BuildConnectionString()
        {
            // A null server or database becomes an empty string; the connection attempt gives up
            // after 15 seconds.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = Server ?? string.Empty,
                InitialCatalog = Database ?? string.Empty,
                ApplicationName = "TorleLix",
                ConnectTimeout = 15
            };
            if (AuthMode == DatabaseAuthMode.SqlLogin)
            {
                // A SQL login sends the user and password, with nulls as empty. The other branch
                // sends no credentials and signs in as the process's Windows identity.
                builder.UserID = Username ?? string.Empty;
                builder.Password = Password ?? string.Empty;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }
            return builder.ConnectionString;
        }
    }

    public sealed class CompanySettings
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string EconomicCode { get; set; }
        public string DisplayName { get; set; }
        public DatabaseConnectionSettings Database { get; set; } = new DatabaseConnectionSettings();

        public CompanySettings Clone()
        {
            var copy = (CompanySettings)MemberwiseClone();
            // The connection is cloned too, so editing the copy's database settings leaves this
            // company's unchanged.
            copy.Database = Database.Clone();
            return copy;
        }
    }

    public sealed class AgentSettings
    {
        public string InstallationId { get; set; }
        public string ServerBaseUrl { get; set; } = "https://sync.torritec.ir/";
        public string PanelBaseUrl { get; set; } = "https://panel.torritec.ir/";
        public string AgentKey { get; set; }
        public string Token { get; set; }
        public DateTime? PairedAtUtc { get; set; }
        public int PollWaitSeconds { get; set; } = 25;
        public int StatusReportSeconds { get; set; } = 300;
        public bool AutoUpdateEnabled { get; set; } = true;
        public List<CompanySettings> Companies { get; set; } = new List<CompanySettings>();

        /// <summary>
        /// Paired means a non-blank token; being computed, the flag is not written to JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsPaired => !string.IsNullOrWhiteSpace(Token);

        /// <summary>
        /// The first company with a matching id, or null.
        /// </summary>
        public CompanySettings FindCompany(int companyId) => Companies.FirstOrDefault(x => x.CompanyId == companyId);

        /// <summary>Returns the company with this id, adding an empty one when it is not listed yet.</summary>
        public CompanySettings EnsureCompany(int companyId)
        {
            var company = FindCompany(companyId);
            if (company == null)
            {
                company = new CompanySettings { CompanyId = companyId };
                // Adds to the live list, so the caller's changes land in these settings directly.
                Companies.Add(company);
            }
            return company;
        }

        public AgentSettings Clone()
        {
            var copy = (AgentSettings)MemberwiseClone();
            // Companies become a new list of cloned entries; all other members are strings,
            // numbers, flags or a nullable date, copied as they are.
            copy.Companies = Companies.Select(x => x.Clone()).ToList();
            return copy;
        }
    }
}

/*
 * Plain data holders for the agent's state and for each company's database connection state,
 * filled from the control channel and read by the tray windows. They contain no logic; the names
 * are lower camel case as written, so a serializer that maps names as they stand reads them
 * without renaming.
 */
using System;
using System.Collections.Generic;

namespace TorleLix.Core
{
    /// <summary>The agent's state as the tray shows it, read through the control channel.</summary>
    public sealed class AgentStatusSnapshot
    {
        public string serviceVersion { get; set; }
        public string machineName { get; set; }
        public string serviceAccount { get; set; }
        public DateTime startedAtUtc { get; set; }
        public string installationId { get; set; }
        public bool paired { get; set; }
        public string agentKey { get; set; }
        public string serverBaseUrl { get; set; }
        public string panelBaseUrl { get; set; }
        public bool serverReachable { get; set; }
        public DateTime? lastServerContactUtc { get; set; }
        public string lastServerError { get; set; }
        public DateTime? lastCommandAtUtc { get; set; }
        public long commandsExecuted { get; set; }
        public long commandsFailed { get; set; }
        public string currentActivity { get; set; }
        public string activityState { get; set; }
        public bool accessRevoked { get; set; }
        public string updateAvailableVersion { get; set; }
        /// <summary>
        /// Starts as an empty list, so a snapshot built in code never has a null list; readers
        /// still guard against null.
        /// </summary>
        public List<CompanyStatusSnapshot> companies { get; set; } = new List<CompanyStatusSnapshot>();
    }

    public sealed class CompanyStatusSnapshot
    {
        public int companyId { get; set; }
        public string companyName { get; set; }
        public string economicCode { get; set; }
        public string displayName { get; set; }
        public string server { get; set; }
        public string database { get; set; }
        /// <summary>
        /// ConnectionDialog compares this with DatabaseAuthMode.SqlLogin; any other value shows
        /// Windows login.
        /// </summary>
        public byte authMode { get; set; }
        public string username { get; set; }
        public bool isConfigured { get; set; }
        /// <summary>
        /// Three states: null means no check has run yet, true a passed check and false a failed
        /// one. The status window picks its text and colour from these.
        /// </summary>
        public bool? connectionOk { get; set; }
        public string connectionMessage { get; set; }
        /// <summary>
        /// FormatTime treats this as UTC unless its Kind is Local.
        /// </summary>
        public DateTime? connectionCheckedAtUtc { get; set; }
    }
}

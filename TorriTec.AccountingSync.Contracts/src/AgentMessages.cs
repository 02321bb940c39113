/*
 * Defines the messages exchanged between the agent and its server. One group holds the payloads
 * and results of the commands the agent runs: listing, writing and updating invoice logs, changing
 * the database connection, self-update, reading the log, settings and restart. The other group
 * holds the agent's own requests and replies: pairing, linking, profile, command polling, command
 * results, status reports and login tickets. Every class is a plain property bag with no logic.
 * Its only behaviour is its starting values: most lists start empty, and a few numbers start at
 * fixed defaults. A command arrives in AgentCommandEnvelope, with its payload carried as a string.
 */
using System;
using System.Collections.Generic;

namespace TorriTec.AccountingSync.Contracts
{
    public sealed class ListInvoiceLogsPayload
    {
        public byte kind { get; set; } = 1;
        /// <summary>
        /// Unlike the list members elsewhere in this file, this one starts as null rather than
        /// empty.
        /// </summary>
        public List<long> invoiceIds { get; set; }
        public DateTime? fromUtc { get; set; }
        /// <summary>
        /// Starts at 200 when not set, as ReadLogPayload.maxLines does.
        /// </summary>
        public int take { get; set; } = 200;
    }

    public sealed class ListInvoiceLogsResult
    {
        public bool logTableExists { get; set; }
        public List<InvoiceLogRow> logs { get; set; } = new List<InvoiceLogRow>();
    }

    public sealed class WriteInvoiceLogEntry
    {
        public long internalInvoiceId { get; set; }
        /// <summary>
        /// This is nullable, while internalInvoiceId and torriTecId are required longs.
        /// </summary>
        public long? invoiceSourceId { get; set; }
        public DateTime? logDateTime { get; set; }
        public string uuid { get; set; }
        public bool isSuccess { get; set; }
        public long torriTecId { get; set; }
        public string message { get; set; }
        public string taxId { get; set; }
        public string statusInquiry { get; set; }
        public string article6Status { get; set; }
    }

    public sealed class WriteInvoiceLogsPayload
    {
        public byte kind { get; set; } = 1;
        public List<WriteInvoiceLogEntry> entries { get; set; } = new List<WriteInvoiceLogEntry>();
    }

    public sealed class WriteInvoiceLogsResult
    {
        public int written { get; set; }
        public List<long> logIds { get; set; } = new List<long>();
    }

    public sealed class UpdateInvoiceLogEntry
    {
        /// <summary>
        /// This is nullable, and isSuccess below is a bool? here, although WriteInvoiceLogEntry
        /// uses a plain bool.
        /// </summary>
        public long? logId { get; set; }
        public long internalInvoiceId { get; set; }
        public long torriTecId { get; set; }
        public bool? isSuccess { get; set; }
        public string taxId { get; set; }
        public string message { get; set; }
        public string statusInquiry { get; set; }
        public string article6Status { get; set; }
    }

    public sealed class UpdateInvoiceLogsPayload
    {
        public byte kind { get; set; } = 1;
        public List<UpdateInvoiceLogEntry> entries { get; set; } = new List<UpdateInvoiceLogEntry>();
    }

    public sealed class UpdateInvoiceLogsResult
    {
        public int updated { get; set; }
    }

    public sealed class UpdateConnectionPayload
    {
        public string databaseServer { get; set; }
        public string databaseName { get; set; }
        /// <summary>
        /// Uses the same byte type as AgentCompanyStatus.databaseAuthMode.
        /// </summary>
        public byte databaseAuthMode { get; set; }
        public string databaseUsername { get; set; }
        public string databasePassword { get; set; }
        public bool keepPassword { get; set; }
        public bool testOnly { get; set; }
    }

    public sealed class UpdateConnectionResult
    {
        public bool ok { get; set; }
        public bool saved { get; set; }
        public string message { get; set; }
        public TestConnectionResult test { get; set; }
    }

    public sealed class SelfUpdatePayload
    {
        /// <summary>
        /// The same three values also reach the agent in AgentProfileResponse, as
        /// latestAgentVersion, latestAgentDownloadUrl and latestAgentSha256.
        /// </summary>
        public string version { get; set; }
        public string downloadUrl { get; set; }
        public string sha256 { get; set; }
    }

    public sealed class ReadLogPayload
    {
        public int maxLines { get; set; } = 200;
    }

    /// <summary>
    /// The settings the panel may change remotely; a null member leaves that setting alone.
    /// </summary>
    public sealed class AgentSettingsPayload
    {
        /// <summary>
        /// These are nullable versions of the same-named members of AgentProfileResponse, which are
        /// always present there.
        /// </summary>
        public int? pollWaitSeconds { get; set; }
        public int? statusReportSeconds { get; set; }
        public bool? autoUpdateEnabled { get; set; }
    }

    public sealed class RestartServicePayload
    {
        /// <summary>
        /// Starts at 5 when not set.
        /// </summary>
        public int delaySeconds { get; set; } = 5;
    }

    // ---------- Agent <-> server protocol ----------

    public sealed class AgentPairRequest
    {
        public string code { get; set; }
        public string installationId { get; set; }
        public string machineName { get; set; }
        public string osVersion { get; set; }
        public string agentVersion { get; set; }
        public string serviceAccount { get; set; }
    }

    public sealed class AgentCompanyInfo
    {
        /// <summary>
        /// This is an int here and in AgentCompanyStatus and AgentLoginTicketRequest, while
        /// AgentCommandEnvelope allows a null companyId.
        /// </summary>
        public int companyId { get; set; }
        public string companyName { get; set; }
        public string economicCode { get; set; }
        public string displayName { get; set; }
    }

    public sealed class AgentPairResponse
    {
        public Guid agentKey { get; set; }
        public string token { get; set; }
        public AgentCompanyInfo company { get; set; }
    }

    public sealed class AgentLinkRequest
    {
        public string code { get; set; }
    }

    public sealed class AgentProfileResponse
    {
        public List<AgentCompanyInfo> companies { get; set; } = new List<AgentCompanyInfo>();
        public int pollWaitSeconds { get; set; }
        public int statusReportSeconds { get; set; }
        public bool autoUpdateEnabled { get; set; }
        public string latestAgentVersion { get; set; }
        public string latestAgentDownloadUrl { get; set; }
        public string latestAgentSha256 { get; set; }
    }

    public sealed class AgentCommandEnvelope
    {
        /// <summary>
        /// A command carries both a numeric commandId and a string commandKey;
        /// AgentCommandResultRequest refers back to it by commandKey alone.
        /// </summary>
        public long commandId { get; set; }
        public string commandKey { get; set; }
        public string commandType { get; set; }
        public int? companyId { get; set; }
        /// <summary>
        /// The payload travels as a string rather than as one of the typed payload classes.
        /// </summary>
        public string payloadJson { get; set; }
        public string correlationId { get; set; }
    }

    public sealed class AgentCommandBatch
    {
        public List<AgentCommandEnvelope> commands { get; set; } = new List<AgentCommandEnvelope>();
    }

    public sealed class AgentCommandResultRequest
    {
        public string commandKey { get; set; }
        public bool success { get; set; }
        public string resultJson { get; set; }
        public string errorCode { get; set; }
        public string errorMessage { get; set; }
        public long durationMs { get; set; }
    }

    public sealed class AgentCompanyStatus
    {
        public int companyId { get; set; }
        public string databaseServer { get; set; }
        public string databaseName { get; set; }
        public byte databaseAuthMode { get; set; }
        public string databaseUsername { get; set; }
        /// <summary>0 never checked, 1 connected, 2 failed.</summary>
        public byte connectionStatus { get; set; }
        public string connectionMessage { get; set; }
        public DateTime? connectionCheckedAtUtc { get; set; }
    }

    public sealed class AgentStatusReport
    {
        public string agentVersion { get; set; }
        public string machineName { get; set; }
        public string osVersion { get; set; }
        public string serviceAccount { get; set; }
        public DateTime startedAtUtc { get; set; }
        /// <summary>
        /// Starts empty, like every list member except ListInvoiceLogsPayload.invoiceIds.
        /// </summary>
        public List<AgentCompanyStatus> companies { get; set; } = new List<AgentCompanyStatus>();
    }

    public sealed class AgentLoginTicketRequest
    {
        public int companyId { get; set; }
    }

    public sealed class AgentLoginTicketResponse
    {
        public string url { get; set; }
    }
}

/*
 * Names the commands the agent understands and defines the payload and result objects exchanged
 * for them. Command names are plain string constants, and All gathers every one of them in a
 * single array. Most collection properties start as empty lists, so a newly built object carries
 * no null list unless a caller sets one. QueryInvoicesPayload.invoiceIds is the exception and
 * starts null. Several payloads carry a script type byte and an object name in the form
 * AccountingScriptTools takes them.
 */
using System;
using System.Collections.Generic;

namespace TorriTec.AccountingSync.Contracts
{
    public static class AgentCommandTypes
    {
        /// <summary>
        /// Each value equals its constant's name. A new command must also be added to All to be
        /// listed there.
        /// </summary>
        public const string Ping = "Ping";
        public const string TestConnection = "TestConnection";
        public const string GetSchemaStatus = "GetSchemaStatus";
        public const string EnsureLogTables = "EnsureLogTables";
        public const string ApplyScript = "ApplyScript";
        public const string RunProcedure = "RunProcedure";
        public const string QueryInvoices = "QueryInvoices";
        public const string ReadInvoiceRows = "ReadInvoiceRows";
        public const string WriteInvoiceLogs = "WriteInvoiceLogs";
        public const string UpdateInvoiceLogs = "UpdateInvoiceLogs";
        public const string ListInvoiceLogs = "ListInvoiceLogs";
        public const string UpdateConnection = "UpdateConnection";
        public const string SelfUpdate = "SelfUpdate";
        public const string ReadLog = "ReadLog";
        public const string RestartService = "RestartService";
        public const string UpdateSettings = "UpdateSettings";
        public const string CheckViews = "CheckViews";
        /// <summary>
        /// Holds all 17 constants, in declaration order.
        /// </summary>
        public static readonly string[] All = new[]
        {
            Ping,
            TestConnection,
            GetSchemaStatus,
            EnsureLogTables,
            ApplyScript,
            RunProcedure,
            QueryInvoices,
            ReadInvoiceRows,
            WriteInvoiceLogs,
            UpdateInvoiceLogs,
            ListInvoiceLogs,
            UpdateConnection,
            SelfUpdate,
            ReadLog,
            RestartService,
            UpdateSettings,
            CheckViews
        };
    }

    /// <summary>
    /// Reply to Ping: agent version, machine name and the agent's clock in UTC.
    /// </summary>
    public sealed class PingResult
    {
        public string agentVersion { get; set; }
        public string machineName { get; set; }
        public DateTime agentTimeUtc { get; set; }
    }

    /// <summary>
    /// ok and message report the outcome. The other fields describe the server, database and login
    /// reached, and durationMs the elapsed time in milliseconds.
    /// </summary>
    public sealed class TestConnectionResult
    {
        public bool ok { get; set; }
        public string message { get; set; }
        public string serverName { get; set; }
        public string serverVersion { get; set; }
        public string databaseName { get; set; }
        public string loginName { get; set; }
        public long durationMs { get; set; }
    }

    /// <summary>
    /// One expected definition. scriptType and viewName use the same numbering and names as
    /// AccountingScriptTools, and sha256 holds a hex hash. expectedColumns lists column names, the
    /// same kind of list AccountingScriptTools.ExpectedColumns builds, and starts empty.
    /// </summary>
    public sealed class ExpectedScript
    {
        public byte scriptType { get; set; }
        public string viewName { get; set; }
        public string sha256 { get; set; }
        public int contractVersion { get; set; }
        public List<string> expectedColumns { get; set; } = new List<string>();
    }

    public sealed class GetSchemaStatusPayload
    {
        /// <summary>
        /// Starts as an empty list, so a payload with no scripts has zero entries rather than null.
        /// </summary>
        public List<ExpectedScript> scripts { get; set; } = new List<ExpectedScript>();
    }

    /// <summary>
    /// One status entry per object, keyed by scriptType and viewName like ExpectedScript;
    /// missingColumns starts as an empty list.
    /// </summary>
    public sealed class SchemaStatusItem
    {
        public byte scriptType { get; set; }
        public string viewName { get; set; }
        public bool exists { get; set; }
        public string localSha256 { get; set; }
        public bool scriptMatches { get; set; }
        public List<string> missingColumns { get; set; } = new List<string>();
        public string message { get; set; }
    }

    public sealed class GetSchemaStatusResult
    {
        public bool logTablesReady { get; set; }
        /// <summary>
        /// Starts empty; logTablesReady is a single flag for the whole answer, not per item.
        /// </summary>
        public List<SchemaStatusItem> items { get; set; } = new List<SchemaStatusItem>();
    }

    public sealed class EnsureLogTablesResult
    {
        public bool ready { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// sqlScript is the raw script text. scriptType, viewName and sqlScript line up with the
    /// arguments of AccountingScriptTools.ValidateScript.
    /// </summary>
    public sealed class ApplyScriptPayload
    {
        public byte scriptType { get; set; }
        public string viewName { get; set; }
        public string scriptTitle { get; set; }
        public string sqlScript { get; set; }
        public string sha256 { get; set; }
    }

    public sealed class ApplyScriptResult
    {
        public bool applied { get; set; }
        public bool existedBefore { get; set; }
        public string localSha256 { get; set; }
        public string message { get; set; }
    }

    public sealed class RunProcedurePayload
    {
        public string procedureName { get; set; }
        /// <summary>
        /// Defaults to 120 seconds when the payload does not set it.
        /// </summary>
        public int timeoutSeconds { get; set; } = 120;
    }

    public sealed class RunProcedureResult
    {
        public long durationMs { get; set; }
        public int rowsAffected { get; set; }
    }

    /// <summary>
    /// Filters for an invoice query. The nullable dates, ids and minimumAgeMinutes are null until
    /// set. invoiceIds has no initializer and so is null by default, while kinds starts empty.
    /// recordLimit defaults to 200 and newestFirst to true.
    /// </summary>
    public sealed class QueryInvoicesPayload
    {
        public DateTime? dateFrom { get; set; }
        public DateTime? dateToExclusive { get; set; }
        public List<long> invoiceIds { get; set; }
        public long? beforeInvoiceId { get; set; }
        public long? afterInvoiceId { get; set; }
        public List<byte> kinds { get; set; } = new List<byte>();
        public int recordLimit { get; set; } = 200;
        public bool newestFirst { get; set; } = true;
        public bool excludeRegistered { get; set; }
        public int? minimumAgeMinutes { get; set; }
    }

    public sealed class ReadInvoiceRowsPayload
    {
        public byte kind { get; set; }
        public List<long> invoiceIds { get; set; } = new List<long>();
    }

    /// <summary>
    /// One page of view rows with log rows alongside. viewExists and logTableExists start true, so
    /// a page built without setting them reports both objects present; rows and logs start empty.
    /// </summary>
    public sealed class InvoiceRowsPage<TRow>
    {
        public bool viewExists { get; set; } = true;
        public bool logTableExists { get; set; } = true;
        public int invoiceCount { get; set; }
        public bool truncated { get; set; }
        public List<TRow> rows { get; set; } = new List<TRow>();
        public List<InvoiceLogRow> logs { get; set; } = new List<InvoiceLogRow>();
    }

    /// <summary>
    /// Holds one page per invoice kind; each page is null until set, and durationMs is elapsed
    /// milliseconds.
    /// </summary>
    public sealed class QueryInvoicesResult
    {
        public InvoiceRowsPage<SaleInvoiceViewRow> sale { get; set; }
        public InvoiceRowsPage<ReturnInvoiceViewRow> returns { get; set; }
        public InvoiceRowsPage<ExportInvoiceViewRow> exports { get; set; }
        public DateTime queriedAtUtc { get; set; }
        public long durationMs { get; set; }
    }
}

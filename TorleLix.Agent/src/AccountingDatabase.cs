/*
 * Reads and maintains an accounting SQL Server database: tests connectivity, checks and applies
 * view and procedure scripts, creates three fixed log tables, runs one allowlisted update
 * procedure, pages invoice rows out of per-kind views, and reads, writes and updates per-kind log
 * rows. A byte kind (1 sale, 2 return, 3 export) picks the view and log table through ViewName and
 * LogTableName. A scriptType (1 view, 2 table, otherwise procedure) picks the SQL object type
 * code. Each public method opens and disposes its own SqlConnection from the string built in the
 * constructor, so no state is kept between calls. Rows are mapped onto contract objects by column
 * name in MapAsync, and large id sets are sent in chunks of numbered parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Data;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;
using TorleLix.Core;

namespace TorleLix.Agent
{
    internal sealed class AccountingDatabase
    {
        /// <summary>
        /// Applied to schema scripts, batch execution and invoice and log reads; the existence
        /// checks and the log write and update commands keep the SqlCommand default timeout of 30
        /// seconds.
        /// </summary>
        private const int CommandTimeoutSeconds = 120;
        private const int MaxIdsPerQuery = 500;
        /// <summary>
        /// The nine data columns, identity excluded, that LogTableIsReadyAsync requires in every
        /// log table; the return table must also have InvoiceSourceId, which is checked separately.
        /// </summary>
        private static readonly string[] LogColumns =
        {
            "LogDateTime", "UUID", "isSuccess", "TorriTecId", "Message", "InternalInvoiceId",
            "TaxId", "StatusInquiry", "Article6Status"
        };
        /// <summary>
        /// Repeatable setup script for the three log tables, run by EnsureLogTablesAsync after it
        /// is split on GO. Each section raises an error if the name belongs to an object that is
        /// not a user table; severity 16 reaches the client as a SqlException, and RETURN ends that
        /// batch. It then creates the table only when missing, adds nullable columns an older table
        /// may lack, and creates the (InternalInvoiceId, LogDateTime DESC) index once, matching the
        /// newest-log-per-invoice lookups below. Every statement is guarded, so running it again
        /// changes nothing.
        /// </summary>
        internal const string FixedLogTablesSql = @"
IF OBJECT_ID(N'[dbo].[TorriTecInvoiceLog]') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[TorriTecInvoiceLog]', N'U') IS NULL
BEGIN
    RAISERROR(N'شیء dbo.TorriTecInvoiceLog وجود دارد، اما جدول نیست.', 16, 1);
    RETURN;
END;

IF OBJECT_ID(N'[dbo].[TorriTecInvoiceLog]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[TorriTecInvoiceLog]
    (
        [TorriTecInvoiceLogId] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [LogDateTime] DATETIME2(7) NOT NULL,
        [UUID] NVARCHAR(1024) NOT NULL,
        [isSuccess] BIT NOT NULL,
        [TorriTecId] BIGINT NOT NULL,
        [Message] NVARCHAR(4000) NULL,
        [InternalInvoiceId] BIGINT NOT NULL,
        [TaxId] NVARCHAR(50) NULL,
        [StatusInquiry] NVARCHAR(50) NULL,
        [Article6Status] NVARCHAR(50) NULL
    );
END;

IF COL_LENGTH(N'[dbo].[TorriTecInvoiceLog]', N'Message') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceLog] ADD [Message] NVARCHAR(4000) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceLog]', N'TaxId') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceLog] ADD [TaxId] NVARCHAR(50) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceLog]', N'StatusInquiry') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceLog] ADD [StatusInquiry] NVARCHAR(50) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceLog]', N'Article6Status') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceLog] ADD [Article6Status] NVARCHAR(50) NULL;

IF NOT EXISTS
(
    SELECT 1 FROM sys.indexes
    WHERE object_id = OBJECT_ID(N'[dbo].[TorriTecInvoiceLog]')
      AND name = N'IX_TorriTecInvoiceLog_InternalInvoiceId'
)
    CREATE INDEX [IX_TorriTecInvoiceLog_InternalInvoiceId]
        ON [dbo].[TorriTecInvoiceLog] ([InternalInvoiceId], [LogDateTime] DESC);
GO
IF OBJECT_ID(N'[dbo].[TorriTecInvoiceReturnLog]') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[TorriTecInvoiceReturnLog]', N'U') IS NULL
BEGIN
    RAISERROR(N'شیء dbo.TorriTecInvoiceReturnLog وجود دارد، اما جدول نیست.', 16, 1);
    RETURN;
END;

IF OBJECT_ID(N'[dbo].[TorriTecInvoiceReturnLog]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[TorriTecInvoiceReturnLog]
    (
        [TorriTecInvoiceReturnLogId] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [LogDateTime] DATETIME2(7) NOT NULL,
        [UUID] NVARCHAR(1024) NOT NULL,
        [isSuccess] BIT NOT NULL,
        [TorriTecId] BIGINT NOT NULL,
        [Message] NVARCHAR(4000) NULL,
        [TaxId] NVARCHAR(50) NULL,
        [InternalInvoiceId] BIGINT NOT NULL,
        [InvoiceSourceId] BIGINT NULL,
        [StatusInquiry] NVARCHAR(50) NULL,
        [Article6Status] NVARCHAR(50) NULL
    );
END;

IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'Message') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [Message] NVARCHAR(4000) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'TaxId') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [TaxId] NVARCHAR(50) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'InvoiceSourceId') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [InvoiceSourceId] BIGINT NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'StatusInquiry') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [StatusInquiry] NVARCHAR(50) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'Article6Status') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [Article6Status] NVARCHAR(50) NULL;

IF NOT EXISTS
(
    SELECT 1 FROM sys.indexes
    WHERE object_id = OBJECT_ID(N'[dbo].[TorriTecInvoiceReturnLog]')
      AND name = N'IX_TorriTecInvoiceReturnLog_InternalInvoiceId'
)
    CREATE INDEX [IX_TorriTecInvoiceReturnLog_InternalInvoiceId]
        ON [dbo].[TorriTecInvoiceReturnLog] ([InternalInvoiceId], [LogDateTime] DESC);
GO
IF OBJECT_ID(N'[dbo].[TorriTecInvoiceExportLog]') IS NOT NULL
   AND OBJECT_ID(N'[dbo].[TorriTecInvoiceExportLog]', N'U') IS NULL
BEGIN
    RAISERROR(N'شیء dbo.TorriTecInvoiceExportLog وجود دارد، اما جدول نیست.', 16, 1);
    RETURN;
END;

IF OBJECT_ID(N'[dbo].[TorriTecInvoiceExportLog]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[TorriTecInvoiceExportLog]
    (
        [TorriTecInvoiceExportLogId] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        [LogDateTime] DATETIME2(7) NOT NULL,
        [UUID] NVARCHAR(1024) NOT NULL,
        [isSuccess] BIT NOT NULL,
        [TorriTecId] BIGINT NOT NULL,
        [Message] NVARCHAR(4000) NULL,
        [TaxId] NVARCHAR(50) NULL,
        [InternalInvoiceId] BIGINT NOT NULL,
        [StatusInquiry] NVARCHAR(50) NULL,
        [Article6Status] NVARCHAR(50) NULL
    );
END;

IF COL_LENGTH(N'[dbo].[TorriTecInvoiceExportLog]', N'Message') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceExportLog] ADD [Message] NVARCHAR(4000) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceExportLog]', N'TaxId') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceExportLog] ADD [TaxId] NVARCHAR(50) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceExportLog]', N'StatusInquiry') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceExportLog] ADD [StatusInquiry] NVARCHAR(50) NULL;
IF COL_LENGTH(N'[dbo].[TorriTecInvoiceExportLog]', N'Article6Status') IS NULL
    ALTER TABLE [dbo].[TorriTecInvoiceExportLog] ADD [Article6Status] NVARCHAR(50) NULL;

IF NOT EXISTS
(
    SELECT 1 FROM sys.indexes
    WHERE object_id = OBJECT_ID(N'[dbo].[TorriTecInvoiceExportLog]')
      AND name = N'IX_TorriTecInvoiceExportLog_InternalInvoiceId'
)
    CREATE INDEX [IX_TorriTecInvoiceExportLog_InternalInvoiceId]
        ON [dbo].[TorriTecInvoiceExportLog] ([InternalInvoiceId], [LogDateTime] DESC);";
        /// <summary>
        /// Built once from the settings; each method opens and disposes a new connection with it,
        /// so no connection is shared between calls.
        /// </summary>
        private readonly string _connectionString;
        public AccountingDatabase(DatabaseConnectionSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            _connectionString = settings.BuildConnectionString();
        }

        /// <summary>
        /// Maps kind 2 to the return log and kind 3 to the export log. Every other value, including
        /// 1, 0 and unknown bytes, falls through to the sale log table, so an unknown kind reads or
        /// writes sale logs instead of failing.
        /// </summary>
        public static string LogTableName(byte kind)
        {
            if (kind == 2) return "TorriTecInvoiceReturnLog";
            if (kind == 3) return "TorriTecInvoiceExportLog";
            return "TorriTecInvoiceLog";
        }

        /// <summary>
        /// Same kind mapping as LogTableName, for the invoice views; unknown kinds again land on
        /// the sale view.
        /// </summary>
        public static string ViewName(byte kind)
        {
            if (kind == 2) return "TorriTecInvoiceViewReturn";
            if (kind == 3) return "TorriTecInvoiceViewExport";
            return "TorriTecInvoiceView";
        }

        /// <summary>
        /// Matches the identity column naming in FixedLogTablesSql, for example
        /// TorriTecInvoiceLogId.
        /// </summary>
        private static string LogIdColumn(byte kind)
        {
            return LogTableName(kind) + "Id";
        }

        /// <summary>
        /// Opens a connection and reads server name, version, database and login as one row. The
        /// stopwatch starts before OpenAsync, so durationMs includes connection time. Only
        /// SqlException, InvalidOperationException and TimeoutException become an ok = false result
        /// with a described message; any other exception reaches the caller.
        /// </summary>
        public async Task<TestConnectionResult> TestConnectionAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    using (var command = new SqlCommand(
                        "SELECT CONVERT(NVARCHAR(256), @@SERVERNAME), CONVERT(NVARCHAR(128), SERVERPROPERTY('ProductVersion')), DB_NAME(), SUSER_SNAME()",
                        connection))
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // ok is set before the read, so the result stays successful even if no row
                        // comes back; each field is null when SQL returns NULL.
                        var result = new TestConnectionResult { ok = true, message = "اتصال به پایگاه داده برقرار است." };
                        if (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            result.serverName = reader.IsDBNull(0) ? null : reader.GetString(0);
                            result.serverVersion = reader.IsDBNull(1) ? null : reader.GetString(1);
                            result.databaseName = reader.IsDBNull(2) ? null : reader.GetString(2);
                            result.loginName = reader.IsDBNull(3) ? null : reader.GetString(3);
                        }
                        result.durationMs = stopwatch.ElapsedMilliseconds;
                        return result;
                    }
                }
            }
            catch (Exception exception) when (exception is SqlException || exception is InvalidOperationException || exception is TimeoutException)
            {
                return new TestConnectionResult { ok = false, message = DescribeSqlError(exception), durationMs = stopwatch.ElapsedMilliseconds };
            }
        }

        /// <summary>
        /// For each expected script, reports whether the object exists, whether its canonical hash
        /// equals the expected SHA-256 and, for views, which expected columns are missing.
        /// logTablesReady checks only the sale and return log tables here, while
        /// EnsureLogTablesAsync also checks the export table. A null payload or script list yields
        /// only the log table flag.
        /// </summary>
        public async Task<GetSchemaStatusResult> GetSchemaStatusAsync(GetSchemaStatusPayload payload)
        {
            var result = new GetSchemaStatusResult();
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                result.logTablesReady = await LogTableIsReadyAsync(connection, "TorriTecInvoiceLog").ConfigureAwait(false) &&
                    await LogTableIsReadyAsync(connection, "TorriTecInvoiceReturnLog").ConfigureAwait(false);
                foreach (var expected in payload?.scripts ?? new List<ExpectedScript>())
                {
                    var scriptType = AccountingScriptTools.NormalizeScriptType(expected.scriptType);
                    var item = new SchemaStatusItem { scriptType = scriptType, viewName = expected.viewName };
                    result.items.Add(item);
                    // A rejected name still gets an item, with only a message set, so the caller
                    // sees an entry for every requested script.
                    if (!AccountingScriptTools.IsAllowedObjectName(expected.viewName, scriptType))
                    {
                        item.message = "نام شیء مجاز نیست.";
                        continue;
                    }
                    // For tables (scriptType 2) GetDefinitionAsync returns the "dbo."-qualified
                    // name rather than SQL text, so the hash below is computed over that name.
                    string definition = await GetDefinitionAsync(connection, expected.viewName, scriptType).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(definition))
                    {
                        item.exists = false;
                        item.message = "شیء موردنیاز در پایگاه داده وجود ندارد.";
                        continue;
                    }
                    item.exists = true;
                    item.localSha256 = AccountingScriptTools.ComputeCanonicalHash(definition, scriptType);
                    // An empty expected hash never matches; the comparison ignores case, so
                    // uppercase and lowercase hex digests compare equal.
                    item.scriptMatches = !string.IsNullOrWhiteSpace(expected.sha256) &&
                        string.Equals(item.localSha256, expected.sha256, StringComparison.OrdinalIgnoreCase);
                    // Columns are checked only for views with a non-empty expected list;
                    // procedures and tables are judged on existence and hash alone.
                    if (scriptType == 1 && expected.expectedColumns != null && expected.expectedColumns.Count > 0)
                    {
                        var actual = await GetColumnsAsync(connection, expected.viewName).ConfigureAwait(false);
                        item.missingColumns = expected.expectedColumns.Where(x => !actual.Contains(x)).ToList();
                    }
                    // Message priority: missing columns first, then a hash match, then a structure
                    // that is valid but whose definition differs.
                    item.message = item.missingColumns.Count > 0
                        ? "ستون‌های " + string.Join("، ", item.missingColumns) + " در View وجود ندارد."
                        : item.scriptMatches ? "شیء پایگاه داده معتبر و هم‌نسخه است." : "ساختار معتبر است، اما تعریف محلی با نسخه سرور تفاوت دارد.";
                }
            }
            return result;
        }

        /// <summary>
        /// Hands the whole check to ViewStructureCheck, passing only the connection string.
        /// </summary>
        public Task<CheckViewsResult> CheckViewsAsync(CheckViewsPayload payload)
        {
            return new ViewStructureCheck(_connectionString).RunAsync(payload);
        }

        /// <summary>
        /// Runs FixedLogTablesSql batch by batch on one connection, then re-verifies all three
        /// tables through LogTableIsReadyAsync and names any that lack required columns. A
        /// SqlException from any batch, including the error raised when a name belongs to a
        /// non-table object, leaves the method as an exception rather than a result.
        /// </summary>
        public async Task<EnsureLogTablesResult> EnsureLogTablesAsync()
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // SqlCommand does not understand GO, so the script is split into separate batches
                // before execution.
                foreach (var batch in AccountingScriptTools.SplitBatches(FixedLogTablesSql))
                    using (var command = new SqlCommand(batch, connection) { CommandTimeout = CommandTimeoutSeconds })
                        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                var problems = new List<string>();
                foreach (var table in new[] { "TorriTecInvoiceLog", "TorriTecInvoiceReturnLog", "TorriTecInvoiceExportLog" })
                    if (!await LogTableIsReadyAsync(connection, table).ConfigureAwait(false)) problems.Add(table);
                return new EnsureLogTablesResult
                {
                    ready = problems.Count == 0,
                    message = problems.Count == 0 ? "جدول‌های لاگ آماده‌اند." : "ساختار جدول‌های " + string.Join("، ", problems) + " با قرارداد سازگار نیست."
                };
            }
        }

        /// <summary>
        /// Applies a view or procedure script. It validates the script, backs up the current
        /// definition to a file and runs the executable form batch by batch. It then reads the new
        /// definition back to hash it and, for views, checks the expected columns. Log tables
        /// (scriptType 2) are refused because they come only from FixedLogTablesSql.
        /// </summary>
        public async Task<ApplyScriptResult> ApplyScriptAsync(ApplyScriptPayload payload)
        {
            if (payload == null) throw new InvalidOperationException("اسکریپت پایگاه داده ارسال نشده است.");
            byte scriptType = AccountingScriptTools.NormalizeScriptType(payload.scriptType);
            // Validation runs before the table refusal, so a table script that fails validation
            // reports that failure first.
            AccountingScriptTools.ValidateScript(scriptType, payload.viewName, payload.sqlScript);
            if (scriptType == 2)
                throw new InvalidOperationException("جدول‌های لاگ فقط با ساختار ثابت برنامه ایجاد می‌شوند.");
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // existing is null when the object is absent; BackupDefinition then writes nothing
                // and existedBefore is false.
                string existing = await GetDefinitionAsync(connection, payload.viewName, scriptType).ConfigureAwait(false);
                BackupDefinition(payload.viewName, existing);
                bool existedBefore = !string.IsNullOrWhiteSpace(existing);
                // existedBefore goes to the script builder for views and procedures alike; the
                // view builder is used for type 1 and the procedure builder otherwise.
                string executableScript = scriptType == 1
                    ? AccountingScriptTools.BuildExecutableViewScript(payload.sqlScript, payload.viewName, existedBefore)
                    : AccountingScriptTools.BuildExecutableProcedureScript(payload.sqlScript, payload.viewName, existedBefore);
                // batchNumber is 1-based and counts batches as they run, so the error names the
                // failing batch. Batches before it have already run, since no transaction is
                // opened here.
                int batchNumber = 0;
                foreach (var batch in AccountingScriptTools.SplitBatches(executableScript))
                {
                    batchNumber++;
                    try
                    {
                        using (var command = new SqlCommand(batch, connection) { CommandTimeout = CommandTimeoutSeconds })
                            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                    catch (SqlException exception)
                    {
                        // Wraps the SqlException so the message lists each SQL error with its line
                        // number and the text of that line from the failing batch.
                        throw CreateScriptExecutionException(payload, batch, batchNumber, exception);
                    }
                }
                string definition = await GetDefinitionAsync(connection, payload.viewName, scriptType).ConfigureAwait(false);
                string localHash = AccountingScriptTools.ComputeCanonicalHash(definition, scriptType);
                var missing = new List<string>();
                // Only views are checked for columns; for procedures missing stays empty.
                if (scriptType == 1)
                {
                    var actual = await GetColumnsAsync(connection, payload.viewName).ConfigureAwait(false);
                    missing = AccountingScriptTools.ExpectedColumns(scriptType, payload.viewName).Where(x => !actual.Contains(x)).ToList();
                }
                // The script has already run at this point, so this exception reports a view that
                // exists but lacks columns; nothing is undone.
                if (missing.Count > 0) throw new InvalidOperationException("اسکریپت اعمال شد، اما ستون‌های " + string.Join("، ", missing) + " در View وجود ندارد.");
                return new ApplyScriptResult { applied = true, existedBefore = existedBefore, localSha256 = localHash, message = "اسکریپت پایگاه داده با موفقیت اعمال و بررسی شد." };
            }
        }

        /// <summary>
        /// Runs one stored procedure by name, and only if the name passes the syntax check, the
        /// allowlist in IsAllowedUpdateProcedure and an existence check. Returns elapsed
        /// milliseconds and affected rows.
        /// </summary>
        public async Task<RunProcedureResult> RunProcedureAsync(RunProcedurePayload payload)
        {
            string name = payload == null ? null : payload.procedureName == null ? null : payload.procedureName.Trim();
            if (!AccountingScriptTools.IsSafeProcedureName(name)) throw new InvalidOperationException("نام Procedure به‌روزرسانی معتبر نیست.");
            if (!IsAllowedUpdateProcedure(name))
                throw new CommandException("SCRIPT_REJECTED", "این برنامه فقط Procedure به‌روزرسانی معتمد آسا (TorriTecUpdateData) را اجرا می‌کند.");
            var stopwatch = Stopwatch.StartNew();
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // ObjectExistsAsync qualifies the bare name with dbo itself, so a dbo-qualified name is cut to its last part.
                if (!await ObjectExistsAsync(connection, name.Replace("[", string.Empty).Replace("]", string.Empty).Split('.').Last(), "P").ConfigureAwait(false))
                    throw new InvalidOperationException("Procedure «" + name + "» در پایگاه داده حسابداری وجود ندارد.");
                // The timeout is at least 30 seconds: a payload value of 0 or 10 gives 30, while
                // 600 gives 600.
                using (var command = new SqlCommand(name, connection) { CommandType = CommandType.StoredProcedure, CommandTimeout = Math.Max(30, payload.timeoutSeconds) })
                {
                    int affected = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    // ExecuteNonQuery returns -1 when no row counts are reported, for example
                    // under SET NOCOUNT ON; that is reported as 0.
                    return new RunProcedureResult { durationMs = stopwatch.ElapsedMilliseconds, rowsAffected = affected < 0 ? 0 : affected };
                }
            }
        }

        /// <summary>
        /// Accepts a bare or dbo-qualified name after removing brackets, then compares the last
        /// part with AllowedProcedureNames, ignoring case. For example "[dbo].[Name]" splits into
        /// "dbo" and "Name", and only "Name" is compared; "other.Name" and any three-part name
        /// return false. A null name is treated as the empty string.
        /// </summary>
        internal static bool IsAllowedUpdateProcedure(string procedureName)
        {
            string[] parts = (procedureName ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty).Split('.');
            if (parts.Length > 2 || (parts.Length == 2 && !string.Equals(parts[0], "dbo", StringComparison.OrdinalIgnoreCase))) return false;
            string objectName = parts[parts.Length - 1];
            return AccountingScriptTools.AllowedProcedureNames.Any(x => string.Equals(x, objectName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns one page per requested kind: sale for 1, returns for 2, exports for 3. With no
        /// kinds given only sale and return are queried. Duplicate kinds run once, and any other
        /// byte is skipped by the switch, leaving that page property as the result created it.
        /// queriedAtUtc is taken before the queries start.
        /// </summary>
        public async Task<QueryInvoicesResult> QueryInvoicesAsync(QueryInvoicesPayload payload)
        {
            if (payload == null) throw new InvalidOperationException("درخواست فهرست صورتحساب ارسال نشده است.");
            var stopwatch = Stopwatch.StartNew();
            var result = new QueryInvoicesResult { queriedAtUtc = DateTime.UtcNow };
            var kinds = payload.kinds != null && payload.kinds.Count > 0 ? payload.kinds : new List<byte> { 1, 2 };
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                foreach (byte kind in kinds.Distinct())
                {
                    switch (kind)
                    {
                        case 1: result.sale = await QueryKindAsync<SaleInvoiceViewRow>(connection, kind, payload).ConfigureAwait(false); break;
                        case 2: result.returns = await QueryKindAsync<ReturnInvoiceViewRow>(connection, kind, payload).ConfigureAwait(false); break;
                        case 3: result.exports = await QueryKindAsync<ExportInvoiceViewRow>(connection, kind, payload).ConfigureAwait(false); break;
                    }
                }
            }
            result.durationMs = stopwatch.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Builds a page for one kind. It records whether the view and log table exist and returns
        /// early with no rows when the view is missing. Otherwise it picks the invoice ids, then
        /// reads view rows and, when the log table exists, log rows for those ids chunk by chunk.
        /// The view's key column is InvoiceId and the log's is InternalInvoiceId.
        /// </summary>
        private async Task<InvoiceRowsPage<TRow>> QueryKindAsync<TRow>(SqlConnection connection, byte kind, QueryInvoicesPayload payload) where TRow : new()
        {
            var page = new InvoiceRowsPage<TRow>();
            string view = ViewName(kind);
            string log = LogTableName(kind);
            page.viewExists = await ObjectExistsAsync(connection, view, "V").ConfigureAwait(false);
            page.logTableExists = await ObjectExistsAsync(connection, log, "U").ConfigureAwait(false);
            if (!page.viewExists) return page;
            List<long> ids;
            // Explicit ids are de-duplicated and cut to 500 without setting truncated, and the
            // date, paging, age and registration filters are not applied to them.
            if (payload.invoiceIds != null && payload.invoiceIds.Count > 0)
            {
                ids = payload.invoiceIds.Distinct().Take(MaxIdsPerQuery).ToList();
                page.invoiceCount = ids.Count;
            }
            else
            {
                // A recordLimit of 0 or less means 200, and anything above 5000 is capped. One
                // extra id is requested to detect more data: with limit 200, a reply of 201 ids
                // sets truncated and keeps the first 200 in sort order.
                int limit = payload.recordLimit <= 0 ? 200 : Math.Min(payload.recordLimit, 5000);
                ids = await SelectInvoiceIdsAsync(connection, view, log, page.logTableExists, payload, limit + 1).ConfigureAwait(false);
                page.truncated = ids.Count > limit;
                if (page.truncated) ids = ids.Take(limit).ToList();
                page.invoiceCount = ids.Count;
            }
            if (ids.Count == 0) return page;
            // Chunks keep each IN list within MaxIdsPerQuery; rows and logs from every chunk are
            // appended in chunk order.
            foreach (var chunk in Chunk(ids, MaxIdsPerQuery))
            {
                page.rows.AddRange(await ReadRowsAsync<TRow>(connection, view, "InvoiceId", chunk).ConfigureAwait(false));
                if (page.logTableExists)
                    page.logs.AddRange(await ReadLogsAsync(connection, kind, "InternalInvoiceId", chunk).ConfigureAwait(false));
            }
            return page;
        }

        /// <summary>
        /// Builds the id query with only the filters the payload sets. Each value is bound as a
        /// parameter, and only the view and log names, which come from ViewName and LogTableName,
        /// are spliced into the text.
        /// </summary>
        private static async Task<List<long>> SelectInvoiceIdsAsync(
            SqlConnection connection, string view, string log, bool logTableExists, QueryInvoicesPayload payload, int take)
        {
            var sql = new StringBuilder();
            sql.Append("SELECT TOP (@take) v.InvoiceId FROM [dbo].[").Append(view).Append("] v");
            sql.Append(" WHERE 1 = 1");
            // Rows with a NULL InvoiceDateGregorian pass both date bounds, so undated invoices
            // stay in a date-range query.
            if (payload.dateFrom.HasValue) sql.Append(" AND (v.InvoiceDateGregorian IS NULL OR v.InvoiceDateGregorian >= @dateFrom)");
            if (payload.dateToExclusive.HasValue) sql.Append(" AND (v.InvoiceDateGregorian IS NULL OR v.InvoiceDateGregorian < @dateTo)");
            // beforeInvoiceId and afterInvoiceId let callers page by key from the last id of a
            // previous page, in either direction.
            if (payload.beforeInvoiceId.HasValue) sql.Append(" AND v.InvoiceId < @before");
            if (payload.afterInvoiceId.HasValue) sql.Append(" AND v.InvoiceId > @after");
            // Unlike the date range, the age filter drops undated rows. It keeps only invoices
            // dated at or before the cut-off computed below.
            if (payload.minimumAgeMinutes.HasValue && payload.minimumAgeMinutes.Value > 0)
                sql.Append(" AND v.InvoiceDateGregorian IS NOT NULL AND v.InvoiceDateGregorian <= @maxDate");
            // Keeps an invoice unless its newest counted log row is a success. Log rows whose
            // message starts with the bracketed tag in the LIKE pattern are ignored ([[] escapes a
            // literal '['), and ties on LogDateTime fall back to the highest identity. An invoice
            // with no counted log gets ISNULL 0 and stays in. The filter is skipped when the log
            // table is missing.
            if (payload.excludeRegistered && logTableExists)
                sql.Append(" AND ISNULL((SELECT TOP (1) CAST(l.isSuccess AS INT) FROM [dbo].[").Append(log).Append("] l WHERE l.InternalInvoiceId = v.InvoiceId AND (l.Message IS NULL OR l.Message NOT LIKE N'[[]بازخوانی مگاپی]%')")
                  .Append(" ORDER BY l.LogDateTime DESC, l.[").Append(log).Append("Id] DESC), 0) = 0");
            // GROUP BY collapses views that return several rows per invoice into one id each, so
            // TOP counts invoices rather than rows.
            sql.Append(" GROUP BY v.InvoiceId ORDER BY v.InvoiceId ").Append(payload.newestFirst ? "DESC" : "ASC");
            using (var command = new SqlCommand(sql.ToString(), connection) { CommandTimeout = CommandTimeoutSeconds })
            {
                command.Parameters.Add("@take", SqlDbType.Int).Value = take;
                if (payload.dateFrom.HasValue) command.Parameters.Add("@dateFrom", SqlDbType.DateTime2).Value = payload.dateFrom.Value;
                if (payload.dateToExclusive.HasValue) command.Parameters.Add("@dateTo", SqlDbType.DateTime2).Value = payload.dateToExclusive.Value;
                if (payload.beforeInvoiceId.HasValue) command.Parameters.Add("@before", SqlDbType.BigInt).Value = payload.beforeInvoiceId.Value;
                if (payload.afterInvoiceId.HasValue) command.Parameters.Add("@after", SqlDbType.BigInt).Value = payload.afterInvoiceId.Value;
                // The cut-off is local time minus the given minutes: minimumAgeMinutes 30 keeps
                // invoices dated at or before now minus 30 minutes.
                if (payload.minimumAgeMinutes.HasValue && payload.minimumAgeMinutes.Value > 0)
                    command.Parameters.Add("@maxDate", SqlDbType.DateTime2).Value = DateTime.Now.AddMinutes(-payload.minimumAgeMinutes.Value);
                // Convert.ToInt64 accepts INT and BIGINT ids alike.
                var ids = new List<long>();
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await reader.ReadAsync().ConfigureAwait(false)) ids.Add(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture));
                return ids;
            }
        }

        private static async Task<List<TRow>> ReadRowsAsync<TRow>(SqlConnection connection, string objectName, string idColumn, List<long> ids) where TRow : new()
        {
            string sql = "SELECT * FROM [dbo].[" + objectName + "] WHERE [" + idColumn + "] IN (" + ParameterList(ids.Count) + ") ORDER BY [" + idColumn + "]";
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = CommandTimeoutSeconds })
            {
                AddIdParameters(command, ids);
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    return await MapAsync<TRow>(reader).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The kind's identity column is selected again under the alias LogId ahead of *, so
        /// InvoiceLogRow.LogId is filled whatever the table's own identity column is called;
        /// MapAsync binds columns by name.
        /// </summary>
        private static async Task<List<InvoiceLogRow>> ReadLogsAsync(SqlConnection connection, byte kind, string idColumn, List<long> ids)
        {
            string table = LogTableName(kind);
            string sql = "SELECT [" + LogIdColumn(kind) + "] AS LogId, * FROM [dbo].[" + table + "] WHERE [" + idColumn + "] IN (" + ParameterList(ids.Count) + ")";
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = CommandTimeoutSeconds })
            {
                AddIdParameters(command, ids);
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    return await MapAsync<InvoiceLogRow>(reader).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lists log rows of one kind. When ids are given, all logs for those ids come back with no
        /// count limit; otherwise the newest rows, optionally not older than fromUtc. A missing log
        /// table gives an empty result with logTableExists false.
        /// </summary>
        public async Task<ListInvoiceLogsResult> ListInvoiceLogsAsync(ListInvoiceLogsPayload payload)
        {
            var result = new ListInvoiceLogsResult();
            // kind is fixed to 1 for a null payload before the replacement below, so the
            // replacement's own kind value is never used.
            byte kind = payload == null ? (byte)1 : payload.kind;
            payload = payload ?? new ListInvoiceLogsPayload();
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                result.logTableExists = await ObjectExistsAsync(connection, LogTableName(kind), "U").ConfigureAwait(false);
                if (!result.logTableExists) return result;
                if (payload.invoiceIds != null && payload.invoiceIds.Count > 0)
                {
                    foreach (var chunk in Chunk(payload.invoiceIds.Distinct().ToList(), MaxIdsPerQuery))
                        result.logs.AddRange(await ReadLogsAsync(connection, kind, "InternalInvoiceId", chunk).ConfigureAwait(false));
                    return result;
                }
                string sql = "SELECT TOP (@take) [" + LogIdColumn(kind) + "] AS LogId, * FROM [dbo].[" + LogTableName(kind) + "]" +
                             (payload.fromUtc.HasValue ? " WHERE LogDateTime >= @from" : string.Empty) +
                             " ORDER BY LogDateTime DESC, [" + LogIdColumn(kind) + "] DESC";
                using (var command = new SqlCommand(sql, connection) { CommandTimeout = CommandTimeoutSeconds })
                {
                    // take is clamped to 1..5000: 0 gives 1 and 10000 gives 5000.
                    command.Parameters.Add("@take", SqlDbType.Int).Value = Math.Max(1, Math.Min(payload.take, 5000));
                    // Log times default to local time (DateTime.Now in WriteInvoiceLogsAsync), so
                    // the UTC bound is converted to local time before comparing.
                    if (payload.fromUtc.HasValue) command.Parameters.Add("@from", SqlDbType.DateTime2).Value = payload.fromUtc.Value.ToLocalTime();
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        result.logs = await MapAsync<InvoiceLogRow>(reader).ConfigureAwait(false);
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts one log row per entry into the kind's log table, skipping an entry when its
        /// invoice and message already have a row. Returns how many rows were inserted and their
        /// new identity values. A null or empty entry list returns an empty result without opening
        /// a connection; a missing table throws.
        /// </summary>
        public async Task<WriteInvoiceLogsResult> WriteInvoiceLogsAsync(WriteInvoiceLogsPayload payload)
        {
            var result = new WriteInvoiceLogsResult();
            if (payload == null || payload.entries == null || payload.entries.Count == 0) return result;
            byte kind = payload.kind;
            string table = LogTableName(kind);
            // Only the return table has InvoiceSourceId, so the source column, parameter and
            // filter are added for kind 2 alone.
            bool isReturn = kind == 2;
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                if (!await ObjectExistsAsync(connection, table, "U").ConfigureAwait(false))
                    throw new InvalidOperationException("جدول لاگ " + table + " در پایگاه داده حسابداری وجود ندارد. ابتدا آماده‌سازی پایگاه داده را از پنل اجرا کنید.");
                foreach (var entry in payload.entries)
                {
                    // LimitMessage turns null into the empty string and cuts to 2000 characters,
                    // so the same value is used for the delete, the duplicate check and the
                    // insert.
                    string message = LimitMessage(entry.message);
                    // NULL-safe equality on InvoiceSourceId: a NULL source matches only rows whose
                    // source is NULL, and a value matches only an equal source.
                    string sourceFilter = isReturn ? " AND ((@source IS NULL AND InvoiceSourceId IS NULL) OR InvoiceSourceId = @source)" : string.Empty;
                    // For this one fixed message, existing rows for the invoice (and source) are
                    // deleted first. The duplicate check below then finds nothing, and a fresh row
                    // with the new date and fields takes their place. For any other message an
                    // existing row means the entry is skipped.
                    if (message == "تکراری")
                    {
                        string deleteSql = "DELETE FROM [dbo].[" + table + "] WHERE InternalInvoiceId = @invoiceId AND Message = @message" + sourceFilter;
                        using (var delete = new SqlCommand(deleteSql, connection))
                        {
                            delete.Parameters.Add("@invoiceId", SqlDbType.BigInt).Value = entry.internalInvoiceId;
                            delete.Parameters.Add("@message", SqlDbType.NVarChar, 4000).Value = message;
                            if (isReturn) delete.Parameters.Add("@source", SqlDbType.BigInt).Value = (object)entry.invoiceSourceId ?? DBNull.Value;
                            await delete.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }
                    string existsSql = "SELECT TOP (1) 1 FROM [dbo].[" + table + "] WHERE InternalInvoiceId = @invoiceId AND Message = @message" + sourceFilter;
                    using (var exists = new SqlCommand(existsSql, connection))
                    {
                        exists.Parameters.Add("@invoiceId", SqlDbType.BigInt).Value = entry.internalInvoiceId;
                        exists.Parameters.Add("@message", SqlDbType.NVarChar, 4000).Value = message;
                        if (isReturn) exists.Parameters.Add("@source", SqlDbType.BigInt).Value = (object)entry.invoiceSourceId ?? DBNull.Value;
                        // A match skips the insert, so written counts only new rows and can be
                        // lower than the entry count.
                        if (await exists.ExecuteScalarAsync().ConfigureAwait(false) != null) continue;
                    }
                    string columns = "LogDateTime, UUID, isSuccess, TorriTecId, Message, InternalInvoiceId, TaxId, StatusInquiry, Article6Status" + (isReturn ? ", InvoiceSourceId" : string.Empty);
                    string values = "@logDate, @uuid, @isSuccess, @torriTecId, @message, @invoiceId, @taxId, @statusInquiry, @article6" + (isReturn ? ", @source" : string.Empty);
                    // OUTPUT INSERTED returns the new identity, which UpdateInvoiceLogsAsync can
                    // later take as logId.
                    string sql = "INSERT INTO [dbo].[" + table + "] (" + columns + ") OUTPUT INSERTED.[" + LogIdColumn(kind) + "] VALUES (" + values + ")";
                    using (var command = new SqlCommand(sql, connection))
                    {
                        // A missing log date defaults to local now and a missing uuid to a new
                        // GUID, because both columns are NOT NULL.
                        command.Parameters.Add("@logDate", SqlDbType.DateTime2).Value = entry.logDateTime ?? DateTime.Now;
                        command.Parameters.Add("@uuid", SqlDbType.NVarChar, 1024).Value = entry.uuid ?? Guid.NewGuid().ToString();
                        command.Parameters.Add("@isSuccess", SqlDbType.Bit).Value = entry.isSuccess;
                        command.Parameters.Add("@torriTecId", SqlDbType.BigInt).Value = entry.torriTecId;
                        command.Parameters.Add("@message", SqlDbType.NVarChar, 4000).Value = (object)message ?? DBNull.Value;
                        command.Parameters.Add("@invoiceId", SqlDbType.BigInt).Value = entry.internalInvoiceId;
                        // TaxId, StatusInquiry and Article6Status are cut to 50 characters to fit
                        // their NVARCHAR(50) columns; empty values pass through, and null is
                        // stored as NULL.
                        command.Parameters.Add("@taxId", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.taxId, 50) ?? DBNull.Value;
                        command.Parameters.Add("@statusInquiry", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.statusInquiry, 50) ?? DBNull.Value;
                        command.Parameters.Add("@article6", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.article6Status, 50) ?? DBNull.Value;
                        if (isReturn) command.Parameters.Add("@source", SqlDbType.BigInt).Value = (object)entry.invoiceSourceId ?? DBNull.Value;
                        object value = await command.ExecuteScalarAsync().ConfigureAwait(false);
                        result.written++;
                        if (value != null && value != DBNull.Value) result.logIds.Add(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Updates one log row per entry, chosen by logId or else by the newest row for the invoice
        /// and TorriTecId, and adds the affected rows to updated.
        /// </summary>
        public async Task<UpdateInvoiceLogsResult> UpdateInvoiceLogsAsync(UpdateInvoiceLogsPayload payload)
        {
            var result = new UpdateInvoiceLogsResult();
            if (payload == null || payload.entries == null || payload.entries.Count == 0) return result;
            string table = LogTableName(payload.kind);
            string idColumn = LogIdColumn(payload.kind);
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                if (!await ObjectExistsAsync(connection, table, "U").ConfigureAwait(false))
                    throw new InvalidOperationException("جدول لاگ " + table + " در پایگاه داده حسابداری وجود ندارد.");
                foreach (var entry in payload.entries)
                {
                    // Without a logId, the row to update is the newest one for this invoice and
                    // TorriTecId. If no row matches, the subquery gives NULL and nothing is
                    // updated, so updated stays lower than the entry count.
                    string target = entry.logId.HasValue
                        ? "[" + idColumn + "] = @logId"
                        : "[" + idColumn + "] = (SELECT TOP (1) [" + idColumn + "] FROM [dbo].[" + table + "] WHERE InternalInvoiceId = @invoiceId AND TorriTecId = @torriTecId ORDER BY LogDateTime DESC, [" + idColumn + "] DESC)";
                    // isSuccess changes only when given, and a null taxId keeps the stored TaxId
                    // through COALESCE. Message, StatusInquiry and Article6Status are always
                    // overwritten, so a null status clears its column and a null message becomes
                    // the empty string.
                    string updateSql = "UPDATE [dbo].[" + table + "] SET " +
                        (entry.isSuccess.HasValue ? "isSuccess = @isSuccess, " : string.Empty) +
                        "TaxId = COALESCE(@taxId, TaxId), Message = @message, StatusInquiry = @statusInquiry, Article6Status = @article6 WHERE " + target;
                    using (var update = new SqlCommand(updateSql, connection))
                    {
                        if (entry.logId.HasValue) update.Parameters.Add("@logId", SqlDbType.BigInt).Value = entry.logId.Value;
                        update.Parameters.Add("@invoiceId", SqlDbType.BigInt).Value = entry.internalInvoiceId;
                        update.Parameters.Add("@torriTecId", SqlDbType.BigInt).Value = entry.torriTecId;
                        if (entry.isSuccess.HasValue) update.Parameters.Add("@isSuccess", SqlDbType.Bit).Value = entry.isSuccess.Value;
                        update.Parameters.Add("@taxId", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.taxId, 50) ?? DBNull.Value;
                        update.Parameters.Add("@message", SqlDbType.NVarChar, 4000).Value = (object)LimitMessage(entry.message) ?? DBNull.Value;
                        update.Parameters.Add("@statusInquiry", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.statusInquiry, 50) ?? DBNull.Value;
                        update.Parameters.Add("@article6", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.article6Status, 50) ?? DBNull.Value;
                        result.updated += await update.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Checks an object in the dbo schema through OBJECT_ID with a type code: "V" view, "U"
        /// user table, "P" procedure. The name is prefixed with "dbo.", so callers pass it without
        /// a schema.
        /// </summary>
        internal static async Task<bool> ObjectExistsAsync(SqlConnection connection, string name, string kind)
        {
            using (var command = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@name, @kind) IS NULL THEN 0 ELSE 1 END", connection))
            {
                command.Parameters.Add("@name", SqlDbType.NVarChar, 260).Value = "dbo." + name;
                command.Parameters.Add("@kind", SqlDbType.NVarChar, 2).Value = kind;
                return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture) == 1;
            }
        }

        /// <summary>
        /// Returns the SQL text of a dbo view or procedure through OBJECT_DEFINITION. For tables
        /// (scriptType 2) it returns the "dbo."-qualified name when the table exists. It gives null
        /// when the object is absent. The name goes through EnsureExpectedObjectName before any SQL
        /// runs.
        /// </summary>
        private static async Task<string> GetDefinitionAsync(SqlConnection connection, string objectName, byte scriptType)
        {
            AccountingScriptTools.EnsureExpectedObjectName(objectName, scriptType);
            string sqlKind = scriptType == 1 ? "V"
                : scriptType == 2 ? "U" : "P";
            string sql = scriptType == 2
                ? "SELECT CASE WHEN OBJECT_ID(@objectName, N'U') IS NULL THEN NULL ELSE @objectName END"
                : "SELECT OBJECT_DEFINITION(OBJECT_ID(@objectName, @objectKind))";
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.Add("@objectName", SqlDbType.NVarChar, 260).Value = "dbo." + objectName;
                command.Parameters.Add("@objectKind", SqlDbType.NVarChar, 2).Value = sqlKind;
                object value = await command.ExecuteScalarAsync().ConfigureAwait(false);
                return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// OBJECT_ID without a type code matches any object kind; a missing object yields no rows
        /// and so an empty set. The set ignores case, which is how expected column names are
        /// compared against it.
        /// </summary>
        private static async Task<HashSet<string>> GetColumnsAsync(SqlConnection connection, string objectName)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = new SqlCommand("SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@name)", connection))
            {
                command.Parameters.Add("@name", SqlDbType.NVarChar, 260).Value = "dbo." + objectName;
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    while (await reader.ReadAsync().ConfigureAwait(false)) columns.Add(reader.GetString(0));
            }
            return columns;
        }

        /// <summary>
        /// True only when the table exists and has every LogColumns entry, plus InvoiceSourceId for
        /// the return log table.
        /// </summary>
        private static async Task<bool> LogTableIsReadyAsync(SqlConnection connection, string table)
        {
            if (!await ObjectExistsAsync(connection, table, "U").ConfigureAwait(false)) return false;
            var columns = await GetColumnsAsync(connection, table).ConfigureAwait(false);
            return LogColumns.All(columns.Contains) && (table != "TorriTecInvoiceReturnLog" || columns.Contains("InvoiceSourceId"));
        }

        /// <summary>
        /// Maps each reader row to a new T by matching column names to public writable properties,
        /// ignoring case; when two columns match one property, only the first binds. A NULL leaves
        /// the property at its default. A value already of the property's type, or of a Nullable's
        /// underlying type, is set directly; others go through Convert.ChangeType, for example an
        /// INT column into a long property. A failed conversion is rethrown with the column, type
        /// and value.
        /// </summary>
        private static async Task<List<T>> MapAsync<T>(SqlDataReader reader) where T : new()
        {
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .ToDictionary(x => x.Name, x => x, StringComparer.OrdinalIgnoreCase);
            var bindings = new List<KeyValuePair<int, PropertyInfo>>();
            for (int index = 0; index < reader.FieldCount; index++)
            {
                PropertyInfo property;
                if (properties.TryGetValue(reader.GetName(index), out property)
                    && property.CanWrite
                    && bindings.All(x => x.Value != property))
                    bindings.Add(new KeyValuePair<int, PropertyInfo>(index, property));
            }
            var rows = new List<T>();
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var row = new T();
                foreach (var binding in bindings)
                {
                    if (reader.IsDBNull(binding.Key)) continue;
                    object value = reader.GetValue(binding.Key);
                    Type targetType = Nullable.GetUnderlyingType(binding.Value.PropertyType) ?? binding.Value.PropertyType;
                    try
                    {
                        object converted = targetType.IsInstanceOfType(value)
                            ? value
                            : Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                        binding.Value.SetValue(row, converted);
                    }
                    catch (Exception exception) when (exception is InvalidCastException || exception is FormatException || exception is OverflowException)
                    {
                        throw new InvalidOperationException(
                            "مقدار ستون " + reader.GetName(binding.Key) + " با نوع " + targetType.Name + " سازگار نیست (" + value + ").",
                            exception);
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        private static string ParameterList(int count)
        {
            // Produces "@id0,@id1,..." with count names; 0 would give an empty string, but every
            // caller passes a non-empty chunk.
            return string.Join(",", Enumerable.Range(0, count).Select(i => "@id" + i));
        }

        private static void AddIdParameters(SqlCommand command, List<long> ids)
        {
            // Parameter names match ParameterList position by position, so @idK holds ids[K].
            for (int index = 0; index < ids.Count; index++)
                command.Parameters.Add("@id" + index, SqlDbType.BigInt).Value = ids[index];
        }

        /// <summary>
        /// Lazily yields consecutive slices: 1200 ids with size 500 give 500, 500 and 200. An empty
        /// list yields nothing.
        /// </summary>
        private static IEnumerable<List<long>> Chunk(List<long> ids, int size)
        {
            for (int start = 0; start < ids.Count; start += size)
                yield return ids.GetRange(start, Math.Min(size, ids.Count - start));
        }

        /// <summary>
        /// Before a script replaces an object, writes its current definition to BackupDirectory as
        /// name_yyyyMMdd_HHmmss.sql in local time; nothing is written for an absent object. IO and
        /// access errors are swallowed so a failed backup does not stop the script. Two backups in
        /// the same second share a path, and the later one overwrites the earlier.
        /// </summary>
        private static void BackupDefinition(string viewName, string definition)
        {
            if (string.IsNullOrWhiteSpace(definition)) return;
            try
            {
                Directory.CreateDirectory(AgentSettingsStore.BackupDirectory);
                string path = Path.Combine(AgentSettingsStore.BackupDirectory, viewName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql");
                File.WriteAllText(path, definition, Encoding.UTF8);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Builds one message from every SqlError. The server reports line numbers relative to the
        /// failing batch, so the line text is taken from batch and not from the full script.
        /// Identical entries are dropped, ignoring case. The title falls back from scriptTitle to
        /// viewName to a fixed label, and the SqlException is kept as the inner exception.
        /// </summary>
        private static InvalidOperationException CreateScriptExecutionException(
            ApplyScriptPayload script,
            string batch,
            int batchNumber,
            SqlException exception)
        {
            var errors = exception.Errors.Cast<SqlError>()
                .Select(error => "خط " + error.LineNumber + "، خطای " + error.Number + ": " + error.Message +
                    (string.IsNullOrWhiteSpace(GetSqlLine(batch, error.LineNumber))
                        ? string.Empty
                        : " | متن خط: " + GetSqlLine(batch, error.LineNumber)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            string title = script.scriptTitle ?? script.viewName ?? "اسکریپت پایگاه داده";
            return new InvalidOperationException(
                "اجرای «" + title + "» در بخش " + batchNumber + " ناموفق بود. جزئیات SQL Server: " +
                string.Join(" | ", errors),
                exception);
        }

        /// <summary>
        /// Returns the 1-based line, trimmed. A zero, negative or out-of-range number, or blank
        /// SQL, gives the empty string. Lines longer than 180 characters are cut to 177 plus "...",
        /// 180 in total.
        /// </summary>
        private static string GetSqlLine(string sql, int lineNumber)
        {
            if (string.IsNullOrWhiteSpace(sql) || lineNumber <= 0) return string.Empty;
            string[] lines = Regex.Split(sql, "\\r?\\n");
            if (lineNumber > lines.Length) return string.Empty;
            string line = lines[lineNumber - 1].Trim();
            return line.Length <= 180 ? line : line.Substring(0, 177) + "...";
        }

        /// <summary>
        /// Takes the exception or its direct inner SqlException. It maps well-known error numbers
        /// (login failure, database not accessible, timeout, server unreachable) to fixed messages.
        /// Any other SQL error shows its server message, a non-SQL exception its own message, and
        /// null a fixed text.
        /// </summary>
        public static string DescribeSqlError(Exception exception)
        {
            var sql = exception as SqlException ?? exception?.InnerException as SqlException;
            if (sql != null)
            {
                return sql.Number == 18456 ? "ورود به SQL Server رد شد؛ نام کاربری یا رمز عبور درست نیست."
                    : sql.Number == 4060 ? "پایگاه داده پیدا نشد یا کاربر به آن دسترسی ندارد."
                    : sql.Number == -2 ? "اتصال به SQL Server در مهلت تعیین‌شده برقرار نشد."
                    : sql.Number == -1 || sql.Number == 2 || sql.Number == 53 ? "سرور SQL در دسترس نیست؛ نام سرور، شبکه و سرویس SQL Server را بررسی کنید."
                    : "SQL Server: " + sql.Message;
            }
            return exception?.Message ?? "خطای نامشخص";
        }

        /// <summary>
        /// Null becomes the empty string, and text over 2000 characters is cut: 2500 characters
        /// keep the first 2000.
        /// </summary>
        private static string LimitMessage(string message)
        {
            message = message ?? string.Empty;
            return message.Length <= 2000 ? message : message.Substring(0, 2000);
        }

        /// <summary>
        /// Null or empty input comes back unchanged; longer text keeps its first maxLength
        /// characters.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            return string.IsNullOrEmpty(value) || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}

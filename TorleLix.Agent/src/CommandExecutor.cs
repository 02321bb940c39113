/*
 * Runs one server command against the local agent or a company's accounting database and turns the
 * outcome into a CommandOutcome. ExecuteAsync times the call and maps exceptions to error codes,
 * while DispatchAsync routes by command type to AccountingDatabase or RemoteOperations. The
 * database commands look up the company in the shared AgentState settings and parse a typed
 * payload from the envelope's JSON first. Connection tests and connection changes write their
 * results back into AgentState, and SelfUpdate only queues work there for another component to
 * pick up.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;
using TorleLix.Core;
using Newtonsoft.Json;

namespace TorleLix.Agent
{
    /// <summary>
    /// Result of one command. On success ResultJson may be null when the handler returned nothing;
    /// on failure ErrorCode and ErrorMessage carry the reason.
    /// </summary>
    internal sealed class CommandOutcome
    {
        /// <summary>
        /// Set to true only when DispatchAsync returns without throwing; every catch in
        /// ExecuteAsync sets it to false.
        /// </summary>
        public bool Success { get; set; }

        public string ResultJson { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Stopwatch milliseconds from the start of ExecuteAsync, so payload parsing, the company
        /// lookup and database time all count.
        /// </summary>
        public long DurationMs { get; set; }
    }

    internal sealed class CommandExecutor
    {
        /// <summary>
        /// Null members are left out of result JSON, and dates keep their kind so UTC values stay
        /// marked as UTC.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
        };

        /// <summary>
        /// Read for the current company settings and written for connection checks, saved
        /// connections and queued self-updates.
        /// </summary>
        private readonly AgentState _state;

        public CommandExecutor(AgentState state)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
        }

        /// <summary>
        /// Never throws: every exception becomes a failed outcome with a code, and the duration is
        /// measured in every case.
        /// </summary>
        public async Task<CommandOutcome> ExecuteAsync(AgentCommandEnvelope command, CancellationToken cancellationToken)
        {
            // Started before dispatch so that failures in parsing or lookup still report how long
            // they took.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // A null result leaves ResultJson null rather than the JSON text "null"; any other
                // result is serialized with the shared settings.
                var result = await DispatchAsync(command, cancellationToken).ConfigureAwait(false);
                return new CommandOutcome
                {
                    Success = true,
                    ResultJson = result == null ? null : JsonConvert.SerializeObject(result, Json),
                    DurationMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (CommandException exception)
            {
                // Keeps the code chosen by the dispatcher, such as INVALID_PAYLOAD or
                // COMPANY_NOT_CONFIGURED, and passes the message through unchanged.
                return new CommandOutcome { Success = false, ErrorCode = exception.Code, ErrorMessage = exception.Message, DurationMs = stopwatch.ElapsedMilliseconds };
            }
            catch (SqlException exception)
            {
                // A SqlException from any database command is reported as DATABASE_UNAVAILABLE,
                // with the text built by AccountingDatabase.
                return new CommandOutcome { Success = false, ErrorCode = "DATABASE_UNAVAILABLE", ErrorMessage = AccountingDatabase.DescribeSqlError(exception), DurationMs = stopwatch.ElapsedMilliseconds };
            }
            catch (OperationCanceledException)
            {
                // This clause also takes TaskCanceledException, since that type derives from
                // OperationCanceledException.
                return new CommandOutcome { Success = false, ErrorCode = "CANCELLED", ErrorMessage = "اجرای دستور لغو شد.", DurationMs = stopwatch.ElapsedMilliseconds };
            }
            catch (Exception exception)
            {
                // The final catch takes anything left over, and Describe folds the whole
                // inner-exception chain into one message.
                return new CommandOutcome { Success = false, ErrorCode = "UNEXPECTED", ErrorMessage = Describe(exception), DurationMs = stopwatch.ElapsedMilliseconds };
            }
        }

        /// <summary>
        /// The command type is matched as an exact, case-sensitive string, and each database case
        /// builds a new AccountingDatabase from that company's connection settings.
        /// </summary>
        private async Task<object> DispatchAsync(AgentCommandEnvelope command, CancellationToken cancellationToken)
        {
            switch (command.commandType)
            {
                case "Ping":
                    // Ping needs neither a company nor a payload, so it can answer even before any
                    // connection is set up.
                    return new PingResult
                    {
                        agentVersion = ServerClient.AgentVersion,
                        machineName = Environment.MachineName,
                        agentTimeUtc = DateTime.UtcNow
                    };

                case "TestConnection":
                    // Throws a CommandException when the company id is missing, unknown or not
                    // configured, so no test is run in those cases.
                    var company = RequireCompany(command);
                    var test = await new AccountingDatabase(company.Database)
                        .TestConnectionAsync().ConfigureAwait(false);
                    // Failed tests are recorded too, so the status shows the last result either
                    // way.
                    _state.RecordConnectionCheck(company.CompanyId, test.ok, test.message);
                    return test;

                case "GetSchemaStatus":
                    var statusCompany = RequireCompany(command);
                    return await new AccountingDatabase(statusCompany.Database)
                        .GetSchemaStatusAsync(Payload<GetSchemaStatusPayload>(command)).ConfigureAwait(false);

                case "EnsureLogTables":
                    var logsCompany = RequireCompany(command);
                    return await new AccountingDatabase(logsCompany.Database)
                        .EnsureLogTablesAsync().ConfigureAwait(false);

                case "ApplyScript":
                    var scriptCompany = RequireCompany(command);
                    // Here InvalidOperationException from the database layer is reported as a
                    // rejected script; the log and procedure commands map the same exception to
                    // DATABASE_OBJECT_MISSING.
                    try
                    {
                        return await new AccountingDatabase(scriptCompany.Database)
                            .ApplyScriptAsync(Payload<ApplyScriptPayload>(command)).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException exception)
                    {
                        throw new CommandException("SCRIPT_REJECTED", exception.Message);
                    }

                case "RunProcedure":
                    var procedureCompany = RequireCompany(command);
                    try
                    {
                        return await new AccountingDatabase(procedureCompany.Database)
                            .RunProcedureAsync(Payload<RunProcedurePayload>(command)).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException exception)
                    {
                        throw new CommandException("DATABASE_OBJECT_MISSING", exception.Message);
                    }

                case "ReadInvoiceRows":
                case "QueryInvoices":
                    // Both command names share one query path; the older row-read payload is
                    // converted to the query form first.
                    var query = command.commandType == "QueryInvoices"
                        ? Payload<QueryInvoicesPayload>(command)
                        : ToQuery(Payload<ReadInvoiceRowsPayload>(command));
                    // The payload is parsed before the company is looked up, so a malformed
                    // payload reports INVALID_PAYLOAD even for an unknown company.
                    var invoiceCompany = RequireCompany(command);
                    return await new AccountingDatabase(invoiceCompany.Database)
                        .QueryInvoicesAsync(query).ConfigureAwait(false);

                case "WriteInvoiceLogs":
                    var writeCompany = RequireCompany(command);
                    try
                    {
                        return await new AccountingDatabase(writeCompany.Database)
                            .WriteInvoiceLogsAsync(Payload<WriteInvoiceLogsPayload>(command)).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException exception)
                    {
                        throw new CommandException("DATABASE_OBJECT_MISSING", exception.Message);
                    }

                case "UpdateInvoiceLogs":
                    var updateCompany = RequireCompany(command);
                    try
                    {
                        return await new AccountingDatabase(updateCompany.Database)
                            .UpdateInvoiceLogsAsync(Payload<UpdateInvoiceLogsPayload>(command)).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException exception)
                    {
                        throw new CommandException("DATABASE_OBJECT_MISSING", exception.Message);
                    }

                case "ListInvoiceLogs":
                    var listCompany = RequireCompany(command);
                    return await new AccountingDatabase(listCompany.Database)
                        .ListInvoiceLogsAsync(Payload<ListInvoiceLogsPayload>(command)).ConfigureAwait(false);

                case "UpdateConnection":
                    return await UpdateConnectionAsync(command).ConfigureAwait(false);

                case "SelfUpdate":
                    // Only queues the update and wakes the worker; the response says it was
                    // requested, not that it was installed.
                    _state.RequestUpdateCheck(Payload<SelfUpdatePayload>(command));
                    // The anonymous object serializes to {"requested":true}.
                    return new { requested = true };

                case "CheckViews":
                    return await new AccountingDatabase(RequireCompany(command).Database)
                        .CheckViewsAsync(Payload<CheckViewsPayload>(command)).ConfigureAwait(false);

                case "ReadLog":
                    // These three operations work on the agent itself and do not require a company
                    // id.
                    return RemoteOperations.ReadLog(Payload<ReadLogPayload>(command));

                case "UpdateSettings":
                    return RemoteOperations.ApplySettings(_state, Payload<AgentSettingsPayload>(command));

                case "RestartService":
                    return RemoteOperations.RestartService(Payload<RestartServicePayload>(command));

                default:
                    // Unknown types fail with a stable code so the panel can tell an older agent
                    // from a broken command.
                    throw new CommandException("UNSUPPORTED_COMMAND", "این نسخه از برنامه اتصال دستور «" + command.commandType + "» را نمی‌شناسد؛ برنامه را به‌روزرسانی کنید.");
            }
        }

        /// <summary>
        /// Builds a candidate connection from the payload and tests it. It returns without saving
        /// when testOnly is set or when the test fails, and otherwise stores the candidate and
        /// records the passing check.
        /// </summary>
        private async Task<UpdateConnectionResult> UpdateConnectionAsync(AgentCommandEnvelope command)
        {
            if (!command.companyId.HasValue)
            {
                throw new CommandException("INVALID_PAYLOAD", "شناسه کسب‌وکار در دستور وجود ندارد.");
            }
            var payload = Payload<UpdateConnectionPayload>(command);
            // This is null for a company the settings do not contain yet; with keepPassword set,
            // the candidate's password is then null.
            var company = _state.Settings.FindCompany(command.companyId.Value);
            // The auth mode is narrowed to two values, so any value other than SqlLogin becomes
            // WindowsIntegrated. With keepPassword set, the stored password is reused and the
            // payload's password is ignored.
            var candidate = new DatabaseConnectionSettings
            {
                Server = payload.databaseServer,
                Database = payload.databaseName,
                AuthMode = payload.databaseAuthMode == DatabaseAuthMode.SqlLogin
                    ? DatabaseAuthMode.SqlLogin
                    : DatabaseAuthMode.WindowsIntegrated,
                Username = payload.databaseUsername,
                Password = payload.keepPassword ? company?.Database.Password : payload.databasePassword
            };

            // Rejected before any connection attempt, so an incomplete payload never reaches the
            // database server.
            if (!candidate.IsConfigured)
            {
                throw new CommandException("INVALID_PAYLOAD", "نام سرور، پایگاه داده و حساب اتصال کامل نیست.");
            }

            // The candidate is always tested before saving, so a failing connection never replaces
            // a working one.
            var test = await new AccountingDatabase(candidate).TestConnectionAsync().ConfigureAwait(false);
            // A test-only run records no connection check and changes no settings, even when the
            // test passes.
            if (payload.testOnly)
            {
                return new UpdateConnectionResult { ok = test.ok, saved = false, message = test.message, test = test };
            }
            // A failed test leaves both the stored connection and the last recorded check
            // untouched.
            if (!test.ok)
            {
                return new UpdateConnectionResult
                {
                    ok = false,
                    saved = false,
                    message = "تنظیمات ذخیره نشد؛ اتصال آزمایشی ناموفق بود: " + test.message,
                    test = test
                };
            }

            // Goes through AgentState.ReplaceSettings, which saves to disk before swapping and
            // then raises SettingsChanged.
            _state.UpdateConnection(command.companyId.Value, candidate);
            // Records the passing test right away so status reflects the new connection without
            // another check.
            _state.RecordConnectionCheck(command.companyId.Value, true, test.message);
            return new UpdateConnectionResult { ok = true, saved = true, message = "تنظیمات اتصال ذخیره شد.", test = test };
        }

        /// <summary>
        /// Shared precondition for the database commands: a company id must be present, known in
        /// the current settings, and have a configured connection.
        /// </summary>
        private CompanySettings RequireCompany(AgentCommandEnvelope command)
        {
            if (!command.companyId.HasValue)
            {
                throw new CommandException("INVALID_PAYLOAD", "شناسه کسب‌وکار در دستور وجود ندارد.");
            }
            // Reads the settings reference once per call, so a concurrent ReplaceSettings affects
            // only later commands.
            var company = _state.Settings.FindCompany(command.companyId.Value);
            // Unknown companies and companies without a complete connection get the same error.
            if (company == null || !company.Database.IsConfigured)
            {
                throw new CommandException("COMPANY_NOT_CONFIGURED", "اتصال به پایگاه داده حسابداری این کسب‌وکار روی سرور تنظیم نشده است. از برنامه ASA TSP Sync کنار ساعت یا از تنظیمات پنل، اتصال را وارد کنید.");
            }
            return company;
        }

        /// <summary>
        /// The new() constraint is what lets a blank payload become a default instance instead of
        /// null.
        /// </summary>
        private static T Payload<T>(AgentCommandEnvelope command) where T : class, new()
        {
            // A missing or blank payload, or JSON "null", gives a default instance, so handlers
            // must cope with empty fields.
            if (string.IsNullOrWhiteSpace(command.payloadJson))
            {
                return new T();
            }
            try
            {
                // The shared settings also apply here, so JSON nulls are skipped and the affected
                // members keep their default values.
                return JsonConvert.DeserializeObject<T>(command.payloadJson, Json) ?? new T();
            }
            catch (JsonException exception)
            {
                // Malformed JSON, or JSON that cannot bind to T, becomes INVALID_PAYLOAD with the
                // serializer's own message appended.
                throw new CommandException("INVALID_PAYLOAD", "محتوای دستور قابل خواندن نیست: " + exception.Message);
            }
        }

        /// <summary>
        /// Maps the single-kind row-read request onto the general query, oldest first.
        /// </summary>
        private static QueryInvoicesPayload ToQuery(ReadInvoiceRowsPayload payload)
        {
            // Example: 5 invoice ids give recordLimit 5, and a null or empty id list gives 1,
            // since Math.Max keeps the limit at least one.
            return new QueryInvoicesPayload
            {
                kinds = new System.Collections.Generic.List<byte> { payload.kind },
                invoiceIds = payload.invoiceIds,
                recordLimit = Math.Max(1, payload.invoiceIds?.Count ?? 1),
                newestFirst = false
            };
        }

        /// <summary>
        /// Produce an actionable message: walk the inner-exception chain and keep every distinct message.
        /// </summary>
        private static string Describe(Exception exception)
        {
            // Insertion order is kept, so the outermost message comes first.
            var messages = new System.Collections.Generic.List<string>();
            // Messages are trimmed and duplicates dropped, e.g. outer "Failed" with inner
            // "Timeout" gives "Failed | Timeout".
            for (var current = exception; current != null; current = current.InnerException)
            {
                // The duplicate check compares trimmed text, so "Timeout" and "Timeout " count as
                // one message.
                if (!string.IsNullOrWhiteSpace(current.Message) &&
                    !messages.Contains(current.Message.Trim()))
                {
                    messages.Add(current.Message.Trim());
                }
            }
            // When every message in the chain is blank, a fixed fallback text is returned instead
            // of an empty string.
            return messages.Count == 0 ? "خطای نامشخص" : string.Join(" | ", messages);
        }
    }

    /// <summary>An error the caller produced deliberately, with a stable code for the panel.</summary>
    internal sealed class CommandException : Exception
    {
        /// <summary>
        /// The code is kept apart from the message so ExecuteAsync can copy both into the outcome
        /// unchanged.
        /// </summary>
        public CommandException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}

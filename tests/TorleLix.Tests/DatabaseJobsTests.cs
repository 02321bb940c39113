/*
 * Runs the panel's database commands through CommandExecutor.ExecuteAsync against the sample
 * accounting database. Company 1 is bound to the test database, which every call uses unless a
 * test passes another id. A static flag makes the first instance create the log tables and apply
 * the four sample scripts, so that later tests find them in place. Run sends one command envelope
 * and waits for its outcome; Result asserts success and deserializes the result JSON, and Fails
 * checks the error code. The database is shared across tests, so any test that changes a view or
 * drops a table puts it back before it ends.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TorleLix.Agent;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using Xunit;

namespace TorleLix.Tests
{
    /// <summary>
    /// The panel's database commands through CommandExecutor, against the sample accounting database behind the
    /// SQL Server stand-in: log tables made and the sample views and procedure applied first, as a panel does.
    /// </summary>
    public class DatabaseJobsTests
    {
        /// <summary>
        /// Applied in this order during preparation: three views, then TorriTecUpdateData.
        /// </summary>
        private static readonly string[] Scripts = { "TorriTecInvoiceView", "TorriTecInvoiceViewReturn", "TorriTecInvoiceViewExport", "TorriTecUpdateData" };
        /// <summary>
        /// Static because xUnit creates a new instance for every test. It is set only after every
        /// preparation step has succeeded, so a failed preparation is tried again by the next
        /// instance.
        /// </summary>
        private static bool _prepared;
        private readonly AgentState _state;
        private readonly CommandExecutor _executor;

        public DatabaseJobsTests()
        {
            TestEnvironment.Prepare();
            // A fresh AgentState over new AgentSettings, with only company 1 bound to the test
            // database.
            _state = new AgentState(new AgentSettings());
            _state.UpdateConnection(1, TestEnvironment.Database());
            _executor = new CommandExecutor(_state);
            if (_prepared) return;
            Result<EnsureLogTablesResult>(Run(AgentCommandTypes.EnsureLogTables, null));
            foreach (var name in Scripts) Result<ApplyScriptResult>(Run(AgentCommandTypes.ApplyScript, ScriptPayload(name)));
            _prepared = true;
        }

        /// <summary>
        /// Walks up from the test binaries' folder and reads the first
        /// stubs/sample-db/&lt;name&gt;.sql it finds. It throws FileNotFoundException once the root
        /// is passed without a match. It is internal so AgentHostTests can send the same view
        /// script.
        /// </summary>
        internal static string SampleScript(string name)
        {
            for (var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
            {
                var path = Path.Combine(directory.FullName, "stubs", "sample-db", name + ".sql");
                if (File.Exists(path)) return File.ReadAllText(path);
            }
            throw new FileNotFoundException(name);
        }

        private static ApplyScriptPayload ScriptPayload(string name) => new ApplyScriptPayload
        {
            scriptType = name == "TorriTecUpdateData" ? (byte)3 : (byte)1,
            viewName = name,
            sqlScript = SampleScript(name)
        };

        /// <summary>
        /// Blocks on the task's Result. A null payload is sent as a null payloadJson, while a
        /// string such as "not json" is serialized to a JSON string literal. Passing null for
        /// companyId sends no company at all.
        /// </summary>
        private CommandOutcome Run(string type, object payload, int? companyId = 1) =>
            _executor.ExecuteAsync(new AgentCommandEnvelope
            {
                commandType = type,
                companyId = companyId,
                payloadJson = payload == null ? null : JsonConvert.SerializeObject(payload)
            }, CancellationToken.None).Result;

        private static T Result<T>(CommandOutcome outcome)
        {
            // The error code and message become the assertion text, so a failing command shows why
            // it failed.
            Assert.True(outcome.Success, outcome.ErrorCode + " " + outcome.ErrorMessage);
            return JsonConvert.DeserializeObject<T>(outcome.ResultJson);
        }

        private static void Fails(CommandOutcome outcome, string code)
        {
            Assert.False(outcome.Success);
            Assert.Equal(code, outcome.ErrorCode);
        }

        [Fact]
        public void TestConnectionAnswersAndIsRecorded()
        {
            // The connection test also records its outcome in the state, which GetConnectionCheck
            // reads back.
            var result = Result<TestConnectionResult>(Run(AgentCommandTypes.TestConnection, null));
            Assert.True(result.ok);
            // The database name is compared without regard to case.
            Assert.Equal(TestEnvironment.Database().Database, result.databaseName, StringComparer.OrdinalIgnoreCase);
            Assert.True(_state.GetConnectionCheck(1).Ok);
        }

        [Fact]
        public void WrongPasswordIsReportedAsARefusedLogin()
        {
            // Company 2 uses the same database with a wrong password.
            _state.UpdateConnection(2, TestEnvironment.Database("wrong"));
            // A refused login still gives a successful command outcome; the failure is carried
            // inside the result as ok false with its explanatory message.
            var result = Result<TestConnectionResult>(Run(AgentCommandTypes.TestConnection, null, 2));
            Assert.False(result.ok);
            Assert.Contains("رمز عبور", result.message);
            Assert.False(_state.GetConnectionCheck(2).Ok);
        }

        [Fact]
        public void EnsureLogTablesRunsAgainAndSchemaStatusMatchesTheAppliedScripts()
        {
            // The constructor already created the log tables, so this also shows that running
            // EnsureLogTables again is harmless and still reports ready.
            Assert.True(Result<EnsureLogTablesResult>(Run(AgentCommandTypes.EnsureLogTables, null)).ready);
            var applied = Result<ApplyScriptResult>(Run(AgentCommandTypes.ApplyScript, ScriptPayload("TorriTecInvoiceView")));
            // Applying a view that already exists succeeds and reports existedBefore.
            Assert.True(applied.existedBefore);
            var expected = ScriptPayload("TorriTecInvoiceView");
            var status = Result<GetSchemaStatusResult>(Run(AgentCommandTypes.GetSchemaStatus, new GetSchemaStatusPayload
            {
                scripts =
                {
                    new ExpectedScript { scriptType = 1, viewName = "TorriTecInvoiceView", sha256 = AccountingScriptTools.ComputeCanonicalHash(expected.sqlScript, 1), expectedColumns = AccountingScriptTools.ExpectedColumns(1, "TorriTecInvoiceView") },
                    new ExpectedScript { scriptType = 3, viewName = "TorriTecUpdateData", sha256 = "other" }
                }
            }));
            Assert.True(status.logTablesReady);
            Assert.True(status.items[0].exists && status.items[0].scriptMatches, status.items[0].message);
            Assert.Empty(status.items[0].missingColumns);
            Assert.True(status.items[1].exists);
            Assert.False(status.items[1].scriptMatches);
        }

        [Fact]
        public void RejectedScripts()
        {
            var drop = ScriptPayload("TorriTecInvoiceViewExport");
            // A valid view script with a statement appended is refused as a whole.
            drop.sqlScript += "\nDROP TABLE [dbo].[Customer]";
            Fails(Run(AgentCommandTypes.ApplyScript, drop), "SCRIPT_REJECTED");
            // A script that creates a table, here under scriptType 2, is refused too.
            Fails(Run(AgentCommandTypes.ApplyScript, new ApplyScriptPayload { scriptType = 2, viewName = "TorriTecInvoiceLog", sqlScript = "CREATE TABLE [dbo].[TorriTecInvoiceLog] (a INT)" }), "SCRIPT_REJECTED");
        }

        [Fact]
        public void CheckViewsPassesTheSampleViewsAndFindsMissingColumns()
        {
            // Each of the three views must pass and yield at least one sampled row.
            var result = Result<CheckViewsResult>(Run(AgentCommandTypes.CheckViews, new CheckViewsPayload { kinds = { 1, 2, 3 } }));
            Assert.True(result.ok, string.Join(" | ", result.views.SelectMany(x => x.findings).Select(x => x.detail)));
            Assert.All(result.views, x => Assert.True(x.sampledRows > 0));
            // With no payload only kinds 1 and 2 are checked.
            Assert.Equal(new byte[] { 1, 2 }, Result<CheckViewsResult>(Run(AgentCommandTypes.CheckViews, null)).views.Select(x => x.kind));

            // An applied script that leaves out columns is reported, but stays in place.
            var partial = ScriptPayload("TorriTecInvoiceViewExport");
            // Renaming the two column aliases leaves the export view without ItemWeight and
            // ItemPrice.
            partial.sqlScript = partial.sqlScript.Replace("AS [ItemWeight]", "AS [ItemWeightKg]").Replace("AS [ItemPrice]", "AS [ItemPriceRial]");
            try
            {
                var outcome = Run(AgentCommandTypes.ApplyScript, partial);
                Fails(outcome, "SCRIPT_REJECTED");
                Assert.Contains("ItemWeight", outcome.ErrorMessage);
                // The check runs against the partial view, which shows that the refused apply left
                // that view in place.
                var check = Result<CheckViewsResult>(Run(AgentCommandTypes.CheckViews, new CheckViewsPayload { kinds = { 3 } }));
                Assert.False(check.ok);
                // A missing required column must be fixed; a missing optional one is a warning.
                Assert.Equal(new[] { "ItemPrice 1", "ItemWeight 2" }, check.views[0].findings.Select(x => x.column + " " + x.severity));
            }
            finally
            {
                // Reapplying the original script restores the full view for the other tests, even
                // when an assertion above fails.
                Result<ApplyScriptResult>(Run(AgentCommandTypes.ApplyScript, ScriptPayload("TorriTecInvoiceViewExport")));
            }
        }

        [Theory]
        [InlineData("TorriTecUpdateData")]
        [InlineData("[dbo].[TorriTecUpdateData]")]
        public void RunProcedureUnderEachNameForm(string name)
        {
            // Both the bare name and the bracketed dbo-qualified name reach the same procedure.
            Result<RunProcedureResult>(Run(AgentCommandTypes.RunProcedure, new RunProcedurePayload { procedureName = name }));
        }

        [Fact]
        public void RunProcedureRefusesOtherProcedures()
        {
            // The same procedure name under another schema is refused as a script.
            Fails(Run(AgentCommandTypes.RunProcedure, new RunProcedurePayload { procedureName = "sales.TorriTecUpdateData" }), "SCRIPT_REJECTED");
            // A name with a statement appended is not found as an object, so it is not run.
            Fails(Run(AgentCommandTypes.RunProcedure, new RunProcedurePayload { procedureName = "x; DROP" }), "DATABASE_OBJECT_MISSING");
        }

        [Fact]
        public void QueryInvoicesReadsEachKindWithPaging()
        {
            // An empty payload reads kinds 1 and 2 only, so exports stays null. Distinct is needed
            // because the result has a row per line, and one invoice can have several lines.
            var all = Result<QueryInvoicesResult>(Run(AgentCommandTypes.QueryInvoices, new QueryInvoicesPayload()));
            Assert.Equal(new long[] { 1001, 1002, 1003, 1004 }, all.sale.rows.Select(x => x.InvoiceId).Distinct().OrderBy(x => x));
            Assert.Equal(new long[] { 5001, 5002 }, all.returns.rows.Select(x => x.InvoiceId).Distinct().OrderBy(x => x));
            Assert.Null(all.exports);

            // Two invoices per kind from 2024-07-23 on. Sale has more than two that qualify, so
            // the result is marked truncated.
            var page = Result<QueryInvoicesResult>(Run(AgentCommandTypes.QueryInvoices, new QueryInvoicesPayload { kinds = { 1, 3 }, recordLimit = 2, dateFrom = new DateTime(2024, 7, 23) }));
            Assert.True(page.sale.truncated);
            // The newest two: the invoice with no Gregorian date passes the date bound.
            Assert.Equal(new long[] { 1003, 1004 }, page.sale.rows.Select(x => x.InvoiceId).Distinct().OrderBy(x => x));
            Assert.Equal(2, page.exports.invoiceCount);

            // Reads only the given invoice, here export invoice 9001, which has two lines.
            var rows = Result<QueryInvoicesResult>(Run(AgentCommandTypes.ReadInvoiceRows, new ReadInvoiceRowsPayload { kind = 3, invoiceIds = { 9001 } }));
            Assert.Equal(2, rows.exports.rows.Count);
            Assert.All(rows.exports.rows, x => Assert.Equal(9001, x.InvoiceId));
        }

        [Fact]
        public async Task InvoiceLogsAreWrittenOnceUpdatedListedAndExcludeRegisteredInvoices()
        {
            var entry = new WriteInvoiceLogEntry { internalInvoiceId = 1002, isSuccess = true, torriTecId = 77, message = "ثبت شد" };
            // The sample sale invoice 1002 is logged as a success; written counts new log rows
            // only.
            var written = Result<WriteInvoiceLogsResult>(Run(AgentCommandTypes.WriteInvoiceLogs, new WriteInvoiceLogsPayload { entries = { entry } }));
            Assert.Equal(1, written.written);
            // The same entry a second time writes nothing.
            Assert.Equal(0, Result<WriteInvoiceLogsResult>(Run(AgentCommandTypes.WriteInvoiceLogs, new WriteInvoiceLogsPayload { entries = { entry } })).written);

            // excludeRegistered drops 1002, now logged as a success, and keeps 1001, which has no
            // log.
            var open = Result<QueryInvoicesResult>(Run(AgentCommandTypes.QueryInvoices, new QueryInvoicesPayload { kinds = { 1 }, excludeRegistered = true }));
            Assert.DoesNotContain(open.sale.rows, x => x.InvoiceId == 1002);
            Assert.Contains(open.sale.rows, x => x.InvoiceId == 1001);

            var updated = Result<UpdateInvoiceLogsResult>(Run(AgentCommandTypes.UpdateInvoiceLogs, new UpdateInvoiceLogsPayload
            {
                entries = { new UpdateInvoiceLogEntry { internalInvoiceId = 1002, torriTecId = 77, taxId = "TAX-1", statusInquiry = "SUCCESS" } }
            }));
            Assert.Equal(1, updated.updated);
            var list = Result<ListInvoiceLogsResult>(Run(AgentCommandTypes.ListInvoiceLogs, new ListInvoiceLogsPayload { invoiceIds = new List<long> { 1002 } }));
            var log = Assert.Single(list.logs);
            // The update changed the existing row rather than adding one: the single log keeps the
            // id the write returned.
            Assert.Equal(written.logIds[0], log.LogId);
            Assert.Equal("TAX-1", log.TaxId);
            Assert.True(log.IsSuccess);
            Assert.Contains(Result<ListInvoiceLogsResult>(Run(AgentCommandTypes.ListInvoiceLogs, new ListInvoiceLogsPayload { take = 5 })).logs, x => x.LogId == log.LogId);
            // Listing through AccountingDatabase with no filter finds the same log.
            Assert.Contains((await new AccountingDatabase(TestEnvironment.Database()).ListInvoiceLogsAsync(null)).logs, x => x.LogId == log.LogId);
        }

        [Fact]
        public void MissingLogTableIsReported()
        {
            // Drops the export log table directly, outside the executor, to simulate it being
            // absent.
            using (var connection = new SqlConnection(TestEnvironment.Database().BuildConnectionString()))
            using (var drop = new SqlCommand("DROP TABLE [dbo].[TorriTecInvoiceExportLog]", connection))
            {
                connection.Open();
                drop.ExecuteNonQuery();
            }
            var entry = new WriteInvoiceLogEntry { internalInvoiceId = 9001, torriTecId = 1, message = "x" };
            // Writing to the missing table fails with DATABASE_OBJECT_MISSING.
            Fails(Run(AgentCommandTypes.WriteInvoiceLogs, new WriteInvoiceLogsPayload { kind = 3, entries = { entry } }), "DATABASE_OBJECT_MISSING");
            // Listing does not fail; it reports that the table does not exist.
            Assert.False(Result<ListInvoiceLogsResult>(Run(AgentCommandTypes.ListInvoiceLogs, new ListInvoiceLogsPayload { kind = 3 })).logTableExists);
            // Recreates the dropped table so that later tests still have it.
            Assert.True(Result<EnsureLogTablesResult>(Run(AgentCommandTypes.EnsureLogTables, null)).ready);
        }

        [Fact]
        public void UpdateConnectionSavesOnlyAPassingConnection()
        {
            var good = TestEnvironment.Database();
            // Company 5 is not bound to any database yet; the payload copies the good connection
            // except for the password.
            var payload = new UpdateConnectionPayload { databaseServer = good.Server, databaseName = good.Database, databaseAuthMode = 2, databaseUsername = good.Username, databasePassword = "wrong" };
            var refused = Result<UpdateConnectionResult>(Run(AgentCommandTypes.UpdateConnection, payload, 5));
            Assert.False(refused.saved);

            payload.databasePassword = good.Password;
            // With the right password but testOnly set, the connection is tested and still not
            // saved.
            payload.testOnly = true;
            Assert.False(Result<UpdateConnectionResult>(Run(AgentCommandTypes.UpdateConnection, payload, 5)).saved);
            // Neither adds the company, which the agent does not serve yet.
            Assert.Null(_state.Settings.FindCompany(5));
            Assert.Null(AgentSettingsStore.Load().FindCompany(5));
            payload.testOnly = false;
            // Only a passing test without testOnly saves the connection; it is written to the
            // settings file and recorded as passing in the state.
            Assert.True(Result<UpdateConnectionResult>(Run(AgentCommandTypes.UpdateConnection, payload, 5)).saved);
            Assert.Equal(good.Password, AgentSettingsStore.Load().FindCompany(5).Database.Password);
            Assert.True(_state.GetConnectionCheck(5).Ok);
        }

        [Fact]
        public void CommandsThatCannotRun()
        {
            Fails(Run("Reboot", null), "UNSUPPORTED_COMMAND");
            // With no company id the command is refused as INVALID_PAYLOAD; an id the state does
            // not know gives COMPANY_NOT_CONFIGURED instead.
            Fails(Run(AgentCommandTypes.QueryInvoices, null, null), "INVALID_PAYLOAD");
            Fails(Run(AgentCommandTypes.UpdateConnection, null, null), "INVALID_PAYLOAD");
            Fails(Run(AgentCommandTypes.QueryInvoices, null, 99), "COMPANY_NOT_CONFIGURED");
            // Run serializes this to a JSON string literal, which is valid JSON but not the
            // expected object.
            Fails(Run(AgentCommandTypes.QueryInvoices, "not json"), "INVALID_PAYLOAD");
        }
    }
}

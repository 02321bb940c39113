/*
 * Checks the accounting script helpers against literal SQL. ValidateScript accepts or rejects a
 * script for an object type byte and expected name (in the data, 0 and 1 go with views, 2 with a
 * table, 3 with a procedure). The Build methods reduce a sent script to one statement with a
 * rewritten header, and ComputeCanonicalHash must stay the same under cosmetic changes only.
 */
using System;
using TorriTec.AccountingSync.Contracts;
using Xunit;

namespace TorleLix.Tests
{
    public class ScriptToolsTests
    {
        private const string View = "CREATE VIEW [dbo].[TorriTecInvoiceView] AS SELECT 1 AS InvoiceId";

        /// <summary>
        /// Accepted forms include ALTER and CREATE OR ALTER, a spaced dotted name, an unbracketed
        /// name and a table name followed directly by its column list; DROP inside a line comment
        /// and UPDATE or EXEC inside a procedure body do not cause rejection.
        /// </summary>
        [Theory]
        [InlineData((byte)1, "TorriTecInvoiceView", View)]
        [InlineData((byte)0, "TorriTecInvoiceViewReturn", "-- header\nALTER VIEW dbo . TorriTecInvoiceViewReturn AS SELECT 1 AS x -- DROP in a comment")]
        [InlineData((byte)3, "TorriTecUpdateData", "CREATE OR ALTER PROCEDURE [dbo].[TorriTecUpdateData] AS BEGIN UPDATE t SET a = 1; EXEC x; END")]
        [InlineData((byte)2, "TorriTecInvoiceLog", "CREATE TABLE [dbo].[TorriTecInvoiceLog] (id INT)")]
        [InlineData((byte)2, "TorriTecInvoiceLog", "CREATE TABLE [dbo].[TorriTecInvoiceLog](id INT)")]
        public void AcceptedScripts(byte type, string name, string sql)
        {
            AccountingScriptTools.ValidateScript(type, name, sql);
        }

        /// <summary>
        /// Rejected: a blank script, a name that differs only in case, a script for another object
        /// whose name starts with the expected one, and a second statement with DROP or DELETE.
        /// </summary>
        [Theory]
        [InlineData((byte)1, "TorriTecInvoiceView", "  ")]
        [InlineData((byte)1, "torritecinvoiceview", View)]
        [InlineData((byte)1, "TorriTecInvoiceView", "CREATE VIEW [dbo].[TorriTecInvoiceViewReturn] AS SELECT 1")]
        [InlineData((byte)1, "TorriTecInvoiceView", View + "; DROP TABLE x")]
        [InlineData((byte)1, "TorriTecInvoiceView", View + "; DELETE FROM x")]
        public void RejectedScripts(byte type, string name, string sql)
        {
            Assert.Throws<InvalidOperationException>(() => AccountingScriptTools.ValidateScript(type, name, sql));
        }

        [Fact]
        public void ExecutableScriptsKeepTheBodyUpToTheFirstGo()
        {
            // Worked: only the batch holding the CREATE OR ALTER VIEW is kept, dropping the SET
            // line before it and the SELECT 2 after the next GO; with false the verb becomes
            // CREATE, the name gains [dbo] brackets and line breaks become single spaces.
            var sent = "SET ANSI_NULLS ON\nGO\nCREATE OR ALTER VIEW dbo.[TorriTecInvoiceView]\nAS SELECT 1 AS InvoiceId\nGO\nSELECT 2";
            Assert.Equal("CREATE VIEW [dbo].[TorriTecInvoiceView] AS SELECT 1 AS InvoiceId",
                AccountingScriptTools.BuildExecutableViewScript(sent, "TorriTecInvoiceView", false));
            // With true the verb becomes ALTER.
            Assert.Equal("ALTER PROCEDURE [dbo].[TorriTecUpdateData] AS BEGIN UPDATE t SET a = 1 END",
                AccountingScriptTools.BuildExecutableProcedureScript("CREATE PROCEDURE TorriTecUpdateData AS BEGIN UPDATE t SET a = 1 END", "TorriTecUpdateData", true));
            // A second statement after the view, or a view handed to the procedure builder, must
            // throw.
            Assert.Throws<InvalidOperationException>(() =>
                AccountingScriptTools.BuildExecutableViewScript(View + "; CREATE TABLE t (a INT)", "TorriTecInvoiceView", false));
            Assert.Throws<InvalidOperationException>(() =>
                AccountingScriptTools.BuildExecutableProcedureScript(View, "TorriTecUpdateData", false));
        }

        [Fact]
        public void CanonicalHashIgnoresVerbBracketsCommentsAndSpacing()
        {
            // The hash is 64 characters; comments, verb, brackets, case, line breaks and spacing
            // leave it unchanged, while an added column changes it.
            var hash = AccountingScriptTools.ComputeCanonicalHash(View, 1);
            Assert.Equal(64, hash.Length);
            Assert.Equal(hash, AccountingScriptTools.ComputeCanonicalHash("/* v2 */ ALTER   VIEW dbo.TorriTecInvoiceView\r\n AS  select 1 as invoiceid -- note", 1));
            Assert.NotEqual(hash, AccountingScriptTools.ComputeCanonicalHash(View + " , 2 AS x", 1));
        }
    }
}

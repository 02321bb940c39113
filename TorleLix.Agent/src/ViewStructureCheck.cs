/*
 * RunAsync opens one SQL connection and, for each requested kind, adds a ViewCheckReport, checks
 * that the view exists, and lets SampleAsync read up to sampleRows rows over that same connection.
 * SampleAsync compares the reader's columns with AccountingViewExpectations. While streaming the
 * rows, it gathers per-column NULL counts, the first value that fails conversion and any repeated
 * row keys, then writes all findings after the last row. Converts applies Convert.ChangeType to
 * the property's underlying type to decide whether a value fits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;

namespace TorleLix.Agent
{
    /// <summary>
    /// Checks each invoice view against its row contract: that it exists and can be read, that its columns are
    /// there, and, over a sample of rows, that values convert the way the agent reads them, that required columns
    /// hold no NULL and that the row key does not repeat. Severity 1 must be fixed, 2 is a warning.
    /// </summary>
    internal sealed class ViewStructureCheck
    {
        private readonly string _connectionString;

        public ViewStructureCheck(string connectionString)
        {
            _connectionString = connectionString;
        }

        public async Task<CheckViewsResult> RunAsync(CheckViewsPayload payload)
        {
            var result = new CheckViewsResult { checkedAtUtc = DateTime.UtcNow };
            // A missing or empty kinds list means both kinds 1 and 2.
            var kinds = payload.kinds != null && payload.kinds.Count > 0 ? payload.kinds : new List<byte> { 1, 2 };
            // A zero or negative sample size falls back to 500 rows.
            var sampleRows = payload.sampleRows <= 0 ? 500 : payload.sampleRows;
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Distinct keeps a kind listed twice from producing two reports.
                foreach (var kind in kinds.Distinct())
                {
                    var report = new ViewCheckReport
                    {
                        kind = kind,
                        kindTitle = AccountingViewExpectations.KindTitle(kind),
                        viewName = AccountingViewExpectations.ViewName(kind)
                    };
                    // The report is added before any check, so a missing or unreadable view still
                    // appears in the result with its finding.
                    result.views.Add(report);
                    report.exists = await AccountingDatabase.ObjectExistsAsync(connection, report.viewName, "V").ConfigureAwait(false);
                    if (!report.exists)
                    {
                        report.findings.Add(Finding(1, null, "View وجود ندارد", "View " + report.viewName + " در پایگاه داده ساخته نشده است."));
                        // A missing view gets one severity-1 finding and no column checks.
                        continue;
                    }
                    try
                    {
                        await SampleAsync(connection, kind, sampleRows, report).ConfigureAwait(false);
                    }
                    catch (SqlException exception)
                    {
                        // Only SQL errors become an unreadable finding; any other exception ends
                        // the whole run.
                        report.findings.Add(Finding(1, null, "View قابل خواندن نیست", AccountingDatabase.DescribeSqlError(exception)));
                    }
                }
            }
            return result;
        }

        private static async Task SampleAsync(SqlConnection connection, byte kind, int sampleRows, ViewCheckReport report)
        {
            // Row properties keyed by name, case-insensitively, give the type each column's values
            // must convert to.
            var properties = AccountingViewExpectations.RowType(kind).GetProperties()
                .ToDictionary(x => x.Name, x => x, StringComparer.OrdinalIgnoreCase);
            var rowKey = AccountingViewExpectations.RowKey(kind);
            // The view name comes from the expectations and is placed inside brackets; only the
            // row count is a parameter.
            using (var command = new SqlCommand("SELECT TOP (@take) * FROM [dbo].[" + report.viewName + "]", connection))
            {
                command.Parameters.Add("@take", SqlDbType.Int).Value = sampleRows;
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    // Set only once the reader opens, so a failing SELECT leaves readable false.
                    report.readable = true;
                    report.columnCount = reader.FieldCount;
                    // The first column of a name wins, as when the agent maps rows.
                    var ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (var index = 0; index < reader.FieldCount; index++)
                        if (!ordinals.ContainsKey(reader.GetName(index))) ordinals.Add(reader.GetName(index), index);
                    var present = new List<ExpectedViewColumn>();
                    foreach (var column in AccountingViewExpectations.Columns(kind))
                    {
                        // A missing required column is severity 1 and a missing optional one
                        // severity 2; missing columns are left out of the row checks.
                        if (ordinals.ContainsKey(column.name)) present.Add(column);
                        else report.findings.Add(Finding(column.required ? (byte)1 : (byte)2, column.name, "ستون وجود ندارد",
                            "ستون " + column.name + (column.required ? " (الزامی)" : string.Empty) + " در View نیست."));
                    }
                    var nulls = new Dictionary<string, long>();
                    var unconvertible = new Dictionary<string, string>();
                    var keys = new HashSet<string>(StringComparer.Ordinal);
                    var repeatedKeys = new List<string>();
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        report.sampledRows++;
                        foreach (var column in present)
                        {
                            var ordinal = ordinals[column.name];
                            if (reader.IsDBNull(ordinal))
                            {
                                // NULLs are counted only in required columns. A NULL value also
                                // skips the conversion and key checks, so NULL keys never count as
                                // repeats.
                                if (column.required) nulls[column.name] = (nulls.TryGetValue(column.name, out var count) ? count : 0) + 1;
                                continue;
                            }
                            var value = reader.GetValue(ordinal);
                            // Only the first failing value per column is kept for the report.
                            if (!unconvertible.ContainsKey(column.name) && !Converts(value, properties[column.name].PropertyType))
                                unconvertible.Add(column.name, Convert.ToString(value, CultureInfo.InvariantCulture));
                            if (string.Equals(column.name, rowKey, StringComparison.OrdinalIgnoreCase))
                            {
                                var key = Convert.ToString(value, CultureInfo.InvariantCulture);
                                // At most ten repeats are listed, and a key seen three times is
                                // listed twice: keys A, B, A, A give A, A.
                                if (!keys.Add(key) && repeatedKeys.Count < 10) repeatedKeys.Add(key);
                            }
                        }
                    }
                    // Findings are written in a fixed order, all severity 1: conversion failures,
                    // then NULL counts, then repeated keys.
                    foreach (var item in unconvertible)
                        report.findings.Add(Finding(1, item.Key, "مقدار ستون قابل تبدیل نیست",
                            "مقدار «" + item.Value + "» در ستون " + item.Key + " به نوع " + Underlying(properties[item.Key].PropertyType).Name + " تبدیل نمی‌شود."));
                    foreach (var item in nulls)
                        report.findings.Add(Finding(1, item.Key, "NULL در ستون الزامی", item.Value + " ردیف در ستون الزامی " + item.Key + " مقدار NULL دارد."));
                    if (repeatedKeys.Count > 0)
                        report.findings.Add(Finding(1, rowKey, "شناسه ردیف تکراری است",
                            "مقدارهای تکراری " + rowKey + ": " + string.Join("، ", repeatedKeys)));
                }
            }
        }

        /// <summary>The same conversion the agent applies when it maps a row.</summary>
        private static bool Converts(object value, Type propertyType)
        {
            var target = Underlying(propertyType);
            // A value already of the target type passes at once. An Int32 value for a long?
            // property is not an Int64, so ChangeType decides, and it succeeds.
            if (target.IsInstanceOfType(value)) return true;
            try
            {
                // For example, a string such as abc for a decimal property throws FormatException
                // here and counts as not convertible.
                Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is InvalidCastException || exception is FormatException || exception is OverflowException)
            {
                // Only these three exception types mean not convertible; any other exception
                // propagates.
                return false;
            }
        }

        /// <summary>
        /// Nullable&lt;T&gt; is checked as T, which leaves NULLs to the IsDBNull branch.
        /// </summary>
        private static Type Underlying(Type type) => Nullable.GetUnderlyingType(type) ?? type;

        private static ViewCheckFinding Finding(byte severity, string column, string title, string detail) =>
            new ViewCheckFinding { severity = severity, column = column, title = title, detail = detail };
    }
}

/*
 * Checks and rewrites SQL definitions of views, log tables and procedures, and fingerprints
 * definitions so two copies can be compared. A script type byte picks the object kind throughout:
 * 0 and 1 mean a view, 2 a log table, and other values a procedure, each kind with its own list of
 * allowed names. ValidateScript screens a script by allowed name, expected header and forbidden
 * keywords. The Build methods keep only the body after the matched header, up to the first GO
 * line, and put a fixed CREATE or ALTER header in front of it. CanonicalizeDefinition reduces a
 * definition to a normalized lowercase form, and ComputeCanonicalHash hashes that form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorriTec.AccountingSync.Contracts
{
    public static class AccountingScriptTools
    {
        private static readonly Regex CommentPattern = new Regex(
            "--.*?$|/\\*.*?\\*/", RegexOptions.Compiled | RegexOptions.Multiline | RegexOptions.Singleline);
        /// <summary>
        /// Matches a whole line holding only GO in any case, with optional surrounding whitespace
        /// and an optional trailing -- comment; lines such as GOTO or GO 5 are not separators here.
        /// </summary>
        private static readonly Regex BatchSeparatorPattern = new Regex(
            "^\\s*GO\\s*(?:--.*)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex WhitespacePattern = new Regex("\\s+", RegexOptions.Compiled);
        /// <summary>
        /// Allowed names for script type 1, which NormalizeScriptType also gives for 0; the checks
        /// compare them case-sensitively.
        /// </summary>
        public static readonly string[] AllowedViewNames = new[]
        {
            "TorriTecInvoiceView",
            "TorriTecInvoiceViewReturn",
            "TorriTecInvoiceViewExport"
        };
        /// <summary>
        /// Allowed names for script type 2.
        /// </summary>
        public static readonly string[] AllowedLogTableNames = new[]
        {
            "TorriTecInvoiceLog",
            "TorriTecInvoiceReturnLog",
            "TorriTecInvoiceExportLog"
        };
        /// <summary>
        /// Allowed names for every other script type, 3 and above.
        /// </summary>
        public static readonly string[] AllowedProcedureNames = new[]
        {
            "TorriTecUpdateData"
        };

        /// <summary>
        /// Turns 0 into 1 so an unset type is handled as a view; every other value is returned
        /// unchanged.
        /// </summary>
        public static byte NormalizeScriptType(byte scriptType)
        {
            return scriptType == 0 ? (byte)1 : scriptType;
        }

        public static bool IsAllowedObjectName(string objectName, byte scriptType)
        {
            var type = NormalizeScriptType(scriptType);
            // Ordinal comparison makes the check case-sensitive, so torritecinvoiceview is
            // rejected. A null name matches no entry and gives false.
            return (type == 1 ? AllowedViewNames :
                type == 2 ? AllowedLogTableNames :
                AllowedProcedureNames).Contains(objectName, StringComparer.Ordinal);
        }

        public static void EnsureExpectedObjectName(string objectName, byte scriptType)
        {
            // Throws InvalidOperationException with a fixed message when the name is not on the
            // list for the type.
            if (!IsAllowedObjectName(objectName, scriptType))
                throw new InvalidOperationException("نام شیء دریافتی پایگاه داده مجاز نیست.");
        }

        /// <summary>
        /// Allows letters, digits, underscore, dots and square brackets only, so
        /// "[dbo].[TorriTecUpdateData]" passes while spaces, quotes and semicolons fail.
        /// </summary>
        public static bool IsSafeProcedureName(string procedureName)
        {
            if (string.IsNullOrWhiteSpace(procedureName)) return false;
            foreach (var ch in procedureName)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != '[' && ch != ']')
                    return false;
            }
            return true;
        }

        public static string StripComments(string sql)
        {
            return CommentPattern.Replace(sql ?? string.Empty, " ");
        }

        public static IEnumerable<string> SplitBatches(string sql)
        {
            // Splitting drops the GO lines. Trimming and dropping empty pieces means leading,
            // trailing or repeated GO lines yield no empty batches.
            return BatchSeparatorPattern.Split(sql ?? string.Empty)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0);
        }

        public static string BuildQualifiedObjectPattern(string objectName)
        {
            // Regex.Escape makes any dot or bracket in the name literal, and null gives an empty
            // name.
            var escapedName = Regex.Escape(objectName ?? string.Empty);
            // Accepts Name, [Name], dbo.Name or [dbo].[Name] with spaces around the dot; the
            // lookahead needs whitespace, an opening parenthesis or the end next, so a longer name
            // such as TorriTecInvoiceViewReturn never matches as TorriTecInvoiceView.
            return "(?:(?:\\[dbo\\]|dbo)\\s*\\.\\s*)?(?:\\[" + escapedName + "\\]|" + escapedName + ")(?=[\\s(]|$)";
        }

        public static void ValidateScript(byte scriptType, string objectName, string sqlScript)
        {
            // The steps run in order, and the first failure throws InvalidOperationException:
            // empty script, name not allowed for the type, expected header missing, then forbidden
            // keywords.
            if (string.IsNullOrWhiteSpace(sqlScript))
                throw new InvalidOperationException("اسکریپت پایگاه داده از سرور دریافت نشده است.");
            var normalizedType = NormalizeScriptType(scriptType);
            EnsureExpectedObjectName(objectName, normalizedType);
            // Type 2 must contain CREATE TABLE. Type 1 accepts CREATE, CREATE OR ALTER or ALTER
            // VIEW, and other types accept the same three forms for PROCEDURE.
            var expectedText = normalizedType == 2
                ? @"\bCREATE\s+TABLE"
                : normalizedType == 1
                    ? @"\b(?:CREATE\s+(?:OR\s+ALTER\s+)?|ALTER\s+)VIEW"
                    : @"\b(?:CREATE\s+(?:OR\s+ALTER\s+)?|ALTER\s+)PROCEDURE";
            // The header is searched in the raw script and case-insensitively, so create view dbo
            // . [TorriTecInvoiceView] as passes for a type 1 script with that name.
            if (!Regex.IsMatch(sqlScript, expectedText + @"\s+" + BuildQualifiedObjectPattern(objectName),
                RegexOptions.IgnoreCase))
                throw new InvalidOperationException("تعریف شیء استاندارد در اسکریپت دریافتی پیدا نشد.");
            var noComments = StripComments(sqlScript);
            // These keywords are rejected for every type; the \b boundaries keep a column name
            // such as DropDate from matching.
            if (Regex.IsMatch(noComments, @"\b(?:DROP|TRUNCATE|GRANT|REVOKE|DENY)\b", RegexOptions.IgnoreCase))
                throw new InvalidOperationException("اسکریپت دریافتی شامل دستور غیرمجاز است.");
            // Only type 3 may contain INSERT, UPDATE, DELETE, MERGE or EXEC; any other type is
            // refused them, while a column such as LastUpdate still passes.
            if (normalizedType != 3 &&
                Regex.IsMatch(noComments, @"\b(?:INSERT|UPDATE|DELETE|MERGE|EXEC(?:UTE)?)\b", RegexOptions.IgnoreCase))
                throw new InvalidOperationException("اسکریپت View یا جدول لاگ شامل تغییر داده غیرمجاز است.");
        }

        public static string BuildExecutableViewScript(string sql, string viewName, bool exists)
        {
            // The view builder screens the whole comment-free text with a wider list than
            // ValidateScript, which also rules out CREATE TABLE and ALTER TABLE. The name must be
            // one of the view names.
            EnsureExpectedObjectName(viewName, 1);
            var noComments = StripComments(sql);
            if (Regex.IsMatch(noComments, @"\b(?:DROP|TRUNCATE|INSERT|UPDATE|DELETE|MERGE|EXEC(?:UTE)?|CREATE\s+TABLE|ALTER\s+TABLE|GRANT|REVOKE|DENY)\b",
                RegexOptions.IgnoreCase))
                throw new InvalidOperationException("اسکریپت View شامل دستور غیرمجاز است.");
            // The header is looked for with each comment blanked to spaces of its length, so a
            // header inside a comment is skipped and the index still fits the sent script.
            var match = Regex.Match(CommentPattern.Replace(sql ?? string.Empty, x => new string(' ', x.Length)),
                @"\b(?:CREATE\s+(?:OR\s+ALTER\s+)?|ALTER\s+)VIEW\s+" + BuildQualifiedObjectPattern(viewName),
                RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new InvalidOperationException("تعریف View استاندارد در اسکریپت پیدا نشد.");
            // The body is cut from the original text, so comments inside the body are kept.
            var afterName = (sql ?? string.Empty).Substring(match.Index + match.Length);
            // Only the first batch after the header is kept.
            afterName = BatchSeparatorPattern.Split(afterName)[0].Trim();
            // Example: CREATE OR ALTER VIEW dbo.TorriTecInvoiceView AS SELECT 1, followed by a GO
            // line and more text, with exists true, gives ALTER VIEW [dbo].[TorriTecInvoiceView]
            // AS SELECT 1.
            return (exists ? "ALTER" : "CREATE") + " VIEW [dbo].[" + viewName + "] " + afterName;
        }

        public static string BuildExecutableProcedureScript(string sql, string procedureName, bool exists)
        {
            // Same extraction as the view builder, with PROCEDURE and the procedure list of names;
            // no keyword screen runs in this method.
            EnsureExpectedObjectName(procedureName, 3);
            var match = Regex.Match(CommentPattern.Replace(sql ?? string.Empty, x => new string(' ', x.Length)),
                @"\b(?:CREATE\s+(?:OR\s+ALTER\s+)?|ALTER\s+)PROCEDURE\s+" + BuildQualifiedObjectPattern(procedureName),
                RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new InvalidOperationException("تعریف Procedure استاندارد در اسکریپت پیدا نشد.");
            var afterName = (sql ?? string.Empty).Substring(match.Index + match.Length);
            afterName = BatchSeparatorPattern.Split(afterName)[0].Trim();
            return (exists ? "ALTER" : "CREATE") + " PROCEDURE [dbo].[" + procedureName + "] " + afterName;
        }

        public static string CanonicalizeDefinition(string sql, byte scriptType)
        {
            // Comments go first so a header inside one is not matched.
            var result = StripComments(sql);
            // Type 3 looks for PROCEDURE; every other type, log tables included, looks for VIEW.
            var keyword = NormalizeScriptType(scriptType) == 3 ? "PROCEDURE" : "VIEW";
            var createMatch = Regex.Match(result, @"\b(?:CREATE\s+(?:OR\s+ALTER\s+)?|ALTER\s+)" + keyword + @"\b", RegexOptions.IgnoreCase);
            // Text before the first header, such as SET lines, is dropped; with no header the
            // whole comment-free text is kept. Text after the header, GO lines included, stays.
            if (createMatch.Success) result = result.Substring(createMatch.Index);
            // Whichever header form was used becomes just the keyword, so CREATE, CREATE OR ALTER
            // and ALTER copies canonicalize alike.
            result = Regex.Replace(result, @"^(?:CREATE\s+(?:OR\s+ALTER\s+)?|ALTER\s+)" + keyword,
                keyword, RegexOptions.IgnoreCase);
            // Removing every bracket makes [dbo].[V] equal dbo.V, though V alone still differs
            // from dbo.V.
            result = result.Replace("[", string.Empty).Replace("]", string.Empty);
            // Example: ALTER VIEW [dbo].[V], a line break and AS SELECT  1 ends as view dbo.v as
            // select 1.
            result = WhitespacePattern.Replace(result, " ").Trim().ToLowerInvariant();
            return result;
        }

        public static string ComputeCanonicalHash(string sql, byte scriptType)
        {
            // Scripts that differ only in comments, whitespace, letter case, brackets or header
            // form get the same hash.
            return ComputeSha256(CanonicalizeDefinition(sql, scriptType));
        }

        public static string ComputeSha256(string value)
        {
            using (var sha = SHA256.Create())
            {
                // Null hashes as the empty string; text is encoded as UTF-8.
                var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var item in hash)
                    sb.Append(item.ToString("x2"));
                return sb.ToString();
            }
        }

        public static List<string> ExpectedColumns(byte scriptType, string objectName)
        {
            var type = ResolveContractType(scriptType, objectName);
            // Reflects the public property names of the row class. Log tables, procedures and
            // unknown names give an empty list rather than null.
            return type == null ? new List<string>() : type.GetProperties().Select(x => x.Name).ToList();
        }

        public static Type ResolveContractType(byte scriptType, string objectName)
        {
            // The row class is chosen only by exact, case-sensitive view name; any other name
            // gives null.
            if (objectName == "TorriTecInvoiceView") return typeof(SaleInvoiceViewRow);
            if (objectName == "TorriTecInvoiceViewReturn") return typeof(ReturnInvoiceViewRow);
            if (objectName == "TorriTecInvoiceViewExport") return typeof(ExportInvoiceViewRow);
            return null;
        }
    }
}

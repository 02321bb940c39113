// A stand-in for SQL Server, used only for development and tests: rewrites the T-SQL that the agent and the sample
// scripts send into PostgreSQL (the rules are listed in shared/STANDIN-SQL.md).
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Rewrites one T-SQL batch into PostgreSQL text. It first splits the batch into tokens, keeping
/// whitespace and comments. It then applies one-to-one word rewrites and reshapes CONVERT, OUTPUT
/// and TOP in place on the token list. A CREATE or ALTER of a view or procedure is rebuilt around
/// its header. A batch with top-level IF, BEGIN, RAISERROR or RETURN is wrapped in an anonymous DO
/// block, whose statements Flow converts recursively. Any other batch is joined back as is.
/// </summary>
enum K { Space, Comment, Str, Word, Ident, Num, Var, Sym }

sealed class Tok(K kind, string text)
{
    public K Kind = kind;
    public string Text = text;
    public bool Is(string word) => Kind == K.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    public bool IsSym(string s) => Kind == K.Sym && Text == s;
}

/// <summary>
/// PostgreSQL text; for CREATE VIEW/PROCEDURE also the object whose definition is the batch as sent. Statement is where
/// the statement whose lines match the batch's lines starts (PostgreSQL's error positions count from there).
/// </summary>
sealed record Translation(string Sql, string? DefinitionName, int Statement = 0);

static class TSql
{
    static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "all", "and", "as", "asc", "case", "check", "column", "default", "desc", "do", "end", "from", "group", "in",
        "is", "limit", "not", "null", "offset", "on", "or", "order", "primary", "references", "select", "table", "to",
        "user", "when", "where"
    };
    static readonly HashSet<string> ConditionEnd = new(StringComparer.OrdinalIgnoreCase)
    {
        "BEGIN", "ALTER", "CREATE", "DROP", "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "RAISERROR", "RETURN",
        "SET", "DECLARE", "IF", "PRINT", "EXEC", "EXECUTE"
    };
    static readonly HashSet<string> StatementEnd = new(StringComparer.OrdinalIgnoreCase)
    {
        "IF", "BEGIN", "END", "ELSE", "RAISERROR", "RETURN"
    };

    public static Translation Translate(string batch)
    {
        var t = Tokenize(batch);
        Simple(t);
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].Is("CONVERT")) Convert(t, i);
            else if (t[i].Is("OUTPUT")) Output(t, i);
            else if (t[i].Is("TOP")) Top(t, i);
        }
        int f = Next(t, 0);
        int g = Next(t, f + 1);
        if (g < t.Count && t[g].Is("OR") && (f < t.Count && t[f].Is("CREATE"))) g = Next(t, Next(t, g + 1) + 1);
        if (f < t.Count && (t[f].Is("CREATE") || t[f].Is("ALTER")) && g < t.Count)
        {
            if (t[g].Is("VIEW")) return View(t, g + 1);
            if (t[g].Is("PROCEDURE") || t[g].Is("PROC")) return Procedure(t, g + 1);
        }
        if (HasControlFlow(t))
        {
            var o = new StringBuilder("DO $standin$\nBEGIN\n");
            int i = 0;
            Flow(t, ref i, o, false);
            return new Translation(o.Append("\nEND $standin$").ToString(), null);
        }
        return new Translation(Join(t, 0, t.Count), null);
    }

    /// <summary>A bracketed or quoted T-SQL name as PostgreSQL folds it: lowercase, quoted only when needed.</summary>
    public static string PgName(string name)
    {
        string lower = name.ToLowerInvariant();
        return Regex.IsMatch(lower, "^[a-z_][a-z0-9_]*$") && !Reserved.Contains(lower)
            ? lower
            : "\"" + lower.Replace("\"", "\"\"") + "\"";
    }

    static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        char At(int k) => k < s.Length ? s[k] : '\0';
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                list.Add(new Tok(K.Space, s[start..i]));
            }
            else if (c == '-' && At(i + 1) == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                list.Add(new Tok(K.Comment, s[start..i]));
            }
            else if (c == '/' && At(i + 1) == '*')
            {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? s.Length : e + 2;
                list.Add(new Tok(K.Comment, s[start..i]));
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && At(i + 1) == '\''))
            {
                // N'...' becomes '...': PostgreSQL would read N'' as bpchar.
                if (c != '\'') start = ++i;
                for (i++; i < s.Length; i++)
                    if (s[i] == '\'') { if (At(i + 1) == '\'') i++; else { i++; break; } }
                list.Add(new Tok(K.Str, s[start..i]));
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var name = new StringBuilder();
                for (i++; i < s.Length; i++)
                {
                    if (s[i] == close) { if (At(i + 1) == close) i++; else { i++; break; } }
                    name.Append(s[i]);
                }
                list.Add(new Tok(K.Ident, PgName(name.ToString())));
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$' or '@'); i++) { }
                list.Add(new Tok(c == '@' ? K.Var : K.Word, s[start..i]));
            }
            else if (char.IsDigit(c))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                list.Add(new Tok(K.Num, s[start..i]));
            }
            else list.Add(new Tok(K.Sym, s[i++].ToString()));
        }
        return list;
    }

    static int Next(List<Tok> t, int i)
    {
        while (i < t.Count && t[i].Kind is K.Space or K.Comment) i++;
        return i;
    }

    /// <summary>The index of the parenthesis that closes the one at open.</summary>
    static int Close(List<Tok> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].IsSym("(")) depth++;
            else if (t[i].IsSym(")") && --depth == 0) return i;
        }
        throw new InvalidOperationException("Incorrect syntax: a parenthesis is not closed.");
    }

    /// <summary>Where the statement that holds position i ends: its enclosing ')', a ';' or the batch end.</summary>
    static int End(List<Tok> t, int i)
    {
        for (int depth = 0; i < t.Count; i++)
        {
            if (t[i].IsSym("(")) depth++;
            else if (t[i].IsSym(")") && depth-- == 0) return i;
            else if (t[i].IsSym(";") && depth == 0) return i;
        }
        return t.Count;
    }

    static string Join(List<Tok> t, int from, int to)
    {
        var sb = new StringBuilder();
        for (int i = from; i < to; i++) sb.Append(t[i].Text);
        return sb.ToString();
    }

    static Tok W(string text) => new(K.Sym, text);

    /// <summary>Names, literals, functions and types that map one to one.</summary>
    static void Simple(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Kind == K.Var && x.Text.Equals("@@SERVERNAME", StringComparison.OrdinalIgnoreCase)) t[i] = W("servername()");
            if (x.Kind != K.Word) continue;
            int n = Next(t, i + 1);
            bool call = n < t.Count && t[n].IsSym("(");
            switch (x.Text.ToUpperInvariant())
            {
                // COALESCE takes its result type from all of its arguments, unlike SQL Server's
                // ISNULL, which takes the type of its first argument.
                case "ISNULL" when call: x.Text = "COALESCE"; break;
                // In PostgreSQL, LOCALTIMESTAMP stays fixed at the start of the transaction,
                // unlike SQL Server's GETDATE, which reads the clock for each statement.
                case "GETDATE" when call: t.RemoveRange(i + 1, Close(t, n) - i); t[i] = W("LOCALTIMESTAMP"); break;
                case "NVARCHAR" or "VARCHAR" or "NCHAR":
                    int m = call ? Next(t, n + 1) : 0;
                    if (call && t[m].Is("MAX")) { t.RemoveRange(i + 1, Close(t, n) - i); t[i] = W("text"); }
                    else x.Text = x.Text.ToUpperInvariant() == "NCHAR" ? "char" : "varchar";
                    break;
                case "DATETIME2" or "DATETIME" or "SMALLDATETIME":
                    if (call) t.RemoveRange(i + 1, Close(t, n) - i);
                    t[i] = W("timestamp");
                    break;
                case "BIT": t[i] = W("boolean"); break;
                case "TINYINT": t[i] = W("smallint"); break;
                case "MONEY": t[i] = W("numeric(19,4)"); break;
                // The seed and increment arguments are dropped, so the column numbers from
                // PostgreSQL's default start of 1 in steps of 1. SQL Server instead honours the
                // given seed and increment.
                case "IDENTITY" when call: t.RemoveRange(i + 1, Close(t, n) - i); t[i] = W("GENERATED BY DEFAULT AS IDENTITY"); break;
                case "LIKE" when n < t.Count && t[n].Kind == K.Str: t[n].Text = LikePattern(t[n].Text); break;
                case "SET" when n < t.Count && t[n].Is("NOCOUNT"):
                    int e = Next(t, Next(t, n + 1) + 1);
                    t.RemoveRange(i, (e < t.Count && t[e].IsSym(";") ? e + 1 : Next(t, n + 1) + 1) - i);
                    i--;
                    break;
            }
        }
    }

    /// <summary>T-SQL's one-character classes ([[], [%], [_]) become that character, escaped for PostgreSQL.</summary>
    static string LikePattern(string literal)
    {
        string s = literal[1..^1];
        var sb = new StringBuilder("'");
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Only one-character classes are rewritten. A range such as [a-c] or a negation such
            // as [^x] passes through, and PostgreSQL's LIKE matches those brackets literally,
            // unlike SQL Server, which reads them as character sets.
            if (c == '[' && i + 2 < s.Length && s[i + 2] == ']')
            {
                c = s[i + 1];
                i += 2;
                if (c is '%' or '_' or '\\') sb.Append('\\');
                sb.Append(c);
            }
            else sb.Append(c == '\\' ? "\\\\" : c.ToString());
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>CONVERT(type, expr) -> CAST(expr AS type).</summary>
    static void Convert(List<Tok> t, int i)
    {
        int open = Next(t, i + 1);
        if (open >= t.Count || !t[open].IsSym("(")) return;
        int close = Close(t, open), comma = -1, depth = 0;
        for (int k = open + 1; k < close && comma < 0; k++)
        {
            if (t[k].IsSym("(")) depth++;
            else if (t[k].IsSym(")")) depth--;
            else if (t[k].IsSym(",") && depth == 0) comma = k;
        }
        if (comma < 0) return;
        int exprEnd = close;
        depth = 0;
        for (int k = comma + 1; k < close; k++)
        {
            if (t[k].IsSym("(")) depth++;
            else if (t[k].IsSym(")")) depth--;
            else if (t[k].IsSym(",") && depth == 0) { exprEnd = k; break; }
        }
        var cast = new List<Tok> { W("CAST(") };
        cast.AddRange(t.GetRange(comma + 1, exprEnd - comma - 1));
        cast.Add(W(" AS "));
        cast.AddRange(t.GetRange(open + 1, comma - open - 1));
        cast.Add(W(")"));
        t.RemoveRange(i, close - i + 1);
        t.InsertRange(i, cast);
    }

    /// <summary>INSERT ... OUTPUT INSERTED.col VALUES (...) -> INSERT ... VALUES (...) RETURNING col.</summary>
    static void Output(List<Tok> t, int i)
    {
        int j = i + 1;
        for (int depth = 0; j < t.Count; j++)
        {
            if (t[j].IsSym("(")) depth++;
            else if (t[j].IsSym(")")) depth--;
            else if (depth == 0 && (t[j].Is("VALUES") || t[j].Is("SELECT") || t[j].Is("DEFAULT"))) break;
        }
        var columns = new List<Tok> { W(" RETURNING ") };
        for (int k = i + 1; k < j; k++)
        {
            if (t[k].Is("INSERTED") && k + 1 < j && t[k + 1].IsSym(".")) k++;
            else columns.Add(t[k]);
        }
        t.RemoveRange(i, j - i);
        t.InsertRange(End(t, i), columns);
    }

    /// <summary>TOP (x) / TOP n -> LIMIT x at the end of the same SELECT.</summary>
    static void Top(List<Tok> t, int i)
    {
        int n = Next(t, i + 1);
        if (n >= t.Count) return;
        int last = t[n].IsSym("(") ? Close(t, n) : n;
        var limit = new List<Tok> { W(" LIMIT ") };
        limit.AddRange(t[n].IsSym("(") ? t.GetRange(n + 1, last - n - 1) : [t[n]]);
        limit.Add(W(" "));
        t.RemoveRange(i, last - i + 1);
        t.InsertRange(End(t, i), limit);
    }

    static bool HasControlFlow(List<Tok> t)
    {
        int depth = 0;
        foreach (var x in t)
        {
            if (x.IsSym("(")) depth++;
            else if (x.IsSym(")")) depth--;
            else if (depth == 0 && (x.Is("IF") || x.Is("RAISERROR") || x.Is("RETURN") || x.Is("BEGIN"))) return true;
        }
        return false;
    }

    /// <summary>The name between VIEW/PROCEDURE and AS, and the index of AS.</summary>
    static (string Name, int As) Header(List<Tok> t, int i)
    {
        int a = i;
        while (a < t.Count && !t[a].Is("AS")) a++;
        if (a >= t.Count) throw new InvalidOperationException("Incorrect syntax near the object name: AS expected.");
        return (Join(t, i, a).Trim(), a);
    }

    /// <summary>CREATE|ALTER VIEW name AS select -> drop the view if it exists, create it, keep the batch text.</summary>
    static Translation View(List<Tok> t, int i)
    {
        var (name, a) = Header(t, i);
        // The body keeps its line breaks, so PostgreSQL's error positions give the batch's line numbers.
        string body = Join(t, a + 1, t.Count).TrimEnd().TrimEnd(';');
        string drop = $"DROP VIEW IF EXISTS {name}; ";
        return new Translation(
            $"{drop}CREATE VIEW {name} AS{body};\nCALL standin.set_definition('V', @standin_name, @standin_definition)",
            name, drop.Length);
    }

    /// <summary>CREATE|ALTER PROCEDURE name AS [BEGIN] body [END] -> a PL/pgSQL procedure, keep the batch text.</summary>
    static Translation Procedure(List<Tok> t, int i)
    {
        var (name, a) = Header(t, i);
        int first = Next(t, a + 1), last = t.Count - 1;
        while (last > first && (t[last].Kind is K.Space or K.Comment || t[last].IsSym(";"))) last--;
        var body = first < t.Count && t[first].Is("BEGIN") && t[last].Is("END")
            ? t.GetRange(first + 1, last - first - 1)
            : t.GetRange(first, t.Count - first);
        var o = new StringBuilder($"CREATE OR REPLACE PROCEDURE {name}() LANGUAGE plpgsql AS $standin$\nBEGIN\n");
        int k = 0;
        Flow(body, ref k, o, false);
        o.Append("\nEND $standin$;\nCALL standin.set_definition('P', @standin_name, @standin_definition)");
        return new Translation(o.ToString(), name);
    }

    /// <summary>T-SQL statements with IF/BEGIN/END/RAISERROR/RETURN -> PL/pgSQL statements.</summary>
    static void Flow(List<Tok> t, ref int i, StringBuilder o, bool inBlock)
    {
        while (true)
        {
            for (; i < t.Count && t[i].Kind is K.Space or K.Comment; i++) o.Append(t[i].Text);
            if (i >= t.Count || (inBlock && t[i].Is("END"))) return;
            var x = t[i];
            if (x.IsSym(";")) i++;
            else if (x.Is("IF"))
            {
                o.Append("IF");
                int depth = 0;
                for (i++; i < t.Count; i++)
                {
                    if (t[i].IsSym("(")) depth++;
                    else if (t[i].IsSym(")")) depth--;
                    else if (depth == 0 && t[i].Kind == K.Word && ConditionEnd.Contains(t[i].Text)) break;
                    o.Append(t[i].Text);
                }
                o.Append(" THEN ");
                if (i < t.Count && t[i].Is("BEGIN")) Block(t, ref i, o);
                else Statement(t, ref i, o);
                o.Append(" END IF;");
            }
            else if (x.Is("BEGIN"))
            {
                o.Append("BEGIN ");
                Block(t, ref i, o);
                o.Append(" END;");
            }
            else if (x.Is("RAISERROR"))
            {
                int open = Next(t, i + 1), close = Close(t, open);
                var args = new List<string> { "" };
                for (int k = open + 1, depth = 0; k < close; k++)
                {
                    if (t[k].IsSym("(")) depth++;
                    else if (t[k].IsSym(")")) depth--;
                    if (t[k].IsSym(",") && depth == 0) args.Add("");
                    else args[^1] += t[k].Text;
                }
                string severity = args.Count > 1 && int.TryParse(args[1].Trim(), out int s) ? s.ToString() : "16";
                // This always raises an exception, unlike SQL Server, where severity 10 or lower
                // only returns a message. The substitution arguments after the state are dropped,
                // so placeholders such as %s stay in the message text, whereas SQL Server fills
                // them in.
                o.Append($"RAISE EXCEPTION USING MESSAGE = {args[0].Trim()}, HINT = 'severity {severity}';");
                i = SkipSemicolon(t, close + 1);
            }
            else if (x.Is("RETURN"))
            {
                o.Append("RETURN;");
                i = SkipSemicolon(t, i + 1);
            }
            else Statement(t, ref i, o);
        }
    }

    /// <summary>BEGIN ... END as the body of an IF or a block; i is at BEGIN and ends after END (and its ';').</summary>
    static void Block(List<Tok> t, ref int i, StringBuilder o)
    {
        i++;
        Flow(t, ref i, o, true);
        if (i >= t.Count) throw new InvalidOperationException("Incorrect syntax: END expected.");
        i = SkipSemicolon(t, i + 1);
    }

    static int SkipSemicolon(List<Tok> t, int i)
    {
        int n = Next(t, i);
        return n < t.Count && t[n].IsSym(";") ? n + 1 : i;
    }

    /// <summary>One plain statement, up to its ';' or the next control-flow word, written with a ';'.</summary>
    static void Statement(List<Tok> t, ref int i, StringBuilder o)
    {
        int depth = 0, cases = 0;
        for (int start = i; i < t.Count; i++)
        {
            var y = t[i];
            if (y.IsSym("(")) depth++;
            else if (y.IsSym(")")) depth--;
            else if (y.Is("CASE")) cases++;
            else if (y.Is("END") && cases > 0) cases--;
            else if (depth == 0 && y.IsSym(";")) { i++; break; }
            else if (depth == 0 && i > start && y.Kind == K.Word && StatementEnd.Contains(y.Text)) break;
            o.Append(y.Text);
        }
        o.Append(';');
    }
}

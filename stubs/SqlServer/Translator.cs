// Part of the SQL Server stand-in: turns the service's T-SQL into PostgreSQL with the meaning it has
// in SQL Server. Only the constructs that the service (and its schema) use are known here.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Tokenizes a T-SQL batch, splits it into statements without needing semicolons, and rewrites each
/// simple statement token by token into PostgreSQL text. It also reports whether the statement
/// returns rows and which tables asked for an exclusive lock. BatchParser consumes the Tokenizer's
/// tokens. Translator then drops hints and the dbo prefix, rewrites functions and TOP, turns UPDATE
/// and DELETE joins into ctid matches, and maps column types. Emit joins the resulting tokens with
/// spaces.
/// </summary>
enum TokenKind { Word, Quoted, String, Number, Symbol, Variable, Raw }

sealed record Token(TokenKind Kind, string Text)
{
    public bool Is(string word) => Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Text == symbol;
    public bool IsName => Kind == TokenKind.Word || Kind == TokenKind.Quoted;
}

abstract record Statement;
sealed record SimpleStatement(List<Token> Tokens) : Statement;
sealed record IfStatement(List<Token> Condition, List<Statement> Then, List<Statement> Else) : Statement;
sealed record BlockStatement(List<Statement> Statements) : Statement;
sealed record SetOptionStatement(string Option, bool On) : Statement;
sealed record ExecStatement(List<Token> Tokens) : Statement;

/// <summary>The outcome of translating one simple statement.</summary>
sealed record Translated(string Sql, bool IsQuery, IReadOnlyList<string> ExclusiveLocks);

static class Tokenizer
{
    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            if (c == '/' && At(sql, i + 1) == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 2;
                continue;
            }
            if ((c == 'N' || c == 'n') && At(sql, i + 1) == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                var text = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= sql.Length) throw new TsqlException(105, "Unclosed quotation mark after the character string '" + text + "'.");
                    if (sql[i] == '\'')
                    {
                        if (At(sql, i + 1) == '\'') { text.Append('\''); i += 2; continue; }
                        i++;
                        break;
                    }
                    text.Append(sql[i++]);
                }
                tokens.Add(new Token(TokenKind.String, text.ToString()));
                continue;
            }
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                // A bracketed name ends at the first ] here, while SQL Server reads ]] inside
                // brackets as one ]. Double quotes always delimit a name here, while SQL Server
                // reads them as a string when QUOTED_IDENTIFIER is OFF.
                int end = sql.IndexOf(close, i + 1);
                if (end < 0) throw new TsqlException(105, "Unclosed quotation mark.");
                tokens.Add(new Token(TokenKind.Quoted, sql.Substring(i + 1, end - i - 1)));
                i = end + 1;
                continue;
            }
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
            {
                int start = i;
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E') && (char.IsDigit(At(sql, i + 1)) || At(sql, i + 1) == '-' || At(sql, i + 1) == '+'))
                {
                    i += 2;
                    while (i < sql.Length && char.IsDigit(sql[i])) i++;
                }
                tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
            {
                int start = i;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                var word = sql.Substring(start, i - start);
                tokens.Add(new Token(c == '@' ? TokenKind.Variable : TokenKind.Word, word));
                continue;
            }
            string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
            if (two is "<>" or "<=" or ">=" or "!=" or "+=" or "-=" or "::")
            {
                tokens.Add(new Token(TokenKind.Symbol, two == "!=" ? "<>" : two));
                i += 2;
                continue;
            }
            tokens.Add(new Token(TokenKind.Symbol, c.ToString()));
            i++;
        }
        return tokens;
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';
}

/// <summary>Splits a batch into statements: T-SQL needs no semicolons, so a statement ends where the next begins.</summary>
sealed class BatchParser
{
    static readonly HashSet<string> StatementWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "DROP", "CREATE", "ALTER", "SET", "IF", "BEGIN", "END", "ELSE",
        "EXEC", "EXECUTE", "DECLARE", "PRINT", "TRUNCATE", "WHILE", "RETURN", "COMMIT", "ROLLBACK", "USE"
    };

    readonly List<Token> tokens;
    int pos;

    BatchParser(List<Token> tokens) { this.tokens = tokens; }

    public static List<Statement> Parse(string sql)
    {
        var parser = new BatchParser(Tokenizer.Tokenize(sql));
        var statements = parser.ParseBlock(topLevel: true);
        return statements;
    }

    Token? Peek(int ahead = 0) => pos + ahead < tokens.Count ? tokens[pos + ahead] : null;

    List<Statement> ParseBlock(bool topLevel)
    {
        var statements = new List<Statement>();
        while (pos < tokens.Count)
        {
            var t = tokens[pos];
            if (t.IsSymbol(";")) { pos++; continue; }
            if (t.Is("END"))
            {
                if (topLevel) throw new TsqlException(156, "Incorrect syntax near the keyword 'END'.");
                return statements;
            }
            statements.Add(ParseStatement());
        }
        if (!topLevel) throw new TsqlException(102, "Incorrect syntax: BEGIN without END.");
        return statements;
    }

    Statement ParseStatement()
    {
        var t = tokens[pos];
        if (t.Is("IF"))
        {
            pos++;
            var condition = ReadUntilStatementStart();
            var then = ParseBody();
            List<Statement> otherwise = new();
            if (Peek()?.Is("ELSE") == true) { pos++; otherwise = ParseBody(); }
            return new IfStatement(condition, then, otherwise);
        }
        if (t.Is("BEGIN") && !(Peek(1)?.Is("TRAN") == true || Peek(1)?.Is("TRANSACTION") == true))
        {
            pos++;
            var block = ParseBlock(topLevel: false);
            pos++; // END
            return new BlockStatement(block);
        }
        if (t.Is("SET") && Peek(1)?.Kind == TokenKind.Word && (Peek(2)?.Is("ON") == true || Peek(2)?.Is("OFF") == true))
        {
            pos += 3;
            return new SetOptionStatement(tokens[pos - 2].Text.ToUpperInvariant(), tokens[pos - 1].Is("ON"));
        }
        if (t.Is("EXEC") || t.Is("EXECUTE"))
        {
            pos++;
            return new ExecStatement(ReadStatement("EXEC"));
        }
        pos++;
        var rest = ReadStatement(t.Text.ToUpperInvariant());
        rest.Insert(0, t);
        return new SimpleStatement(rest);
    }

    List<Statement> ParseBody()
    {
        if (Peek()?.Is("BEGIN") == true && !(Peek(1)?.Is("TRAN") == true || Peek(1)?.Is("TRANSACTION") == true))
        {
            pos++;
            var block = ParseBlock(topLevel: false);
            pos++;
            return block;
        }
        return new List<Statement> { ParseStatement() };
    }

    List<Token> ReadUntilStatementStart()
    {
        var result = new List<Token>();
        int depth = 0;
        while (pos < tokens.Count)
        {
            var t = tokens[pos];
            if (depth == 0 && t.Kind == TokenKind.Word && StatementWords.Contains(t.Text) && result.Count > 0) break;
            if (t.IsSymbol("(")) depth++;
            if (t.IsSymbol(")")) depth--;
            result.Add(t);
            pos++;
        }
        return result;
    }

    /// <summary>Reads the rest of a statement whose first word (already consumed) is <paramref name="kind"/>.</summary>
    List<Token> ReadStatement(string kind)
    {
        var result = new List<Token>();
        int depth = 0, caseDepth = 0;
        bool selectSeen = kind == "SELECT", setSeen = false;
        while (pos < tokens.Count)
        {
            var t = tokens[pos];
            if (depth == 0 && t.IsSymbol(";")) { pos++; break; }
            if (depth == 0 && caseDepth == 0 && t.Kind == TokenKind.Word && StatementWords.Contains(t.Text))
            {
                var word = t.Text.ToUpperInvariant();
                var previous = result.Count > 0 ? result[^1] : null;
                bool continues = word switch
                {
                    "SELECT" => (!selectSeen && kind is "INSERT" or "CREATE" or "ALTER") || previous?.Is("UNION") == true || previous?.Is("ALL") == true
                                || previous?.Is("EXCEPT") == true || previous?.Is("INTERSECT") == true || previous?.Is("AS") == true,
                    "SET" => kind == "UPDATE" && !setSeen,
                    "DELETE" or "UPDATE" => previous?.Is("ON") == true,
                    _ => false
                };
                if (!continues) break;
                if (word == "SELECT") selectSeen = true;
                if (word == "SET") setSeen = true;
            }
            if (t.Is("CASE")) caseDepth++;
            else if (t.Is("END") && caseDepth > 0) caseDepth--;
            if (t.IsSymbol("(")) depth++;
            if (t.IsSymbol(")")) depth--;
            result.Add(t);
            pos++;
        }
        return result;
    }
}

sealed class TsqlException : Exception
{
    public int Number { get; }
    public TsqlException(int number, string message) : base(message) { Number = number; }
}

static class Translator
{
    static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase)
    {
        "NOLOCK", "TABLOCK", "TABLOCKX", "HOLDLOCK", "UPDLOCK", "ROWLOCK", "READPAST", "PAGLOCK", "XLOCK", "NOWAIT",
        "READUNCOMMITTED", "READCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE"
    };

    static readonly HashSet<string> PgReserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "all", "analyse", "analyze", "and", "any", "array", "as", "asc", "asymmetric", "both", "case", "cast", "check",
        "collate", "column", "constraint", "create", "current_catalog", "current_date", "current_role", "current_time",
        "current_timestamp", "current_user", "default", "deferrable", "desc", "distinct", "do", "else", "end", "except",
        "false", "fetch", "for", "foreign", "from", "grant", "group", "having", "in", "initially", "intersect", "into",
        "lateral", "leading", "limit", "localtime", "localtimestamp", "not", "null", "offset", "on", "only", "or",
        "order", "placing", "primary", "references", "returning", "select", "session_user", "some", "symmetric", "table",
        "then", "to", "trailing", "true", "union", "unique", "user", "using", "variadic", "when", "where", "window", "with"
    };

    static readonly HashSet<string> ClauseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "ON", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "JOIN", "WHERE", "GROUP", "ORDER", "HAVING", "UNION",
        "SET", "FROM", "WITH", "AS"
    };

    public static Translated Translate(List<Token> input, Func<string> tranCount)
    {
        var locks = new List<string>();
        var tokens = RemoveHints(input, locks);
        tokens = RewriteFunctions(tokens, tranCount);
        tokens = RewriteTop(tokens);
        string first = tokens.Count > 0 ? tokens[0].Text.ToUpperInvariant() : "";
        bool isQuery = false;
        switch (first)
        {
            case "SELECT":
                var into = FindTopLevel(tokens, 0, "INTO");
                if (into > 0)
                {
                    // SELECT list INTO name FROM ...  ->  CREATE TABLE name AS SELECT list FROM ...
                    var name = ReadName(tokens, into + 1, out var afterName);
                    var rest = new List<Token> { new(TokenKind.Raw, "create table"), Name(name), new(TokenKind.Raw, "as") };
                    rest.AddRange(tokens.Take(into));
                    rest.AddRange(tokens.Skip(afterName));
                    tokens = rest;
                }
                else isQuery = true;
                break;
            case "UPDATE": tokens = RewriteUpdate(tokens); break;
            case "DELETE": tokens = RewriteDelete(tokens); break;
            case "INSERT":
                if (!tokens[1].Is("INTO")) tokens.Insert(1, new Token(TokenKind.Raw, "into"));
                break;
            case "CREATE":
            case "ALTER":
                tokens = RewriteTableDefinition(tokens);
                break;
        }
        return new Translated(Emit(tokens), isQuery, locks);
    }

    /// <summary>Drops table hints such as WITH(NOLOCK); an exclusive table lock is handed back to take it for real.</summary>
    static List<Token> RemoveHints(List<Token> tokens, List<string> locks)
    {
        var result = new List<Token>();
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Is("WITH") && i + 1 < tokens.Count && tokens[i + 1].IsSymbol("("))
            {
                int j = i + 2;
                var hints = new List<Token>();
                while (j < tokens.Count && !tokens[j].IsSymbol(")")) hints.Add(tokens[j++]);
                // Hints other than TABLOCKX and XLOCK are dropped with no effect. NOLOCK therefore
                // never gives dirty reads, and HOLDLOCK, UPDLOCK or SERIALIZABLE take no extra
                // locks as they would in SQL Server.
                if (hints.Count > 0 && hints.All(h => h.IsSymbol(",") || (h.Kind == TokenKind.Word && TableHints.Contains(h.Text))))
                {
                    if (hints.Any(h => h.Is("TABLOCKX") || h.Is("XLOCK")))
                    {
                        int k = result.Count - 1;
                        if (k >= 0 && result[k].IsName && !ClauseWords.Contains(result[k].Text) && k - 1 >= 0 && result[k - 1].IsName
                            && !result[k - 1].Is("FROM") && !result[k - 1].Is("JOIN")) k--;
                        if (k >= 0) locks.Add(result[k].Text.ToLowerInvariant());
                    }
                    i = j;
                    continue;
                }
            }
            // dbo.name and ..name stand for the name in the default schema.
            if ((tokens[i].Is("dbo") || (tokens[i].Kind == TokenKind.Quoted && tokens[i].Text.Equals("dbo", StringComparison.OrdinalIgnoreCase)))
                && i + 1 < tokens.Count && tokens[i + 1].IsSymbol(".")) { i++; continue; }
            result.Add(tokens[i]);
        }
        return result;
    }

    static List<Token> RewriteFunctions(List<Token> tokens, Func<string> tranCount)
    {
        var result = new List<Token>();
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            bool call = i + 1 < tokens.Count && tokens[i + 1].IsSymbol("(") && (i == 0 || !tokens[i - 1].IsSymbol("."));
            // ISNULL becomes coalesce, whose result type follows PostgreSQL's rules across all
            // arguments. SQL Server gives ISNULL the type of its first argument, so ISNULL on a
            // varchar(2) value with 'abc' yields 'ab' there but 'abc' here.
            if (t.Kind == TokenKind.Variable && t.Text.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase))
                result.Add(new Token(TokenKind.Raw, tranCount()));
            else if (call && t.Is("ISNULL"))
                result.Add(new Token(TokenKind.Raw, "coalesce"));
            else if (call && t.Is("GETDATE") && i + 2 < tokens.Count && tokens[i + 2].IsSymbol(")"))
            {
                // PostgreSQL fixes localtimestamp at the start of the current transaction, while
                // SQL Server's GETDATE reads the clock for each statement. Two GETDATE values
                // taken inside one transaction are therefore equal here.
                result.Add(new Token(TokenKind.Raw, "localtimestamp(3)"));
                i += 2;
            }
            else if (call && t.Is("COUNT"))
            {
                int close = MatchParen(tokens, i + 1);
                result.Add(new Token(TokenKind.Raw, "cast(count("));
                result.AddRange(RewriteFunctions(tokens.GetRange(i + 2, close - i - 2), tranCount));
                result.Add(new Token(TokenKind.Raw, ") as int)"));
                i = close;
            }
            else if (call && t.Is("CONVERT"))
            {
                // CONVERT(type, expression [, style])
                int close = MatchParen(tokens, i + 1);
                // Only the type and the expression are used. A third style argument, which SQL
                // Server uses to choose date and number formats, is ignored.
                var args = SplitTopLevel(tokens.GetRange(i + 2, close - i - 2));
                result.AddRange(Cast(RewriteFunctions(args[1], tranCount), args[0]));
                i = close;
            }
            else if (call && t.Is("CAST"))
            {
                int close = MatchParen(tokens, i + 1);
                var inner = tokens.GetRange(i + 2, close - i - 2);
                int asAt = FindTopLevel(inner, 0, "AS");
                result.AddRange(Cast(RewriteFunctions(inner.Take(asAt).ToList(), tranCount), inner.Skip(asAt + 1).ToList()));
                i = close;
            }
            else result.Add(t);
        }
        return result;
    }

    static IEnumerable<Token> Cast(List<Token> expression, List<Token> type)
    {
        string pgType = MapType(type, defaultStringLength: 30);
        var open = pgType == "int" ? "tsql_int(" : "cast(";
        var close = pgType == "int" ? ")" : " as " + pgType + ")";
        yield return new Token(TokenKind.Raw, open);
        foreach (var t in expression) yield return t;
        yield return new Token(TokenKind.Raw, close);
    }

    /// <summary>SQL Server type names to PostgreSQL's.</summary>
    static string MapType(List<Token> type, int defaultStringLength)
    {
        string name = type[0].Text.ToLowerInvariant();
        var args = type.Skip(1).Where(t => t.Kind is TokenKind.Number or TokenKind.Word).Select(t => t.Text.ToLowerInvariant()).ToList();
        string Length() => args.Count == 0 ? "(" + defaultStringLength + ")" : args[0] == "max" ? "" : "(" + args[0] + ")";
        // Ranges and precisions differ from SQL Server here. Tinyint and bit become smallint, so
        // -1 or 300 are stored where SQL Server rejects them, and bit keeps 2 where SQL Server
        // stores 1. Float(24) or less stays double precision where SQL Server gives real. Datetime
        // keeps whole milliseconds instead of steps of about 3 ms, and datetime2 keeps 3
        // fractional digits instead of 7. Sysname takes the default string length instead of
        // nvarchar(128).
        return name switch
        {
            "int" or "integer" => "int",
            "bigint" => "bigint",
            "smallint" or "tinyint" or "bit" => "smallint",
            "decimal" or "numeric" => "numeric(" + (args.Count > 0 ? args[0] : "18") + "," + (args.Count > 1 ? args[1] : "0") + ")",
            "money" or "smallmoney" => "numeric(19,4)",
            "float" => "double precision",
            "real" => "real",
            "datetime" or "datetime2" or "smalldatetime" => "timestamp(3)",
            "date" => "date",
            "time" => "time",
            "nvarchar" or "varchar" or "sysname" => Length() == "" ? "text" : "varchar" + Length(),
            "nchar" or "char" => "char" + (args.Count == 0 ? "(1)" : Length()),
            "ntext" or "text" or "xml" => "text",
            "uniqueidentifier" => "uuid",
            "varbinary" or "binary" or "image" => "bytea",
            _ => throw new TsqlException(2715, "Column, parameter, or variable: Cannot find data type " + type[0].Text + ".")
        };
    }

    /// <summary>SELECT TOP n ... becomes SELECT ... LIMIT n, at the end of that SELECT.</summary>
    static List<Token> RewriteTop(List<Token> tokens)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            if (!tokens[i].Is("SELECT")) continue;
            int top = i + 1;
            if (top < tokens.Count && (tokens[top].Is("DISTINCT") || tokens[top].Is("ALL"))) top++;
            // TOP ... PERCENT and WITH TIES are not recognized. The count moves to LIMIT, but the
            // PERCENT or WITH TIES words stay where they were.
            if (top >= tokens.Count || !tokens[top].Is("TOP")) continue;
            int countEnd = top + 1;
            List<Token> count;
            if (tokens[countEnd].IsSymbol("("))
            {
                int close = MatchParen(tokens, countEnd);
                count = tokens.GetRange(countEnd, close - countEnd + 1);
                countEnd = close + 1;
            }
            else count = new List<Token> { tokens[countEnd++] };
            // The SELECT ends at the parenthesis that encloses it, or with the statement.
            int end = countEnd, depth = 0;
            for (; end < tokens.Count; end++)
            {
                if (tokens[end].IsSymbol("(")) depth++;
                else if (tokens[end].IsSymbol(")")) { if (depth == 0) break; depth--; }
            }
            tokens.Insert(end, new Token(TokenKind.Raw, "limit " + string.Concat(count.Select(c => c.Text))));
            tokens.RemoveRange(top, countEnd - top);
        }
        return tokens;
    }

    /// <summary>
    /// UPDATE alias SET ... FROM t alias JOIN ... WHERE c  ->
    /// UPDATE t AS __t SET ... FROM t alias JOIN ... WHERE __t.ctid = alias.ctid AND (c)
    /// </summary>
    static List<Token> RewriteUpdate(List<Token> tokens)
    {
        int set = FindTopLevel(tokens, 0, "SET");
        int from = FindTopLevel(tokens, set, "FROM");
        int where = FindTopLevel(tokens, Math.Max(from, set), "WHERE");
        var target = ReadName(tokens, 1, out _);
        var assignments = StripAssignmentQualifiers(tokens.GetRange(set + 1, (from > 0 ? from : where > 0 ? where : tokens.Count) - set - 1));
        var result = new List<Token> { new(TokenKind.Raw, "update") };
        if (from < 0)
        {
            result.Add(Name(target));
            result.Add(new Token(TokenKind.Raw, "set"));
            result.AddRange(assignments);
            if (where > 0) result.AddRange(tokens.Skip(where));
            return result;
        }
        var fromClause = tokens.GetRange(from + 1, (where > 0 ? where : tokens.Count) - from - 1);
        var table = FindTable(fromClause, target);
        result.Add(Name(table));
        result.Add(new Token(TokenKind.Raw, "as __t set"));
        result.AddRange(assignments);
        result.Add(new Token(TokenKind.Raw, "from"));
        result.AddRange(fromClause);
        result.AddRange(JoinCondition(target, where > 0 ? tokens.Skip(where + 1).ToList() : null));
        return result;
    }

    /// <summary>DELETE alias FROM t1 x JOIN t2 alias ... -> DELETE FROM t2 AS __t USING t1 x JOIN t2 alias ... WHERE __t.ctid = alias.ctid</summary>
    static List<Token> RewriteDelete(List<Token> tokens)
    {
        int start = tokens.Count > 1 && tokens[1].Is("FROM") ? 2 : 1;
        var target = ReadName(tokens, start, out int afterTarget);
        if (afterTarget >= tokens.Count || !tokens[afterTarget].Is("FROM"))
        {
            var simple = new List<Token> { new(TokenKind.Raw, "delete from") };
            simple.AddRange(tokens.Skip(start));
            return simple;
        }
        int where = FindTopLevel(tokens, afterTarget, "WHERE");
        var fromClause = tokens.GetRange(afterTarget + 1, (where > 0 ? where : tokens.Count) - afterTarget - 1);
        var result = new List<Token> { new(TokenKind.Raw, "delete from"), Name(FindTable(fromClause, target)), new(TokenKind.Raw, "as __t using") };
        result.AddRange(fromClause);
        result.AddRange(JoinCondition(target, where > 0 ? tokens.Skip(where + 1).ToList() : null));
        return result;
    }

    static IEnumerable<Token> JoinCondition(string alias, List<Token>? where)
    {
        yield return new Token(TokenKind.Raw, "where __t.ctid =");
        yield return Name(alias);
        yield return new Token(TokenKind.Raw, ".ctid");
        if (where == null) yield break;
        yield return new Token(TokenKind.Raw, "and (");
        foreach (var t in where) yield return t;
        yield return new Token(TokenKind.Raw, ")");
    }

    /// <summary>The table that <paramref name="alias"/> names in a FROM clause (by its alias, or by its own name).</summary>
    static string FindTable(List<Token> fromClause, string alias)
    {
        int depth = 0;
        for (int i = 0; i < fromClause.Count; i++)
        {
            var t = fromClause[i];
            if (t.IsSymbol("(")) depth++;
            else if (t.IsSymbol(")")) depth--;
            if (depth != 0) continue;
            bool startsReference = i == 0 || fromClause[i - 1].Is("JOIN") || fromClause[i - 1].IsSymbol(",");
            if (!startsReference || !t.IsName) continue;
            var table = ReadName(fromClause, i, out int next);
            if (next < fromClause.Count && fromClause[next].Is("AS")) next++;
            string? tableAlias = next < fromClause.Count && fromClause[next].IsName && !ClauseWords.Contains(fromClause[next].Text) ? fromClause[next].Text : null;
            if (string.Equals(tableAlias ?? table, alias, StringComparison.OrdinalIgnoreCase)) return table;
        }
        throw new TsqlException(4104, "The multi-part identifier \"" + alias + "\" could not be bound.");
    }

    static List<Token> StripAssignmentQualifiers(List<Token> assignments)
    {
        var result = new List<Token>();
        int depth = 0;
        for (int i = 0; i < assignments.Count; i++)
        {
            var t = assignments[i];
            bool startsAssignment = depth == 0 && (i == 0 || assignments[i - 1].IsSymbol(","));
            if (startsAssignment && t.IsName && i + 2 < assignments.Count && assignments[i + 1].IsSymbol(".") && assignments[i + 2].IsName)
            {
                i++;
                continue;
            }
            if (t.IsSymbol("(")) depth++;
            if (t.IsSymbol(")")) depth--;
            result.Add(t);
        }
        return result;
    }

    /// <summary>CREATE TABLE / ALTER TABLE ADD: column types mapped, IDENTITY kept, filegroups dropped.</summary>
    static List<Token> RewriteTableDefinition(List<Token> tokens)
    {
        if (tokens.Count < 2 || !tokens[1].Is("TABLE")) return tokens;
        var result = new List<Token>();
        int i = 0, depth = 0;
        bool alter = tokens[0].Is("ALTER");
        while (i < tokens.Count)
        {
            var t = tokens[i];
            bool columnStart = alter ? (depth == 0 && i > 0 && (tokens[i - 1].Is("ADD") || tokens[i - 1].IsSymbol(",")))
                                     : (depth == 1 && (tokens[i - 1].IsSymbol("(") || tokens[i - 1].IsSymbol(",")));
            if (columnStart && t.IsName && !t.Is("CONSTRAINT") && !t.Is("PRIMARY") && !t.Is("UNIQUE") && i + 1 < tokens.Count && tokens[i + 1].IsName)
            {
                result.Add(t);
                int typeEnd = i + 2;
                if (typeEnd < tokens.Count && tokens[typeEnd].IsSymbol("(")) typeEnd = MatchParen(tokens, typeEnd) + 1;
                result.Add(new Token(TokenKind.Raw, MapType(tokens.GetRange(i + 1, typeEnd - i - 1), 1)));
                i = typeEnd;
                continue;
            }
            if (t.Is("IDENTITY"))
            {
                result.Add(new Token(TokenKind.Raw, "generated by default as identity"));
                i = i + 1 < tokens.Count && tokens[i + 1].IsSymbol("(") ? MatchParen(tokens, i + 1) + 1 : i + 1;
                continue;
            }
            if (t.Is("CLUSTERED") || t.Is("NONCLUSTERED")) { i++; continue; }
            if (depth == 0 && t.Is("ON") && i + 1 < tokens.Count && tokens[i + 1].IsName) { i += 2; continue; }
            if (t.IsSymbol("(")) depth++;
            if (t.IsSymbol(")")) depth--;
            result.Add(t);
            i++;
        }
        return result;
    }

    /// <summary>Reads a possibly dotted name; the last part is the name.</summary>
    static string ReadName(List<Token> tokens, int start, out int next)
    {
        int i = start;
        string name = tokens[i++].Text;
        while (i + 1 < tokens.Count && tokens[i].IsSymbol(".") && tokens[i + 1].IsName) { name = tokens[i + 1].Text; i += 2; }
        next = i;
        return name;
    }

    static Token Name(string name) => new(TokenKind.Quoted, name);

    public static int FindTopLevel(List<Token> tokens, int start, string word)
    {
        int depth = 0;
        for (int i = Math.Max(start, 0); i < tokens.Count; i++)
        {
            if (tokens[i].IsSymbol("(")) depth++;
            else if (tokens[i].IsSymbol(")")) depth--;
            else if (depth == 0 && tokens[i].Is(word)) return i;
        }
        return -1;
    }

    static int MatchParen(List<Token> tokens, int open)
    {
        int depth = 0;
        for (int i = open; i < tokens.Count; i++)
        {
            if (tokens[i].IsSymbol("(")) depth++;
            else if (tokens[i].IsSymbol(")") && --depth == 0) return i;
        }
        throw new TsqlException(102, "Incorrect syntax: missing ')'.");
    }

    static List<List<Token>> SplitTopLevel(List<Token> tokens)
    {
        var parts = new List<List<Token>> { new() };
        int depth = 0;
        foreach (var t in tokens)
        {
            if (t.IsSymbol("(")) depth++;
            if (t.IsSymbol(")")) depth--;
            if (depth == 0 && t.IsSymbol(",")) { parts.Add(new()); continue; }
            parts[^1].Add(t);
        }
        return parts;
    }

    public static string Emit(IEnumerable<Token> tokens)
    {
        var sb = new StringBuilder();
        Token? previous = null;
        foreach (var t in tokens)
        {
            bool glue = previous != null && (t.IsSymbol(".") || previous.IsSymbol(".") || (t.IsSymbol("(") && previous.Kind is TokenKind.Word or TokenKind.Raw));
            if (sb.Length > 0 && !glue) sb.Append(' ');
            sb.Append(t.Kind switch
            {
                TokenKind.Word => t.Text.ToLowerInvariant(),
                TokenKind.Quoted => Identifier(t.Text),
                TokenKind.String => "'" + t.Text.Replace("'", "''") + "'",
                TokenKind.Variable => throw new TsqlException(137, "Must declare the scalar variable \"" + t.Text + "\"."),
                _ => t.Text
            });
            previous = t;
        }
        return sb.ToString();
    }

    public static string Identifier(string name)
    {
        var lower = name.ToLowerInvariant();
        bool plain = lower.Length > 0 && (char.IsLetter(lower[0]) || lower[0] == '_') && lower.All(c => char.IsLetterOrDigit(c) || c == '_');
        return plain && !PgReserved.Contains(lower) ? lower : "\"" + lower.Replace("\"", "\"\"") + "\"";
    }
}

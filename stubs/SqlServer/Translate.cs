// A stand-in for SQL Server (stubs/SqlServer): T-SQL tokens, and their translation to SQLite where the two differ.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Turns T-SQL text into SQLite text in two stages. Lexer.Lex splits a string into typed tokens:
/// names, quoted names, strings, numbers, @ variables, symbols and raw text. Translator.Sql first
/// strips database and schema prefixes and swaps system views for queries over sqlite_master. It
/// then rewrites functions, @@ globals, TOP and OFFSET/FETCH, translating each parenthesised group
/// on its own. Last, + next to text becomes ||, and string literals compared with bit or date
/// columns are converted using the session's column types.
/// </summary>
enum T { Word, QWord, Str, Num, Var, Sym, Raw }

readonly record struct Tok(T K, string S)
{
    public string U => S.ToUpperInvariant();
    public bool Is(string w) => K == T.Word && string.Equals(S, w, StringComparison.OrdinalIgnoreCase);
    public bool Is(char c) => K == T.Sym && S.Length == 1 && S[0] == c;
    public bool IsName => K is T.Word or T.QWord;
    public override string ToString() => K switch
    {
        T.QWord => "\"" + S.Replace("\"", "\"\"") + "\"",
        T.Var => S.ToLowerInvariant(),
        _ => S,
    };
}

static class Lexer
{
    public static List<Tok> Lex(string s)
    {
        var o = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
            int st = i;
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; st = i; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
                while (i < n && !(s[i] == close && !(i + 1 < n && s[i + 1] == close))) { if (s[i] == close) i++; sb.Append(s[i++]); }
                if (i >= n) throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.", 15);
                i++;
                o.Add(c == '\'' ? new Tok(T.Str, "'" + sb.ToString().Replace("'", "''") + "'") : new Tok(T.QWord, sb.ToString()));
                continue;
            }
            if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++;
                o.Add(new Tok(T.Raw, "X'" + s[(st + 2)..i] + (((i - st) % 2 == 1) ? "0" : "") + "'")); continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < n && (s[i] == '+' || s[i] == '-')) i++; while (i < n && char.IsDigit(s[i])) i++; }
                o.Add(new Tok(T.Num, s[st..i])); continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                i++; while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '@' or '$')) i++;
                o.Add(new Tok(c == '@' ? T.Var : T.Word, s[st..i])); continue;
            }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<>" or "!=" or "<=" or ">=" or "||" or "!<" or "!>" or "+=" or "-=") { o.Add(new Tok(T.Sym, two)); i += 2; continue; }
            o.Add(new Tok(T.Sym, c.ToString())); i++;
        }
        return o;
    }

    public static string Emit(IEnumerable<Tok> ts) => string.Join(" ", ts);

    /// <summary>Index of the parenthesis that closes the one at i.</summary>
    public static int Close(IList<Tok> s, int i)
    {
        for (int d = 0; i < s.Count; i++)
        {
            if (s[i].Is('(')) d++;
            else if (s[i].Is(')') && --d == 0) return i;
        }
        throw new SqlError(102, "Incorrect syntax near '('.", 15);
    }

    /// <summary>Splits tokens at commas outside parentheses.</summary>
    public static List<List<Tok>> SplitCommas(IList<Tok> s, int from, int to)
    {
        var r = new List<List<Tok>> { new() };
        for (int i = from, d = 0; i < to; i++)
        {
            if (s[i].Is('(')) d++; else if (s[i].Is(')')) d--;
            if (d == 0 && s[i].Is(',')) r.Add(new()); else r[^1].Add(s[i]);
        }
        return r;
    }

    public static List<Tok> Sub(IList<Tok> s, int from, int to) => s.Skip(from).Take(to - from).ToList();
}

/// <summary>Translates the tokens of one T-SQL statement (or expression) into SQLite text.</summary>
sealed class Translator(Session ses)
{
    const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", UtcNow = "strftime('%Y-%m-%d %H:%M:%f','now')";
    const string UserObjects = "sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!'";
    static readonly HashSet<string> TextFunctions = new(StringComparer.OrdinalIgnoreCase) { "ltrim", "rtrim", "upper", "lower", "replace", "substr", "tsql_left", "tsql_right", "concat", "char", "nchar", "trim", "tsql_str", "replicate", "space", "reverse", "stuff", "format", "quotename", "db_name" };
    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase) { "NOLOCK", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "TABLOCK", "TABLOCKX", "READUNCOMMITTED", "READCOMMITTED", "PAGLOCK", "XLOCK", "NOWAIT", "SERIALIZABLE", "REPEATABLEREAD" };

    public string Sql(IList<Tok> s) => Lexer.Emit(Tx(Names(s)));

    /// <summary>Drops database and schema qualifiers (QC.dbo.T, [dbo].[T], master..T) and puts the system views in place.</summary>
    public List<Tok> Names(IList<Tok> s)
    {
        var o = new List<Tok>();
        for (int i = 0; i < s.Count; i++)
        {
            var t = s[i];
            bool dot1 = i + 1 < s.Count && s[i + 1].Is('.');
            if (t.IsName && dot1 && i + 2 < s.Count && (s[i + 2].Is('.') || (s[i + 2].IsName && i + 3 < s.Count && s[i + 3].Is('.') && s[i + 2].U is "DBO" or "SYS" or "INFORMATION_SCHEMA")) && !(o.Count > 0 && o[^1].Is('.')))
            {
                if (s[i + 2].Is('.')) i++;
                i++; continue; // database qualifier
            }
            if (t.IsName && t.U == "DBO" && dot1 && !(o.Count > 0 && o[^1].Is('.'))) { i++; continue; }
            string sys = null;
            if (t.IsName && dot1 && i + 2 < s.Count && t.U is "SYS" or "INFORMATION_SCHEMA") { sys = t.U + "." + s[i + 2].U; i += 2; }
            else if (t.IsName && t.U is "SYSOBJECTS" or "SYSDATABASES" or "SYSCOLUMNS" && !(o.Count > 0 && o[^1].Is('.'))) sys = "SYS." + t.U[3..];
            if (sys != null) { o.Add(SystemView(sys) is string v ? new Tok(T.Raw, v) : s[i]); continue; }
            o.Add(t);
        }
        return o;
    }

    string SystemView(string name) => name switch
    {
        "INFORMATION_SCHEMA.TABLES" => $"(SELECT {Lit(ses.Db)} AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM {UserObjects})",
        "INFORMATION_SCHEMA.VIEWS" => $"(SELECT {Lit(ses.Db)} AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, sql AS VIEW_DEFINITION FROM sqlite_master WHERE type = 'view')",
        "INFORMATION_SCHEMA.COLUMNS" => $"(SELECT {Lit(ses.Db)} AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, " +
            "CASE WHEN p.\"notnull\" OR p.pk THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, tsql_typename(p.type) AS DATA_TYPE, tsql_charlen(p.type) AS CHARACTER_MAXIMUM_LENGTH FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view'))",
        "SYS.TABLES" or "SYS.VIEWS" or "SYS.OBJECTS" or "SYS.ALL_OBJECTS" =>
            $"(SELECT name, rowid AS object_id, rowid AS id, 1 AS schema_id, 1 AS uid, 0 AS parent_object_id, CASE type WHEN 'view' THEN 'V' ELSE 'U' END AS type, CASE type WHEN 'view' THEN 'V' ELSE 'U' END AS xtype, CASE type WHEN 'view' THEN 'VIEW' ELSE 'USER_TABLE' END AS type_desc FROM {UserObjects}{(name == "SYS.TABLES" ? " AND type = 'table'" : name == "SYS.VIEWS" ? " AND type = 'view'" : "")})",
        "SYS.COLUMNS" or "SYS.ALL_COLUMNS" =>
            "(SELECT m.rowid AS object_id, m.rowid AS id, p.name AS name, p.cid + 1 AS column_id, p.cid + 1 AS colid, tsql_typeid(p.type) AS system_type_id, tsql_typeid(p.type) AS user_type_id, tsql_typeid(p.type) AS xtype, tsql_maxlen(p.type) AS max_length, tsql_maxlen(p.type) AS length, " +
            "CASE WHEN p.\"notnull\" OR p.pk OR tsql_isidentity(p.type) THEN 0 ELSE 1 END AS is_nullable, tsql_isidentity(p.type) AS is_identity, 0 AS is_computed FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view'))",
        "SYS.DATABASES" => "(" + string.Join(" UNION ALL ", Server.Databases().Select((d, i) => $"SELECT {Lit(d)} AS name, {i + 1} AS database_id, {i + 1} AS dbid, 'ONLINE' AS state_desc, {Lit(Server.FileOf(d))} AS filename")) + ")",
        // the data file, and SQLite's rollback journal where SQL Server has its log
        "SYS.DATABASE_FILES" => $"(SELECT 1 AS file_id, 0 AS type, 'ROWS' AS type_desc, {Lit(ses.Db)} AS name, {Lit(Server.FileOf(ses.Db))} AS physical_name, 'ONLINE' AS state_desc " +
            $"UNION ALL SELECT 2, 1, 'LOG', {Lit(ses.Db + "_log")}, {Lit(Server.FileOf(ses.Db) + "-journal")}, 'ONLINE')",
        "SYS.INDEXES" => "(SELECT t.rowid AS object_id, substr(i.name, length(t.name) + 2) AS name, 2 AS type, CASE WHEN i.sql LIKE 'CREATE UNIQUE%' THEN 1 ELSE 0 END AS is_unique FROM sqlite_master i JOIN sqlite_master t ON t.type = 'table' AND t.name = i.tbl_name WHERE i.type = 'index' AND i.sql IS NOT NULL)",
        "SYS.SCHEMAS" => "(SELECT 'dbo' AS name, 1 AS schema_id)",
        _ => null,
    };

    public static string Lit(string s) => s == null ? "NULL" : "'" + s.Replace("'", "''") + "'";

    /// <summary>One level of tokens (the inside of parentheses are translated on their own, so TOP becomes LIMIT at its own level).</summary>
    public List<Tok> Tx(IList<Tok> s)
    {
        var o = new List<Tok>(); List<Tok> limit = null;
        for (int i = 0; i < s.Count; i++)
        {
            var t = s[i];
            bool call = i + 1 < s.Count && s[i + 1].Is('(');
            if (t.Is('('))
            {
                int j = Lexer.Close(s, i);
                var inner = Lexer.Sub(s, i + 1, j);
                // Table hints such as NOLOCK, UPDLOCK or HOLDLOCK are dropped here, with or
                // without WITH, so they have no effect. SQL Server applies these locking hints.
                if (o.Count > 0 && o[^1].Is("WITH") && inner.All(x => Hints.Contains(x.S) || x.Is(','))) { o.RemoveAt(o.Count - 1); i = j; continue; }
                if (inner.Count > 0 && inner.All(x => Hints.Contains(x.S) || x.Is(','))) { i = j; continue; }
                o.Add(t); o.AddRange(Tx(inner)); o.Add(s[j]); i = j; continue;
            }
            if (t.K == T.Var && t.S.StartsWith("@@")) { o.Add(new Tok(T.Raw, Global(t.U))); continue; }
            if (t.K != T.Word) { o.Add(t); continue; }
            if (call)
            {
                int j = Lexer.Close(s, i + 1);
                var args = Lexer.SplitCommas(s, i + 2, j);
                string fn = t.U switch
                {
                    "ISNULL" => "ifnull", "LEN" => "tsql_len", "SUBSTRING" => "substr", "LEFT" => "tsql_left", "RIGHT" => "tsql_right",
                    "NEWID" => "tsql_newid", "STR" => "tsql_str", "SQUARE" => "tsql_square", "POWER" => "pow", "CEILING" => "ceil", _ => null,
                };
                if (fn != null) { o.Add(new Tok(T.Word, fn)); continue; }
                switch (t.U)
                {
                    case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": o.Add(new Tok(T.Raw, Now)); i = j; continue;
                    case "GETUTCDATE": case "SYSUTCDATETIME": o.Add(new Tok(T.Raw, UtcNow)); i = j; continue;
                    case "DB_NAME" when args[0].Count == 0: o.Add(new Tok(T.Str, Lit(ses.Db))); i = j; continue;
                    // Both functions give the session's last identity, and IDENT_CURRENT's table
                    // argument is ignored. In SQL Server, IDENT_CURRENT returns the last identity
                    // of the named table in any session, and SCOPE_IDENTITY is limited to the
                    // current scope.
                    case "SCOPE_IDENTITY": case "IDENT_CURRENT": o.Add(new Tok(T.Raw, Global("@@IDENTITY"))); i = j; continue;
                    case "CONVERT": case "TRY_CONVERT":
                        Fn(o, t.U == "CONVERT" ? "tsql_convert" : "tsql_tryconvert", [new Tok(T.Str, Lit(Lexer.Emit(args[0])))], Tx(args[1]), args.Count > 2 ? Tx(args[2]) : [new Tok(T.Num, "0")]);
                        i = j; continue;
                    case "CAST": case "TRY_CAST":
                        {
                            var a = Lexer.Sub(s, i + 2, j); int k = a.FindLastIndex(x => x.Is("AS"));
                            Fn(o, t.U == "CAST" ? "tsql_convert" : "tsql_tryconvert", [new Tok(T.Str, Lit(Lexer.Emit(a.Skip(k + 1))))], Tx(a.Take(k).ToList()));
                            i = j; continue;
                        }
                    case "DATEADD": case "DATEDIFF": case "DATEPART": case "DATENAME":
                        Fn(o, "tsql_" + t.S.ToLowerInvariant(), args.Skip(1).Select(Tx).Prepend([new Tok(T.Str, Lit(args[0][0].S.ToLowerInvariant()))]).ToArray());
                        i = j; continue;
                    case "YEAR": case "MONTH": case "DAY":
                        Fn(o, "tsql_datepart", [new Tok(T.Str, Lit(t.S.ToLowerInvariant()))], Tx(args[0]));
                        i = j; continue;
                    case "OBJECT_ID":
                        o.Add(new Tok(T.Raw, "(SELECT rowid FROM sqlite_master WHERE type IN ('table','view') AND name = tsql_objname(")); o.AddRange(Tx(args[0]));
                        o.Add(new Tok(T.Raw, ") COLLATE NOCASE" + (args.Count > 1 ? " AND (CASE type WHEN 'view' THEN 'V' ELSE 'U' END) = trim(" + Lexer.Emit(Tx(args[1])) + ")" : "") + ")"));
                        i = j; continue;
                    case "COL_LENGTH":
                        o.Add(new Tok(T.Raw, "(SELECT tsql_maxlen(type) FROM pragma_table_info(tsql_objname(")); o.AddRange(Tx(args[0]));
                        o.Add(new Tok(T.Raw, ")) WHERE name = ")); o.AddRange(Tx(args[1])); o.Add(new Tok(T.Raw, " COLLATE NOCASE)"));
                        i = j; continue;
                }
            }
            switch (t.U)
            {
                case "TOP" when o.Count > 0 && (o[^1].Is("SELECT") || o[^1].Is("DISTINCT") || o[^1].Is("ALL")):
                    {
                        int j = i + 1;
                        List<Tok> n = s[j].Is('(') ? Lexer.Sub(s, j + 1, Lexer.Close(s, j)) : new() { s[j] };
                        j = s[j].Is('(') ? Lexer.Close(s, j) + 1 : j + 1;
                        // With PERCENT, no LIMIT is set and every row comes back, while SQL Server
                        // returns that percentage of the rows.
                        bool percent = j < s.Count && s[j].Is("PERCENT"); if (percent) j++;
                        // WITH TIES is skipped, so rows tied with the last one are not added past
                        // the limit as SQL Server adds them.
                        if (j + 1 < s.Count && s[j].Is("WITH") && s[j + 1].Is("TIES")) j += 2;
                        if (!percent) limit = Tx(n);
                        i = j - 1; continue;
                    }
                case "TOP" when o.Count > 0 && (o[^1].Is("UPDATE") || o[^1].Is("DELETE")):
                    // TOP in UPDATE or DELETE is dropped along with its count, so every matching
                    // row is changed. SQL Server changes at most that many rows.
                    i = s[i + 1].Is('(') ? Lexer.Close(s, i + 1) : i + 1; continue;
                case "OFFSET" when i + 2 < s.Count && s[i + 2].U is "ROW" or "ROWS":
                    {
                        var off = Tx(new[] { s[i + 1] }); int j = i + 3; List<Tok> fetch = new() { new Tok(T.Num, "-1") };
                        if (j + 4 < s.Count && s[j].Is("FETCH")) { fetch = Tx(new[] { s[j + 2] }); j += 5; }
                        o.Add(new Tok(T.Word, "LIMIT")); o.AddRange(fetch); o.Add(new Tok(T.Word, "OFFSET")); o.AddRange(off);
                        i = j - 1; continue;
                    }
            }
            o.Add(t);
        }
        if (limit != null) { o.Add(new Tok(T.Word, "LIMIT")); o.AddRange(limit); }
        Plus(o);
        // a string compared with or set to a bit or datetime column is converted, as SQL Server converts it
        for (int k = 0; k < o.Count; k++)
        {
            if (o[k].K != T.Str) continue;
            if (k >= 2 && Comparison(o[k - 1]) && o[k - 2].IsName) o[k] = Literal(o[k], ses.ColumnType(o[k - 2].S));
            else if (k + 2 < o.Count && Comparison(o[k + 1]) && o[k + 2].IsName && !(k + 3 < o.Count && (o[k + 3].Is('(') || o[k + 3].Is('.'))))
                o[k] = Literal(o[k], ses.ColumnType(o[k + 2].S));
        }
        return o;
    }

    static bool Comparison(Tok t) => t.K == T.Sym && t.S is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=";

    /// <summary>A string literal as the column type takes it: 'True' and 'False' for bit, dates in the form datetime values are kept in.</summary>
    public static Tok Literal(Tok lit, string type)
    {
        if (type == null) return lit;
        string text = lit.S[1..^1].Replace("''", "'").Trim(), b = Types.Split(type).b;
        if (b == "bit" && bool.TryParse(text, out var v)) return new Tok(T.Num, v ? "1" : "0");
        if (b is "datetime" or "datetime2" or "smalldatetime" or "date")
        {
            try { return new Tok(T.Str, Lit((string)Types.Convert2(type, text))); } catch (SqlError) { }
        }
        return lit;
    }

    static void Fn(List<Tok> o, string name, params List<Tok>[] args)
    {
        o.Add(new Tok(T.Word, name)); o.Add(new Tok(T.Sym, "("));
        for (int a = 0; a < args.Length; a++) { if (a > 0) o.Add(new Tok(T.Sym, ",")); o.AddRange(args[a]); }
        o.Add(new Tok(T.Sym, ")"));
    }

    string Global(string name) => name switch
    {
        "@@IDENTITY" => ses.LastIdentity?.ToString() ?? "NULL",
        "@@ROWCOUNT" => ses.LastRowCount.ToString(),
        "@@TRANCOUNT" => ses.TranCount.ToString(),
        "@@ERROR" or "@@FETCH_STATUS" => "0",
        "@@SPID" => ses.Id.ToString(),
        "@@VERSION" => "'Microsoft SQL Server stand-in (SQLite " + SQLitePCL.raw.sqlite3_libversion().utf8_to_string() + ")'",
        "@@SERVERNAME" or "@@SERVICENAME" => "'SQLSTANDIN'",
        _ => throw new SqlError(137, "Must declare the scalar variable \"" + name + "\"."),
    };

    /// <summary>T-SQL's + joins strings: where an operand is text, + becomes ||.</summary>
    void Plus(List<Tok> o)
    {
        for (int k = 1; k < o.Count - 1; k++)
        {
            if (!o[k].Is('+')) continue;
            // a leading or unary plus
            var p = o[k - 1];
            if (p.K == T.Sym && !p.Is(')')) continue;
            if (p.K == T.Word && !IsOperandWord(o, k - 1)) continue;
            int ls = OperandStart(o, k - 1), re = OperandEnd(o, k + 1);
            if (IsText(o, ls, k - 1) || IsText(o, k + 1, re)) o[k] = new Tok(T.Sym, "||");
        }
    }

    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase) { "SELECT", "WHERE", "AND", "OR", "NOT", "ON", "WHEN", "THEN", "ELSE", "SET", "VALUES", "BY", "AS", "LIKE", "IN", "IS", "RETURN", "CASE", "BETWEEN" };
    static bool IsOperandWord(List<Tok> o, int i) => !Keywords.Contains(o[i].S) || o[i].U is "END";

    static int OperandStart(List<Tok> o, int e)
    {
        int i = e;
        if (o[i].Is(')')) { for (int d = 0; i >= 0; i--) { if (o[i].Is(')')) d++; else if (o[i].Is('(') && --d == 0) break; } if (i > 0 && o[i - 1].K == T.Word && !Keywords.Contains(o[i - 1].S)) i--; }
        while (i >= 2 && o[i - 1].Is('.') && o[i - 2].IsName) i -= 2;
        return i;
    }

    static int OperandEnd(List<Tok> o, int i)
    {
        if (i < o.Count - 1 && (o[i].Is('-') || o[i].Is('+'))) i++;
        if (o[i].K == T.Word && i + 1 < o.Count && o[i + 1].Is('(')) i++;
        if (o[i].Is('(')) return Lexer.Close(o, i);
        while (i + 2 < o.Count && o[i + 1].Is('.') && o[i + 2].IsName) i += 2;
        return i;
    }

    bool IsText(List<Tok> o, int s, int e)
    {
        var t = o[s];
        if (s == e)
        {
            return t.K switch
            {
                T.Str => true,
                T.Var => ses.IsTextVar(t.S),
                T.Word or T.QWord => ses.ColumnType(t.S) is string d && Types.IsText(d),
                _ => false,
            };
        }
        if (o[e].IsName) return IsText(o, e, e); // alias.column
        if (t.Is('(')) return o.Skip(s).Take(e - s).Any(x => x.Is("||")) || IsText(o, s + 1, OperandEnd(o, s + 1));
        if (t.K == T.Word && o[s + 1].Is('('))
        {
            if (TextFunctions.Contains(t.S)) return true;
            if (t.S is "tsql_convert" or "tsql_tryconvert") return Types.IsText(o[s + 2].S.Trim('\''));
            if (t.U is "IFNULL" or "COALESCE" or "MAX" or "MIN" or "IIF") return IsText(o, s + 2, OperandEnd(o, s + 2));
        }
        return false;
    }
}

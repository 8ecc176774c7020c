// A stand-in for SQL Server (stubs/SqlServer): runs a T-SQL batch statement by statement (IF/ELSE, BEGIN/END,
// variables, transactions, database-level statements), handing each query to SQLite once translated.
namespace SqlServerStandIn;

sealed partial class Session
{
    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "IF", "ELSE", "BEGIN", "END", "DECLARE", "SET", "EXEC", "EXECUTE", "USE",
        "BACKUP", "RESTORE", "PRINT", "TRUNCATE", "COMMIT", "ROLLBACK", "SAVE", "RETURN", "WHILE", "GO", "RAISERROR", "THROW", "WITH", "MERGE", "GRANT", "DBCC",
    };

    Translator Tr => new(this);

    void Exec(List<Tok> t)
    {
        for (int p = 0; p < t.Count && !returned;) p = t[p].Is(';') ? p + 1 : Stmt(t, p, true);
    }

    /// <summary>Runs (or, when exec is false, only steps over) the statement at p; returns the position after it.</summary>
    int Stmt(List<Tok> t, int p, bool exec)
    {
        var h = t[p];
        if (h.Is("IF"))
        {
            int e = End(t, p + 1, true);
            bool c = exec && Cond(Lexer.Sub(t, p + 1, e));
            p = e < t.Count ? Stmt(t, e, exec && c) : e;
            int q = p; while (q < t.Count && t[q].Is(';')) q++;
            return q < t.Count && t[q].Is("ELSE") ? Stmt(t, q + 1, exec && !c) : p;
        }
        if (h.Is("BEGIN") && p + 1 < t.Count && t[p + 1].Is("TRY"))
        {
            // BEGIN TRY … END TRY BEGIN CATCH … END CATCH: the catch block runs when the try block fails
            int tryEnd = Block(t, p + 2, false); bool failed = false;
            if (exec)
            {
                try { Block(t, p + 2, true); }
                catch (Exception e) when (e is SqlError or Microsoft.Data.Sqlite.SqliteException) { failed = true; }
            }
            p = tryEnd + 2; while (p < t.Count && t[p].Is(';')) p++;
            return p + 1 < t.Count && t[p].Is("BEGIN") && t[p + 1].Is("CATCH") ? Block(t, p + 2, exec && failed) + 2 : p;
        }
        if (h.Is("BEGIN") && !(p + 1 < t.Count && t[p + 1].U is "TRAN" or "TRANSACTION" or "DISTRIBUTED")) return Block(t, p + 1, exec) + 1;
        int end = End(t, p, false);
        if (exec && !returned) Simple(Lexer.Sub(t, p, end));
        return end;
    }

    /// <summary>Runs the statements of a BEGIN … END block; returns the position of its END.</summary>
    int Block(List<Tok> t, int p, bool exec)
    {
        while (p < t.Count && !t[p].Is("END") && !returned) p = t[p].Is(';') ? p + 1 : Stmt(t, p, exec);
        return p;
    }

    /// <summary>Where the statement (or IF condition) that starts at p ends: T-SQL needs no semicolons between statements.</summary>
    static int End(List<Tok> t, int p, bool cond)
    {
        string head = cond ? "" : t[p].U, second = !cond && p + 1 < t.Count ? t[p + 1].U : "";
        int depth = 0, cases = 0; bool select = false, values = false;
        for (int i = cond ? p : p + 1; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Is('(')) depth++;
            else if (x.Is(')')) depth--;
            if (depth > 0 || x.K != T.Word) { if (depth == 0 && x.Is(';')) return i; continue; }
            string u = x.U, prev = t[i - 1].K == T.Word ? t[i - 1].U : "";
            if (u == "CASE") { cases++; continue; }
            if (u == "END" && cases > 0) { cases--; continue; }
            if (u == "ELSE" && cases > 0) continue;
            if (u == "VALUES") values = true;
            if (!Starters.Contains(u)) continue;
            if (cond) return i;
            if (u == "WITH" || prev is "WITH" or "ON" or "UNION" or "ALL" or "EXCEPT" or "INTERSECT") continue;
            if (head == "WITH") { head = u; continue; }
            if (u == "SELECT" && !select && (head == "INSERT" && !values || head is "CREATE" or "ALTER" && second == "VIEW")) { select = true; continue; }
            if (u == "SET" && head is "UPDATE" or "ALTER") continue;
            if (u is "DROP" or "ALTER" && head == "ALTER" || u == "IF" && head is "DROP" or "CREATE" || u is "EXEC" or "EXECUTE" && head == "INSERT") continue;
            return i;
        }
        return t.Count;
    }

    bool Cond(List<Tok> c) => Eval(c) is var v && v is long or double && Convert.ToDouble(v) != 0;

    /// <summary>The value of a T-SQL expression (a condition is 1 or 0, as SQLite gives it).</summary>
    object Eval(List<Tok> e)
    {
        var r = Query("SELECT (" + Tr.Sql(e) + ")").Rows;
        return r.Count > 0 ? r[0][0] : null;
    }

    static string Name(Tok t) => t.S;

    void Simple(List<Tok> s)
    {
        if (schema != null && SchemaVersion() != schemaVersion) schema = null;
        s = Tr.Names(s);
        switch (s[0].U)
        {
            case "SELECT": case "WITH": Select(s); break;
            case "INSERT": case "UPDATE": case "DELETE": case "MERGE": Dml(s); break;
            case "TRUNCATE": Dml(new List<Tok> { new(T.Word, "DELETE"), new(T.Word, "FROM"), s[2] }); break;
            case "CREATE": Create(s); Done(0, -1); break;
            case "ALTER": Alter(s); Done(0, -1); break;
            case "DROP": Drop(s); Done(0, -1); break;
            case "USE": Use(Name(s[1])); Done(0, -1); break;
            case "DECLARE":
                foreach (var d in Lexer.SplitCommas(s, 1, s.Count))
                {
                    int eq = d.FindIndex(x => x.Is('='));
                    var type = Lexer.Emit(eq < 0 ? d.Skip(1) : d.Skip(1).Take(eq - 1));
                    SetVar(d[0].S, eq < 0 ? null : Eval(Lexer.Sub(d, eq + 1, d.Count)), Types.IsText(type.Replace(" ", "")));
                }
                break;
            // Only NOCOUNT is kept. Other SET options such as XACT_ABORT, ANSI_NULLS or
            // IDENTITY_INSERT are accepted with no effect, though SQL Server applies them.
            case "SET":
                if (s[1].K == T.Var && s[2].S is "=" or "+=" or "-=")
                {
                    var v = Eval(Lexer.Sub(s, 3, s.Count));
                    if (s[2].S != "=") v = Eval(Lexer.Lex(s[1].S + (s[2].S == "+=" ? "+" : "-") + "(" + Lexer.Emit(s.Skip(3)) + ")"));
                    SetVar(s[1].S, v, IsTextVar(s[1].S.ToLowerInvariant()) || v is string);
                }
                else if (s[1].Is("NOCOUNT")) nocount = s[2].Is("ON");
                break;
            case "EXEC": case "EXECUTE": Execute(s); break;
            case "BEGIN": Begin(); Done(0, -1); break;
            case "COMMIT": Commit(); Done(0, -1); break;
            case "ROLLBACK": Rollback(); Done(0, -1); break;
            case "BACKUP":
                Server.Backup(Name(s[2]), (string)Eval(Lexer.Sub(s, s.FindIndex(x => x.Is('=')) + 1, s.FindIndex(x => x.K == T.Str) + 1)));
                w.Error(new SqlError(3014, $"BACKUP DATABASE successfully processed the database '{Name(s[2])}'.", 0), true); Done(0, -1); break;
            case "RESTORE":
                Server.Restore(Name(s[2]), (string)Eval(Lexer.Sub(s, s.FindIndex(x => x.Is('=')) + 1, s.FindIndex(x => x.K == T.Str) + 1)), this);
                w.Error(new SqlError(3014, $"RESTORE DATABASE successfully processed the database '{Name(s[2])}'.", 0), true); Done(0, -1); break;
            case "RAISERROR": case "THROW":
                {
                    var a = Lexer.SplitCommas(s, s[1].Is('(') ? 2 : 1, s.Count - (s[1].Is('(') ? 1 : 0));
                    // RAISERROR and THROW always raise error 50000 with the message as given. The
                    // number in THROW's first argument is ignored, as are RAISERROR's severity,
                    // state and format arguments. A severity of 10 or below, which SQL Server
                    // sends only as an informational message, still stops the batch here.
                    throw new SqlError(50000, Convert.ToString(Eval(a[s[0].U == "THROW" ? 1 : 0])));
                }
            case "RETURN": returned = true; break;
            // PRINT sends no message to the client here as it does in SQL Server, and GRANT, DBCC
            // and SAVE TRANSACTION run nothing.
            case "PRINT": case "GO": case "GRANT": case "DBCC": case "SAVE": break;
            // WHILE and any other statement without a case above end here with error 102, so loops
            // are not run as SQL Server runs them.
            default: throw new SqlError(102, $"Incorrect syntax near '{s[0].S}'.", 15);
        }
    }

    void Select(List<Tok> s)
    {
        // SELECT @a = expr, @b = expr FROM … assigns variables
        if (s[0].Is("SELECT") && s.Count > 2 && s[1].K == T.Var && s[2].Is('='))
        {
            var items = new List<string>(); var names = new List<string>(); int from = s.FindIndex(x => x.Is("FROM")); if (from < 0) from = s.Count;
            foreach (var item in Lexer.SplitCommas(s, 1, from)) { names.Add(item[0].S); items.Add(Lexer.Emit(Tr.Tx(item.Skip(2).ToList()))); }
            var r = Query("SELECT " + string.Join(", ", items) + " " + Tr.Sql(s.Skip(from).ToList()));
            if (r.Rows.Count > 0) for (int i = 0; i < names.Count; i++) SetVar(names[i], r.Rows[^1][i], r.Rows[^1][i] is string);
            LastRowCount = r.Rows.Count; Done(0xC1, r.Rows.Count);
            return;
        }
        var res = Query(Tr.Sql(s));
        LastRowCount = res.Rows.Count;
        if (res.Cols.Count > 0)
        {
            w.ColMetadata(res.Cols);
            foreach (var row in res.Rows) w.Row(res.Cols, row);
            Done(0xC1, res.Rows.Count);
        }
        else Done(0xC1, -1);
    }

    void Dml(List<Tok> s)
    {
        string table = null;
        if (s[0].Is("DELETE") && !s[1].Is("FROM") && !s[1].Is("TOP")) s.Insert(1, new Tok(T.Word, "FROM"));
        if (s[0].Is("INSERT"))
        {
            if (!s[1].Is("INTO")) s.Insert(1, new Tok(T.Word, "INTO"));
            table = s[2].S;
            var cols = Columns(table);
            if (cols != null && (s[3].Is("VALUES") || s[3].Is("SELECT")) && cols.Any(c => c.Type.Contains("identity", StringComparison.OrdinalIgnoreCase)))
            {
                // like SQL Server, values without a column list go to the columns other than the identity
                s.Insert(3, new Tok(T.Raw, "(" + string.Join(", ", cols.Where(c => !c.Type.Contains("identity", StringComparison.OrdinalIgnoreCase)).Select(c => new Tok(T.QWord, c.Name))) + ")"));
            }
        }
        if (table != null && Columns(table) is { } tcols && s[3].Is('(') && s[Lexer.Close(s, 3) + 1].Is("VALUES"))
        {
            // the literals of VALUES as the columns' types take them
            var names = Lexer.SplitCommas(s, 4, Lexer.Close(s, 3)).Select(x => x[^1].S).ToList();
            for (int i = Lexer.Close(s, 3) + 2, depth = 0, item = 0; i < s.Count; i++)
            {
                if (s[i].Is('(')) { if (++depth == 1) item = 0; }
                else if (s[i].Is(')')) depth--;
                else if (depth == 1 && s[i].Is(',')) item++;
                else if (depth == 1 && s[i].K == T.Str && item < names.Count && s[i - 1].S is "(" or "," && s[i + 1].S is ")" or ",")
                    s[i] = Translator.Literal(s[i], tcols.FirstOrDefault(c => Same(c.Name, names[item])).Type);
            }
        }
        var r = Query(Tr.Sql(s));
        LastRowCount = r.Changes;
        if (table != null && Columns(table)?.FirstOrDefault(c => c.Type.Contains("identity", StringComparison.OrdinalIgnoreCase)) is { Name: not null } id)
            LastIdentity = Query($"SELECT {new Tok(T.QWord, id.Name)} FROM {new Tok(T.QWord, table)} WHERE _rowid_ = last_insert_rowid()").Rows.FirstOrDefault()?[0] as long?;
        Done(s[0].U switch { "INSERT" => 0xC3, "DELETE" => 0xC4, _ => 0xC5 }, r.Changes);
    }

    void Execute(List<Tok> s)
    {
        if (s[1].Is('('))
        {
            Exec(Lexer.Lex(Convert.ToString(Eval(Lexer.Sub(s, 2, Lexer.Close(s, 1))))));
            return;
        }
        int at = 1; if (s[1].K == T.Var && s[2].Is('=')) at = 3;
        var args = new List<(string, object)>();
        if (at + 1 < s.Count)
            foreach (var a in Lexer.SplitCommas(s, at + 1, s.Count))
            {
                bool named = a.Count > 2 && a[0].K == T.Var && a[1].Is('=');
                args.Add((named ? a[0].S : null, Eval(named ? a.Skip(2).ToList() : a)));
            }
        Proc(s[at].S, args);
    }

    /// <summary>The system procedures that the program calls.</summary>
    void Proc(string name, List<(string Name, object Value)> args)
    {
        string Arg(int i) => i < args.Count ? Convert.ToString(args[i].Value) : null;
        switch (name.ToLowerInvariant())
        {
            case "sp_executesql":
                foreach (var (n, v) in args.Skip(2)) SetVar(n, v, v is string);
                Exec(Lexer.Lex(Arg(0)));
                return;
            case "sp_attach_db": Server.Attach(Arg(0), Arg(1)); break;
            case "sp_detach_db": Server.Drop(Arg(0), this, false); break;
            // A third argument other than COLUMN is taken as a table rename, so an index or other
            // object named with a type such as INDEX is not renamed the way SQL Server renames it.
            case "sp_rename":
                {
                    var parts = Arg(0).Split('.').Select(x => new Tok(T.QWord, x.Trim('[', ']'))).ToArray();
                    Sqlite(args.Count > 2 && Arg(2).Equals("COLUMN", StringComparison.OrdinalIgnoreCase)
                        ? $"ALTER TABLE {parts[^2]} RENAME COLUMN {parts[^1]} TO {new Tok(T.QWord, Arg(1))}"
                        : $"ALTER TABLE {parts[^1]} RENAME TO {new Tok(T.QWord, Arg(1))}");
                    break;
                }
            case "sp_addextendedproperty": case "sp_updateextendedproperty": case "sp_dropextendedproperty": break; // descriptions only
            default: throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        }
        Done(0, -1);
    }
}

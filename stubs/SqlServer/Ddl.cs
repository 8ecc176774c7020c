// A stand-in for SQL Server (stubs/SqlServer): CREATE, ALTER and DROP of databases, tables, views and indexes.
// Each table keeps its SQL Server column types as declared, so that results go back typed.
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>A column or a table constraint of CREATE TABLE.</summary>
sealed class Def
{
    public string Name, Type, DefaultName, ConstraintName, DefaultFor;
    public long Seed = 1, Incr = 1;
    public bool Identity, NotNull, Pk, Unique;
    public List<Tok> Default, Check, Computed, Constraint;
}

sealed partial class Session
{
    static string Q(string name) => new Tok(T.QWord, name).ToString();
    static bool Same(string a, string b) => a != null && a.Equals(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads one column or table constraint, written for SQL Server or as this stand-in stores it.</summary>
    Def ParseDef(List<Tok> d)
    {
        if (d.Count == 0) return null;
        if (d[0].K == T.Word && d[0].U is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK" or "INDEX" or "DEFAULT")
        {
            string cname = d[0].Is("CONSTRAINT") ? d[1].S : null;
            var rest = d.Skip(cname != null ? 2 : 0).ToList();
            if (rest.Count == 0 || rest[0].Is("INDEX") || rest[0].Is("FOREIGN")) return null; // foreign keys are not kept (SQLite would not enforce them)
            if (rest[0].Is("DEFAULT"))
            {
                int f = rest.FindLastIndex(x => x.Is("FOR"));
                return new Def { DefaultFor = rest[f + 1].S, Default = Lexer.Sub(rest, 1, f), DefaultName = cname };
            }
            var keep = new List<Tok>();
            for (int i = 0; i < rest.Count; i++)
            {
                if (rest[i].U is "CLUSTERED" or "NONCLUSTERED") continue;
                if (rest[i].Is("WITH") && i + 1 < rest.Count && rest[i + 1].Is('(')) { i = Lexer.Close(rest, i + 1); continue; }
                if (rest[i].Is("ON") && i + 1 < rest.Count && rest[i + 1].U is not ("DELETE" or "UPDATE")) { i++; continue; }
                keep.Add(rest[i]);
            }
            return new Def { ConstraintName = cname, Constraint = Tr.Tx(keep) };
        }
        var c = new Def { Name = d[0].S, Type = "sql_variant" };
        int p = 1;
        if (p < d.Count && d[p].Is("AS")) { c.Computed = d.Skip(p + 1).Where(x => !x.Is("PERSISTED")).ToList(); return c; }
        if (p < d.Count && d[p].IsName)
        {
            c.Type = d[p++].S.ToLowerInvariant();
            if (p < d.Count && d[p].Is('('))
            {
                int e = Lexer.Close(d, p);
                c.Type += "(" + string.Concat(d.Skip(p + 1).Take(e - p - 1).Select(x => x.S)).ToLowerInvariant().Replace("max", "-1") + ")";
                p = e + 1;
            }
        }
        string pending = null;
        for (; p < d.Count; p++)
        {
            switch (d[p].U)
            {
                case "IDENTITY":
                    c.Identity = true;
                    if (p + 1 < d.Count && d[p + 1].Is('('))
                    {
                        int e = Lexer.Close(d, p + 1); var a = Lexer.SplitCommas(d, p + 2, e);
                        c.Seed = long.Parse(string.Concat(a[0].Select(x => x.S)));
                        if (a.Count > 1) c.Incr = long.Parse(string.Concat(a[1].Select(x => x.S)));
                        p = e;
                    }
                    break;
                case "NOT": if (p + 1 < d.Count && d[p + 1].Is("NULL")) { c.NotNull = true; p++; } break;
                case "PRIMARY": c.Pk = true; p++; break;
                case "UNIQUE": c.Unique = true; break;
                case "CONSTRAINT": pending = d[++p].S; break;
                case "DEFAULT":
                    {
                        int e = p + 1;
                        if (d[e].Is('(')) e = Lexer.Close(d, e);
                        else if (d[e].Is('-') || d[e].Is('+')) e++;
                        else if (e + 1 < d.Count && d[e].K == T.Word && d[e + 1].Is('(')) e = Lexer.Close(d, e + 1);
                        c.Default = Lexer.Sub(d, p + 1, e + 1); c.DefaultName = pending; p = e;
                        break;
                    }
                case "CHECK": { int e = Lexer.Close(d, p + 1); c.Check = Lexer.Sub(d, p + 2, e); p = e; break; }
                case "COLLATE": p++; break;
                case "REFERENCES":
                    p++;
                    if (p + 1 < d.Count && d[p + 1].Is('(')) p = Lexer.Close(d, p + 1);
                    while (p + 3 < d.Count && d[p + 1].Is("ON")) { p += 3; if (d[p].U is "NO" or "SET") p++; }
                    break;
            }
        }
        return c;
    }

    string Emit(Def c)
    {
        if (c.Constraint != null) return (c.ConstraintName != null ? "CONSTRAINT " + Q(c.ConstraintName) + " " : "") + Lexer.Emit(c.Constraint);
        var sb = new StringBuilder(Q(c.Name));
        if (c.Computed != null) return sb + " AS (" + Tr.Sql(c.Computed) + ")";
        sb.Append(' ').Append(c.Identity ? Types.Split(c.Type).b + $" identity({c.Seed},{c.Incr})" : c.Type);
        if (Types.IsText(c.Type)) sb.Append(" COLLATE TSQL");
        if (c.Pk) sb.Append(" PRIMARY KEY");
        if (c.Unique) sb.Append(" UNIQUE");
        if (c.NotNull && !c.Identity) sb.Append(" NOT NULL");
        if (c.Default != null)
        {
            if (c.DefaultName != null) sb.Append(" CONSTRAINT " + Q(c.DefaultName));
            var dx = Tr.Tx(Tr.Names(c.Default));
            bool paren = dx[0].Is('(') && Lexer.Close(dx, 0) == dx.Count - 1;
            sb.Append(" DEFAULT ").Append(paren ? Lexer.Emit(dx) : "(" + Lexer.Emit(dx) + ")");
        }
        if (c.Check != null) sb.Append(" CHECK (" + Tr.Sql(c.Check) + ")");
        return sb.ToString();
    }

    void MakeTable(string name, List<Def> defs, string createAs = null)
    {
        Sqlite($"CREATE {(name.StartsWith('#') ? "TEMP " : "")}TABLE {Q(createAs ?? name)} (\n  " + string.Join(",\n  ", defs.Where(d => d != null && d.DefaultFor == null).OrderBy(d => d.Constraint != null).Select(Emit)) + "\n)");
        if (createAs == null) IdentityTrigger(name, defs);
    }

    /// <summary>SQLite has no IDENTITY: a trigger numbers the rows that come without a value.</summary>
    void IdentityTrigger(string name, List<Def> defs)
    {
        var id = defs.FirstOrDefault(d => d != null && d.Identity);
        // A # table gets no trigger, so its identity column stays null when no value is given,
        // whereas SQL Server numbers the rows of temporary tables too.
        if (id == null || name.StartsWith('#')) return;
        string t = Q(name), c = Q(id.Name);
        // SQL Server keeps a running seed and refuses explicit identity values unless
        // IDENTITY_INSERT is ON. This trigger instead fills only rows that came with null, taking
        // the current maximum plus the increment, and lets explicit values through. After the
        // highest row is deleted its number is given out again. With seed 1, increment 1 and an
        // empty table, the first row gets (1 - 1) + 1 = 1.
        Sqlite($"CREATE TRIGGER {Q(name + "$identity")} AFTER INSERT ON {t} FOR EACH ROW WHEN NEW.{c} IS NULL BEGIN " +
               $"UPDATE {t} SET {c} = (SELECT ifnull(max({c}), {id.Seed - id.Incr}) + {id.Incr} FROM {t}) WHERE _rowid_ = NEW._rowid_; END");
    }

    void Create(List<Tok> s)
    {
        int i = 1; bool orAlter = s[1].Is("OR"), unique = false;
        if (orAlter) i = 3;
        while (s[i].U is "UNIQUE" or "CLUSTERED" or "NONCLUSTERED") unique |= s[i++].Is("UNIQUE");
        switch (s[i].U)
        {
            case "DATABASE": Server.Create(s[i + 1].S); break;
            case "TABLE":
                {
                    int open = s.FindIndex(x => x.Is('('));
                    MakeTable(s[open - 1].S, Lexer.SplitCommas(s, open + 1, Lexer.Close(s, open)).Select(ParseDef).ToList());
                    break;
                }
            case "VIEW":
                {
                    string name = s[i + 1].S; int a = s.FindIndex(i, x => x.Is("AS"));
                    string cols = s[i + 2].Is('(') ? Lexer.Emit(s.Skip(i + 2).Take(Lexer.Close(s, i + 2) - i - 1)) : "";
                    if (orAlter) Sqlite($"DROP VIEW IF EXISTS {Q(name)}");
                    Sqlite($"CREATE VIEW {Q(name)} {cols} AS " + Tr.Sql(s.Skip(a + 1).ToList()));
                    break;
                }
            case "INDEX":
                {
                    string table = s[i + 3].S; int open = i + 4;
                    Sqlite($"CREATE {(unique ? "UNIQUE " : "")}INDEX {Q(table + "." + s[i + 1].S)} ON {Q(table)} ({Tr.Sql(Lexer.Sub(s, open + 1, Lexer.Close(s, open)))})");
                    break;
                }
            // CREATE PROCEDURE, FUNCTION, TRIGGER, SCHEMA and every other kind not handled above
            // fail here with error 156, though SQL Server creates them.
            default: throw new SqlError(156, $"The stand-in for SQL Server does not run CREATE {s[i].U}.", 15);
        }
    }

    void Alter(List<Tok> s)
    {
        switch (s[1].U)
        {
            case "DATABASE":
                // Beyond the existence check and the SINGLE_USER, RESTRICTED_USER and OFFLINE
                // options, ALTER DATABASE settings such as recovery model or compatibility level
                // are accepted and change nothing, whereas SQL Server applies them.
                if (Server.FileOf(s[2].S) == null) throw new SqlError(5011, $"User does not have permission to alter database '{s[2].S}', the database does not exist, or the database is not in a state that allows access checks.", 14);
                if (s.Any(x => x.U is "SINGLE_USER" or "OFFLINE" or "RESTRICTED_USER")) Server.Kick(s[2].S, this, false);
                break;
            case "VIEW":
                s[0] = new Tok(T.Word, "CREATE"); s.InsertRange(1, new[] { new Tok(T.Word, "OR"), new Tok(T.Word, "ALTER") });
                Create(s); break;
            case "TABLE": AlterTable(s[2].S, s.Skip(3).ToList()); break;
            default: throw new SqlError(156, $"The stand-in for SQL Server does not run ALTER {s[1].U}.", 15);
        }
    }

    void AlterTable(string table, List<Tok> a)
    {
        while (a[0].Is("WITH")) a.RemoveRange(0, 2);
        // Enabling, disabling or rechecking constraints does nothing here, while SQL Server
        // switches constraint checking or validates the existing rows.
        if (a[0].U is "CHECK" or "NOCHECK" or "ENABLE" or "DISABLE") return;
        Rebuild(table, defs =>
        {
            switch (a[0].U)
            {
                case "ADD":
                    foreach (var d in Lexer.SplitCommas(a, a[1].Is("COLUMN") ? 2 : 1, a.Count).Select(ParseDef).Where(d => d != null))
                    {
                        if (d.DefaultFor != null)
                        {
                            var c = defs.FirstOrDefault(x => Same(x.Name, d.DefaultFor)) ?? throw new SqlError(1752, $"Column '{d.DefaultFor}' in table '{table}' is invalid for creating a default constraint.");
                            c.Default = d.Default; c.DefaultName = d.DefaultName;
                        }
                        else if (d.Name != null && defs.Any(x => Same(x.Name, d.Name)))
                            throw new SqlError(2705, $"Column names in each table must be unique. Column name '{d.Name}' in table '{table}' is specified more than once.");
                        else defs.Add(d);
                    }
                    break;
                case "DROP":
                    {
                        bool column = a[1].Is("COLUMN"), constraint = a[1].Is("CONSTRAINT");
                        int i = column || constraint ? 2 : 1;
                        if (a[i].Is("IF")) i += 2;
                        foreach (var n in Lexer.SplitCommas(a, i, a.Count).Select(x => x[^1].S))
                        {
                            if (!column)
                            {
                                if (defs.RemoveAll(x => Same(x.ConstraintName, n)) > 0) continue;
                                if (defs.FirstOrDefault(x => Same(x.DefaultName, n)) is Def dc) { dc.Default = null; dc.DefaultName = null; continue; }
                                if (constraint) throw new SqlError(3728, $"'{n}' is not a constraint.");
                            }
                            // Dropping a column that an index or a default uses succeeds here, and
                            // the rebuild loses the index. SQL Server refuses such a drop until
                            // the index or constraint is dropped first.
                            if (defs.RemoveAll(x => Same(x.Name, n)) == 0) throw new SqlError(4924, $"ALTER TABLE DROP COLUMN failed because column '{n}' does not exist in table '{table}'.");
                        }
                        break;
                    }
                case "ALTER":
                    {
                        var nd = ParseDef(a.Skip(2).ToList());
                        int k = defs.FindIndex(x => Same(x.Name, nd.Name));
                        if (k < 0) throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{nd.Name}' does not exist in table '{table}'.");
                        nd.Default ??= defs[k].Default; nd.DefaultName ??= defs[k].DefaultName; nd.Pk |= defs[k].Pk; nd.Identity |= defs[k].Identity;
                        defs[k] = nd;
                        break;
                    }
                default: throw new SqlError(156, $"The stand-in for SQL Server does not run ALTER TABLE … {a[0].U}.", 15);
            }
        });
    }

    /// <summary>SQLite alters little in place: the table is made again from its columns as edited, and its rows copied.</summary>
    void Rebuild(string table, Action<List<Def>> edit)
    {
        var row = Query($"SELECT name, sql FROM sqlite_master WHERE type = 'table' AND name = {Translator.Lit(table)} COLLATE NOCASE").Rows.FirstOrDefault()
            ?? throw new SqlError(4902, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
        string name = (string)row[0];
        var t = Lexer.Lex((string)row[1]); int open = t.FindIndex(x => x.Is('('));
        var defs = Lexer.SplitCommas(t, open + 1, Lexer.Close(t, open)).Select(ParseDef).ToList();
        var old = defs.Where(d => d.Name != null && d.Computed == null).Select(d => d.Name).ToList();
        edit(defs);
        string common = string.Join(", ", defs.Where(d => d.Name != null && d.Computed == null && old.Contains(d.Name, StringComparer.OrdinalIgnoreCase)).Select(d => Q(d.Name)));
        var indexes = Query($"SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = {Translator.Lit(name)} AND sql IS NOT NULL").Rows.Select(r => (string)r[0]).ToList();
        Sqlite("SAVEPOINT rebuild; PRAGMA legacy_alter_table = ON");
        try
        {
            MakeTable(name, defs, name + "$new");
            if (common != "") Sqlite($"INSERT INTO {Q(name + "$new")} ({common}) SELECT {common} FROM {Q(name)}");
            Sqlite($"DROP TABLE {Q(name)}");
            Sqlite($"ALTER TABLE {Q(name + "$new")} RENAME TO {Q(name)}");
            IdentityTrigger(name, defs);
            foreach (var ix in indexes) try { Sqlite(ix); } catch (SqliteException) { } // an index on a dropped column goes with it
            Sqlite("RELEASE rebuild");
        }
        catch { Sqlite("ROLLBACK TO rebuild; RELEASE rebuild"); throw; }
        finally { Sqlite("PRAGMA legacy_alter_table = OFF"); }
    }

    void Drop(List<Tok> s)
    {
        bool ifExists = s.Count > 3 && s[2].Is("IF");
        var names = Lexer.SplitCommas(s, ifExists ? 4 : 2, s.Count);
        switch (s[1].U)
        {
            case "DATABASE": foreach (var n in names) Server.Drop(n[0].S, this, true); break;
            case "TABLE": case "VIEW":
                foreach (var n in names)
                {
                    string type = s[1].U == "TABLE" ? "table" : "view";
                    if (!ifExists && Query($"SELECT 1 FROM sqlite_master WHERE type = '{type}' AND name = {Translator.Lit(n[^1].S)} COLLATE NOCASE").Rows.Count == 0)
                        throw new SqlError(3701, $"Cannot drop the {type} '{n[^1].S}', because it does not exist or you do not have permission.");
                    Sqlite($"DROP {type} IF EXISTS {Q(n[^1].S)}");
                }
                break;
            case "INDEX":
                foreach (var n in names)
                {
                    bool on = n.Count > 2 && n[1].Is("ON");
                    // The index is always dropped with IF EXISTS, so a missing index raises no
                    // error here, while SQL Server raises 3701 unless IF EXISTS is written.
                    Sqlite($"DROP INDEX IF EXISTS {Q(on ? n[2].S + "." + n[0].S : n[0].S + "." + n[^1].S)}");
                }
                break;
            default: if (!ifExists) throw new SqlError(3701, $"Cannot drop the {s[1].S.ToLowerInvariant()} '{names[0][^1].S}', because it does not exist or you do not have permission."); break;
        }
    }
}

// A stand-in for SQL Server (stubs/SqlServer): one client connection, its TDS requests and the T-SQL statements it runs.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed partial class Session(TcpClient client)
{
    static int nextId = 50;
    public readonly int Id = Interlocked.Increment(ref nextId);
    Stream ns;
    int packetSize = 4096, packetId;
    public string Db = "master";
    string loginDb = "master";
    SqliteConnection conn;
    public int TranCount;
    long tranId;
    public long? LastIdentity;
    public long LastRowCount;
    bool nocount, rpc, returned;
    readonly Dictionary<string, object> vars = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> textVars = new(StringComparer.OrdinalIgnoreCase);
    TdsWriter w;
    Dictionary<string, List<(string Name, string Type)>> schema;
    Dictionary<string, string> colTypes;
    long schemaVersion;

    public void Run()
    {
        try
        {
            ns = client.GetStream();
            while (Read() is var (type, status, data) && data != null)
            {
                w = new TdsWriter();
                lock (this)
                {
                    if ((status & 0x08) != 0) Reset();
                    var r = new TdsReader(data);
                    switch (type)
                    {
                        case 0x12: Prelogin(); break;
                        case 0x10: if (!Login(r)) { Send(); return; } break;
                        case 0x01: r.AllHeaders(); Request(false, () => Exec(Lexer.Lex(Encoding.Unicode.GetString(data, r.P, data.Length - r.P)))); break;
                        case 0x03: Rpc(r); break;
                        case 0x0E: Request(false, () => Tm(r)); break;
                        case 0x06: w.Done(0xFD, 0x20, 0, -1); break;
                    }
                }
                Send();
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally
        {
            lock (Server.Sessions) Server.Sessions.Remove(this);
            lock (this) CloseDb();
            client.Dispose();
        }
    }

    (byte, byte, byte[]) Read()
    {
        var ms = new MemoryStream(); var h = new byte[8]; byte type = 0, first = 0; bool start = true;
        do
        {
            if (!Fill(h)) return (0, 0, null);
            if (start) { type = h[0]; first = h[1]; start = false; }
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(b)) return (0, 0, null);
            ms.Write(b);
        } while ((h[1] & 1) == 0);
        return (type, first, ms.ToArray());
    }

    bool Fill(byte[] b)
    {
        for (int n = 0, k; n < b.Length; n += k) if ((k = ns.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    void Send()
    {
        var data = w.M.ToArray(); int size = packetSize - 8, at = 0;
        do
        {
            int n = Math.Min(size, data.Length - at); bool last = at + n >= data.Length;
            ns.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, (byte)Id, (byte)++packetId, 0 });
            ns.Write(data, at, n); at += n;
        } while (at < data.Length);
        ns.Flush();
    }

    void Prelogin()
    {
        // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT, THREADID, MARS off
        var opts = new (byte, byte[])[] { (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }) };
        int off = opts.Length * 5 + 1; var data = new MemoryStream();
        foreach (var (k, v) in opts) { w.U8(k); w.U8(off >> 8); w.U8(off); w.U8(0); w.U8(v.Length); off += v.Length; data.Write(v); }
        w.U8(0xFF); w.M.Write(data.ToArray());
    }

    bool Login(TdsReader r)
    {
        string Field(int at) { r.P = at; int off = r.U16(), n = r.U16(); return Encoding.Unicode.GetString(r.B, off, n * 2); }
        r.P = 8; packetSize = (int)r.U32(); if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
        string user = Field(40), database = Field(68);
        r.P = 78; int sspiOff = r.U16(), sspiLen = r.U16();
        if ((r.B[25] & 0x80) != 0 && sspiLen > 0)
        {
            // Windows authentication: the stand-in takes any account; it answers NTLM's negotiate with a challenge
            // and reads the client's answer without checking it.
            w.Sspi(Ntlm.Challenge(r.B[sspiOff..(sspiOff + sspiLen)]));
            Send(); w = new TdsWriter();
            if (Read().Item3 == null) return false;
            user = Environment.UserName;
        }
        if (database == "") database = "master";
        if (Server.FileOf(database) == null)
        {
            w.Error(new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11));
            w.Error(new SqlError(18456, $"Login failed for user '{user}'.", 14));
            w.Done(0xFD, 0x02, 0, -1);
            return false;
        }
        Db = loginDb = Server.NameOf(database);
        w.EnvDatabase(Db, "master");
        w.Error(new SqlError(5701, $"Changed database context to '{Db}'.", 0, 2), true);
        w.EnvCollation();
        w.EnvPacketSize(packetSize);
        w.LoginAck();
        w.Done(0xFD, 0, 0, -1);
        return true;
    }

    /// <summary>A pooled connection taken again: its transaction is rolled back and its database is the login's.</summary>
    void Reset()
    {
        // Only the transaction, the database and NOCOUNT go back to their login state. SQL
        // Server's connection reset also drops temporary tables and restores the other SET
        // options.
        if (TranCount > 0) { TranCount = 0; CloseDb(); }
        if (!Db.Equals(loginDb, StringComparison.OrdinalIgnoreCase)) { CloseDb(); Db = loginDb; }
        nocount = false;
    }

    /// <summary>Runs one request; an error ends it with an ERROR token.</summary>
    void Request(bool isRpc, Action body)
    {
        rpc = isRpc; returned = false; vars.Clear(); textVars.Clear();
        bool failed = false;
        try { body(); }
        catch (Exception e)
        {
            var err = e as SqlError ?? (e is SqliteException se ? Map(se) : new SqlError(50000, "The stand-in failed: " + e.Message));
            Console.Error.WriteLine($"session {Id} ({Db}): error {err.Number}: {err.Message}");
            w.Error(err); failed = true;
        }
        // The return status is always 0 here, whereas SQL Server sends the value that the
        // procedure returns.
        if (isRpc) { w.ReturnStatus(0); w.Done(0xFE, failed ? 0x02 : 0, 0, -1); }
        else if (failed) { w.Done(0xFD, 0x02, 0, -1); w.EndLastDone(); }
        else if (!w.EndLastDone()) w.Done(0xFD, 0, 0, -1);
    }

    void Rpc(TdsReader r)
    {
        r.AllHeaders();
        ushort nl = r.U16();
        // Of the numbered procedure ids, only 10 (sp_executesql) is known. Others, such as
        // sp_prepare (11) and sp_execute (12), give an empty name here, though SQL Server runs
        // them.
        string proc = nl == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Chars(nl);
        r.U16();
        var ps = new List<(string Name, object Value, bool Text)>();
        while (!r.End && r.B[r.P] != 0x80 && r.B[r.P] != 0xFF)
        {
            string name = r.BVarChar(); r.U8();
            var v = r.Value(out bool text); ps.Add((name, v, text));
        }
        Request(true, () =>
        {
            proc = proc.Split('.')[^1].Trim('[', ']');
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var p in ps.Skip(2)) SetVar(p.Name, p.Value, p.Text);
                Exec(Lexer.Lex(ps[0].Value as string ?? ""));
            }
            else Proc(proc, ps.Select(p => (p.Name, p.Value)).ToList());
        });
    }

    void Tm(TdsReader r)
    {
        r.AllHeaders();
        // Only begin (5), commit (7) and rollback (8) are acted on. Any other request, such as a
        // save point, does nothing here and gives no error, unlike SQL Server.
        switch (r.U16())
        {
            case 5: Begin(); break;
            case 7: Commit(); break;
            case 8: Rollback(); break;
        }
    }

    void SetVar(string name, object v, bool text)
    {
        name = name.ToLowerInvariant(); if (!name.StartsWith('@')) name = "@" + name;
        vars[name] = v; if (text) textVars.Add(name); else textVars.Remove(name);
    }

    public bool IsTextVar(string name) => textVars.Contains(name);

    // ---------------------------------------------------------------- the database of this session

    SqliteConnection Conn()
    {
        if (conn != null) return conn;
        string file = Server.FileOf(Db) ?? throw new SqlError(911, $"Database '{Db}' does not exist. Make sure that the name is entered correctly.");
        conn = Server.Open(file);
        Functions.Register(conn, this);
        return conn;
    }

    void CloseDb() { conn?.Dispose(); conn = null; schema = null; }

    /// <summary>Another session closes this database (ALTER DATABASE … SET SINGLE_USER WITH ROLLBACK IMMEDIATE, RESTORE, DROP).</summary>
    public void Kick(string db)
    {
        // A session still busy after ten seconds keeps the database open here, whereas SQL
        // Server's ROLLBACK IMMEDIATE does not wait for other users.
        if (!Monitor.TryEnter(this, 10000)) return;
        try { if (Db.Equals(db, StringComparison.OrdinalIgnoreCase)) { TranCount = 0; CloseDb(); } }
        finally { Monitor.Exit(this); }
    }

    void Use(string db)
    {
        string name = Server.NameOf(db) ?? throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        if (TranCount > 0 && !name.Equals(Db, StringComparison.OrdinalIgnoreCase)) throw new SqlError(3910, "The stand-in cannot change the database inside a transaction.");
        string old = Db; CloseDb(); Db = name;
        w.EnvDatabase(Db, old);
        w.Error(new SqlError(5701, $"Changed database context to '{Db}'.", 0, 1), true);
    }

    void Begin()
    {
        if (TranCount++ > 0) return;
        Sqlite("BEGIN"); w.EnvTran(8, ++tranId);
    }

    void Commit()
    {
        if (TranCount == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (--TranCount > 0) return;
        Sqlite("COMMIT"); w.EnvTran(9, tranId);
    }

    void Rollback()
    {
        if (TranCount == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        TranCount = 0;
        if (conn != null && !conn.Handle.IsInvalid && SQLitePCL.raw.sqlite3_get_autocommit(conn.Handle) == 0) Sqlite("ROLLBACK");
        w.EnvTran(10, tranId);
    }

    /// <summary>Column types of every table and view, for the translation of + and of INSERT without a column list.</summary>
    List<(string Name, string Type)> Columns(string table)
    {
        if (schema == null)
        {
            schemaVersion = SchemaVersion();
            schema = new(StringComparer.OrdinalIgnoreCase); colTypes = new(StringComparer.OrdinalIgnoreCase);
            foreach (var row in Query("SELECT m.name, p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view') ORDER BY m.type, p.cid").Rows)
            {
                string t = (string)row[0], c = (string)row[1];
                if (!schema.TryGetValue(t, out var l)) schema[t] = l = new();
                l.Add((c, row[2] as string ?? "")); colTypes.TryAdd(c, row[2] as string ?? "");
            }
        }
        return table != null && schema.TryGetValue(table, out var cols) ? cols : null;
    }

    /// <summary>SQLite's count of schema changes: another session's DDL (or a restore) makes the cached columns stale.</summary>
    long SchemaVersion() => (long)Query("PRAGMA schema_version").Rows[0][0];

    public string ColumnType(string column) { Columns(null); return colTypes.TryGetValue(column, out var t) ? t : null; }

    // ---------------------------------------------------------------- running SQL on SQLite

    sealed record Result(List<Col> Cols, List<object[]> Rows, int Changes);

    void Sqlite(string sql) { using var c = Conn().CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }

    Result Query(string sql)
    {
        var c = Conn();
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        foreach (var (k, v) in vars) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        var rows = new List<object[]>(); string[] names, decls;
        int changes;
        using (var r = cmd.ExecuteReader())
        {
            names = new string[r.FieldCount]; decls = new string[r.FieldCount];
            for (int i = 0; i < r.FieldCount; i++) names[i] = r.GetName(i);
            if (r.FieldCount > 0) decls = DeclTypes(c, sql, r.FieldCount);
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(row);
            }
            changes = r.RecordsAffected;
        }
        var cols = new List<Col>();
        for (int i = 0; i < names.Length; i++)
        {
            string name = names[i].Length > 0 && (char.IsLetter(names[i][0]) || names[i][0] == '_') && names[i].All(ch => char.IsLetterOrDigit(ch) || ch is '_' or '#' or '$' or '@' or ' ' or '-') ? names[i] : "";
            var col = decls[i] != null ? Col.FromDecl(name, decls[i]) : Col.FromValues(name, rows.Select(x => x[i]));
            if (col.Kind is K.NVarChar && rows.Any(x => x[i] is string s && s.Length > 4000) || col.Kind is K.VarBinary && rows.Any(x => x[i] is byte[] b && b.Length > 8000))
                col = col with { Max = true };
            cols.Add(col);
        }
        return new(cols, rows, changes);
    }

    /// <summary>The declared SQL Server types of the result columns (SQLite keeps them as written in CREATE TABLE).</summary>
    static string[] DeclTypes(SqliteConnection c, string sql, int n)
    {
        var d = new string[n];
        if (SQLitePCL.raw.sqlite3_prepare_v2(c.Handle, sql, out var stmt, out _) != 0) return d;
        using (stmt) for (int i = 0; i < n && i < SQLitePCL.raw.sqlite3_column_count(stmt); i++) d[i] = SQLitePCL.raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
        return d;
    }

    void Done(int curCmd, long count) => w.Done(rpc ? 0xFF : 0xFD, 0x01, curCmd, nocount && curCmd != 0xC1 ? -1 : count);

    static SqlError Map(SqliteException e)
    {
        string m = e.Message.Replace("SQLite Error " + e.SqliteErrorCode + ": ", "").Trim('\'', '.');
        string Tail(string p) => m[(m.IndexOf(p) + p.Length)..].Trim();
        if (m.Contains("no such table:")) return new SqlError(208, $"Invalid object name '{Tail("no such table:").Replace("main.", "")}'.");
        if (m.Contains("no such column:")) return new SqlError(207, $"Invalid column name '{Tail("no such column:")}'.");
        if (m.Contains("UNIQUE constraint failed:")) return new SqlError(2627, $"Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key ({Tail("failed:")}).", 14);
        if (m.Contains("NOT NULL constraint failed:")) { var tc = Tail("failed:").Split('.'); return new SqlError(515, $"Cannot insert the value NULL into column '{tc[^1]}', table '{tc[0]}'; column does not allow nulls. INSERT fails."); }
        if (m.Contains("already exists")) return new SqlError(2714, $"There is already an object named '{m.Split(' ')[1]}' in the database.");
        if (m.Contains("syntax error") || m.Contains("incomplete input")) return new SqlError(102, "Incorrect syntax: " + m + ".", 15);
        if (m.Contains("no such function:")) return new SqlError(195, $"'{Tail("no such function:")}' is not a recognized built-in function name.", 15);
        // SQLite errors without a mapping above keep SQLite's wording under error 50000, where SQL
        // Server would give its own number and text.
        return new SqlError(50000, m);
    }
}

/// <summary>Answers Windows authentication (SPNEGO/NTLM from GSSAPI) with an NTLM challenge.</summary>
static class Ntlm
{
    static readonly byte[] Oid = { 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A };

    public static byte[] Challenge(byte[] token)
    {
        int at = IndexOf(token, Encoding.ASCII.GetBytes("NTLMSSP\0"));
        uint flags = at >= 0 && token.Length >= at + 16 ? BitConverter.ToUInt32(token, at + 12) : 0xE2088297;
        flags = (flags & ~2u) | 0x1 | 0x4 | 0x200 | 0x10000 | 0x800000;
        var name = Encoding.Unicode.GetBytes("SQLSTANDIN");
        var info = new MemoryStream();
        void Av(int id, byte[] v) { info.Write(BitConverter.GetBytes((ushort)id)); info.Write(BitConverter.GetBytes((ushort)v.Length)); info.Write(v); }
        Av(2, name); Av(1, name); Av(4, name); Av(3, name); Av(7, BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc())); Av(0, Array.Empty<byte>());
        var m = new MemoryStream();
        void U16(int v) => m.Write(BitConverter.GetBytes((ushort)v));
        void U32(long v) => m.Write(BitConverter.GetBytes((uint)v));
        m.Write(Encoding.ASCII.GetBytes("NTLMSSP\0")); U32(2);
        U16(name.Length); U16(name.Length); U32(56);
        U32(flags); m.Write(Guid.NewGuid().ToByteArray()[..8]); m.Write(new byte[8]);
        U16((int)info.Length); U16((int)info.Length); U32(56 + name.Length);
        m.Write(new byte[] { 10, 0, 0x63, 0x45, 0, 0, 0, 15 });
        m.Write(name); m.Write(info.ToArray());
        var ntlm = m.ToArray();
        if (at == 0) return ntlm;
        // SPNEGO NegTokenResp: accept-incomplete, mech NTLMSSP, the challenge
        return Der(0xA1, Der(0x30, Der(0xA0, Der(0x0A, new byte[] { 1 })).Concat(Der(0xA1, Der(0x06, Oid))).Concat(Der(0xA2, Der(0x04, ntlm))).ToArray()));
    }

    static byte[] Der(byte tag, byte[] v)
    {
        byte[] len = v.Length < 128 ? new[] { (byte)v.Length } : v.Length < 256 ? new byte[] { 0x81, (byte)v.Length } : new byte[] { 0x82, (byte)(v.Length >> 8), (byte)v.Length };
        return new[] { tag }.Concat(len).Concat(v).ToArray();
    }

    static int IndexOf(byte[] a, byte[] p)
    {
        for (int i = 0; i + p.Length <= a.Length; i++) if (a.AsSpan(i, p.Length).SequenceEqual(p)) return i;
        return -1;
    }
}

// A stand-in for SQL Server (stubs/SqlServer). SQL Server cannot run here, so this small server speaks TDS to
// System.Data.SqlClient on 127.0.0.1, keeps each database as a SQLite file and runs the T-SQL that the program
// sends, translated where SQLite differs. Usage: SqlServer PORT DATA_FOLDER
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Server
{
    /// <summary>The folders as SQL Server lays them out: database files in DATA, backups in Backup.</summary>
    public static string DataDir, BackupDir;
    static readonly Dictionary<string, string> Dbs = new(StringComparer.OrdinalIgnoreCase);
    public static readonly List<Session> Sessions = new();
    static string Master => Path.Combine(DataDir, "master.mdf");

    static void Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: SqlServer PORT DATA_FOLDER"); Environment.Exit(2); }
        string root = Path.Combine(Path.GetFullPath(args[1]), "Microsoft SQL Server", "MSSQL.1", "MSSQL");
        DataDir = Path.Combine(root, "DATA"); BackupDir = Path.Combine(root, "Backup");
        Directory.CreateDirectory(DataDir); Directory.CreateDirectory(BackupDir);
        using (var c = Open(Master))
        {
            Exec(c, "CREATE TABLE IF NOT EXISTS sysdatabases (name TEXT PRIMARY KEY COLLATE NOCASE, filename TEXT)");
            Exec(c, "INSERT OR IGNORE INTO sysdatabases VALUES ('master', @f)", Master);
            using var r = c.CreateCommand(); r.CommandText = "SELECT name, filename FROM sysdatabases";
            using var rd = r.ExecuteReader(); while (rd.Read()) Dbs[rd.GetString(0)] = rd.GetString(1);
        }
        Register();
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0] + ", data in " + root);
        while (true)
        {
            var client = listener.AcceptTcpClient(); client.NoDelay = true;
            var s = new Session(client);
            lock (Sessions) Sessions.Add(s);
            new Thread(s.Run) { IsBackground = true }.Start();
        }
    }

    /// <summary>Like SQL Server's setup, records the backup folder in the machine registry (Mono's, on this system),
    /// where DLSQLC.CreateBackup and RestoreBackup look for it.</summary>
    static void Register()
    {
        try
        {
            string reg = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry";
            string key = Path.Combine(reg, "LocalMachine", "software", "microsoft", "microsoft sql server", "mssql.1", "mssqlserver");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"BackupDirectory\"\ntype=\"string\">" +
                System.Security.SecurityElement.Escape(BackupDir) + "</value>\n</values>\n");
        }
        catch (Exception e) { Console.Error.WriteLine("registry not written: " + e.Message); }
    }

    public static SqliteConnection Open(string file)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 30 }.ToString());
        c.Open();
        // SQL Server's default collation: case-insensitive, trailing spaces ignored
        c.CreateCollation("TSQL", (a, b) => string.Compare(a.TrimEnd(), b.TrimEnd(), StringComparison.OrdinalIgnoreCase));
        return c;
    }

    public static void Exec(SqliteConnection c, string sql, params object[] ps)
    {
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        for (int i = 0; i < ps.Length; i++) cmd.Parameters.AddWithValue(i == 0 ? "@f" : "@g", ps[i]);
        cmd.ExecuteNonQuery();
    }

    public static List<string> Databases() { lock (Dbs) return Dbs.Keys.OrderBy(k => k.Equals("master", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(k => k).ToList(); }
    public static string FileOf(string db) { lock (Dbs) return db != null && Dbs.TryGetValue(db, out var f) ? f : null; }
    public static string NameOf(string db) { lock (Dbs) return Dbs.Keys.FirstOrDefault(k => k.Equals(db, StringComparison.OrdinalIgnoreCase)); }

    static void Catalog(string name, string file)
    {
        lock (Dbs)
        {
            using var c = Open(Master);
            if (file == null) { Exec(c, "DELETE FROM sysdatabases WHERE name = @f", name); Dbs.Remove(name); }
            else { Exec(c, "INSERT OR REPLACE INTO sysdatabases VALUES (@f, @g)", name, file); Dbs[name] = file; }
        }
    }

    public static void Create(string name)
    {
        if (FileOf(name) != null) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
        string file = Path.Combine(DataDir, name + ".mdf");
        if (File.Exists(file)) throw new SqlError(5170, $"Cannot create file '{file}' because it already exists. Change the file path or the file name, and retry the operation.");
        // Only an empty SQLite data file is made here, while SQL Server's CREATE DATABASE also
        // creates a log file beside the data file.
        using (Open(file)) { }
        Catalog(name, file);
    }

    /// <summary>Closes the database in every other session (SET SINGLE_USER WITH ROLLBACK IMMEDIATE); fails if this session uses it.</summary>
    public static void Kick(string name, Session self, bool selfToo)
    {
        if (selfToo && self.Db.Equals(name, StringComparison.OrdinalIgnoreCase))
            throw new SqlError(3702, $"Cannot drop database \"{name}\" because it is currently in use.");
        List<Session> all; lock (Sessions) all = Sessions.Where(s => s != self).ToList();
        foreach (var s in all) s.Kick(name);
    }

    public static void Drop(string name, Session self, bool deleteFile)
    {
        string file = FileOf(name) ?? throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
        if (name.Equals("master", StringComparison.OrdinalIgnoreCase)) throw new SqlError(3708, "Cannot drop the database 'master' because it is a system database.");
        Kick(name, self, true);
        Catalog(NameOf(name), null);
        if (deleteFile) { File.Delete(file); File.Delete(file + "-journal"); }
    }

    public static void Attach(string name, string file)
    {
        if (FileOf(name) != null) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
        if (!File.Exists(file)) throw new SqlError(5120, $"Unable to open the physical file \"{file}\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
        Catalog(name, file);
    }

    static string DiskPath(string path) => Path.IsPathRooted(path) ? path : Path.Combine(BackupDir, path);

    public static void Backup(string name, string path)
    {
        string file = FileOf(name) ?? throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        path = DiskPath(path);
        // An existing file at this path is replaced, while SQL Server by default appends a new
        // backup set to existing media. The copy written here is a SQLite database made by VACUUM
        // INTO, not SQL Server backup media.
        if (File.Exists(path)) File.Delete(path);
        using var c = Open(file);
        Exec(c, "VACUUM INTO @f", path);
    }

    public static void Restore(string name, string path, Session self)
    {
        path = DiskPath(path);
        if (!File.Exists(path)) throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.).");
        var head = new byte[16]; using (var f = File.OpenRead(path)) f.ReadExactly(head);
        // Only SQLite files are taken as backups, so a backup made by SQL Server itself is refused
        // with error 3241.
        if (System.Text.Encoding.ASCII.GetString(head) != "SQLite format 3\0") throw new SqlError(3241, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family.");
        if (self.Db.Equals(name, StringComparison.OrdinalIgnoreCase)) throw new SqlError(3102, $"RESTORE cannot process database '{name}' because it is in use by this session. It is recommended that the master database be used when performing this operation.");
        // When the database already exists, other sessions using it are closed here. SQL Server's
        // RESTORE instead fails with error 3101 when it cannot get exclusive access.
        string file = FileOf(name);
        if (file == null) { file = Path.Combine(DataDir, name + ".mdf"); Catalog(name, file); }
        else Kick(name, self, false);
        File.Copy(path, file, true); File.Delete(file + "-journal");
    }
}

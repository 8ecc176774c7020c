// A stand-in for SQL Server (stubs/SqlServer): the TDS wire format that Mono's System.Data.SqlClient speaks,
// packets, tokens and typed values.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A SQL Server error that goes back to the client as an ERROR token.</summary>
sealed class SqlError(int number, string message, byte severity = 16, byte state = 1) : Exception(message)
{
    public int Number = number; public byte Severity = severity, State = state;
}

/// <summary>Column types as they go on the wire.</summary>
enum K { Int, BigInt, SmallInt, TinyInt, Bit, Float, Real, Decimal, DateTime, NVarChar, VarBinary }

sealed record Col(string Name, K Kind, byte Prec = 18, byte Scale = 0, bool Max = false)
{
    /// <summary>The column type from a SQL Server type name as declared ("nvarchar(50)", "decimal(18,2)", "int identity(1,1)").</summary>
    public static Col FromDecl(string name, string decl)
    {
        var (b, a1, a2) = Types.Split(decl);
        switch (b)
        {
            case "int": case "integer": return new(name, K.Int);
            case "bigint": return new(name, K.BigInt);
            case "smallint": return new(name, K.SmallInt);
            case "tinyint": return new(name, K.TinyInt);
            case "bit": return new(name, K.Bit);
            case "float": case "double": return new(name, a1 is > 0 and <= 24 ? K.Real : K.Float);
            case "real": return new(name, K.Real);
            case "decimal": case "numeric": return new(name, K.Decimal, (byte)(a1 > 0 ? a1 : 18), (byte)Math.Max(a2, 0));
            case "money": case "smallmoney": return new(name, K.Decimal, 19, 4);
            case "datetime": case "datetime2": case "date": case "smalldatetime": return new(name, K.DateTime);
            case "varbinary": case "binary": case "image": case "rowversion": case "timestamp": return new(name, K.VarBinary, Max: a1 < 0 || b == "image");
            // Declared types not listed above, such as time and uniqueidentifier, go on the wire
            // as nvarchar here, where SQL Server sends each in its own type.
            default: return new(name, K.NVarChar, Max: a1 < 0 || b is "text" or "ntext" or "xml");
        }
    }

    /// <summary>The column type from the values of an expression column.</summary>
    public static Col FromValues(string name, IEnumerable<object> values)
    {
        var v = values.FirstOrDefault(x => x != null);
        return v switch
        {
            long => new(name, values.All(x => x is not long l || l is >= int.MinValue and <= int.MaxValue) ? K.Int : K.BigInt),
            double => new(name, K.Float),
            byte[] => new(name, K.VarBinary),
            // a date and time as this stand-in writes them (GETDATE(), CONVERT(datetime, …)) is a datetime
            string when values.All(x => x is null || x is string t && t.Length == 23 && DateTime.TryParseExact(t, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) => new(name, K.DateTime),
            _ => new(name, K.NVarChar),
        };
    }
}

static class Types
{
    /// <summary>Splits a declared type into its lower-case base name and its arguments (-1 for max, 0 when absent).</summary>
    public static (string b, int a1, int a2) Split(string decl)
    {
        var s = (decl ?? "").ToLowerInvariant().Replace("identity", " ").Trim();
        int p = s.IndexOf('(');
        string b = (p < 0 ? s : s[..p]).Trim().Split(' ')[0];
        int a1 = 0, a2 = 0;
        if (p >= 0)
        {
            var args = s[(p + 1)..].TrimEnd(')', ' ').Split(',');
            a1 = args[0].Trim() == "max" ? -1 : int.TryParse(args[0], out var x) ? x : 0;
            if (args.Length > 1) int.TryParse(args[1], out a2);
        }
        return (b, a1, a2);
    }

    public static bool IsText(string decl) => Split(decl).b is "nvarchar" or "varchar" or "nchar" or "char" or "text" or "ntext" or "xml" or "sysname" or "uniqueidentifier";

    static readonly string[] Names = { "int", "bigint", "smallint", "tinyint", "bit", "float", "real", "decimal", "numeric", "money", "datetime", "date", "datetime2", "smalldatetime", "time", "nvarchar", "varchar", "nchar", "char", "ntext", "text", "varbinary", "binary", "image", "uniqueidentifier", "xml" };
    static readonly int[] Ids = { 56, 127, 52, 48, 104, 62, 59, 106, 108, 60, 61, 40, 42, 58, 41, 231, 167, 239, 175, 99, 35, 165, 173, 34, 36, 241 };
    public static object TypeId(string decl) { int i = Array.IndexOf(Names, Split(decl).b); return i < 0 ? null : (long)Ids[i]; }
    public static object TypeName(object id) { int i = Array.IndexOf(Ids, (int)Convert.ToInt64(id)); return i < 0 ? null : Names[i]; }

    /// <summary>max_length as sys.columns and COL_LENGTH give it.</summary>
    public static object MaxLength(string decl)
    {
        var (b, a1, _) = Split(decl);
        // Every decimal and numeric gives 9 here, while SQL Server's length depends on precision:
        // 5, 9, 13 or 17 bytes for precision up to 9, 19, 28 and 38.
        return (long)(b switch
        {
            "int" or "real" or "smalldatetime" => 4, "bigint" or "float" or "datetime" or "money" or "datetime2" => 8,
            "smallint" => 2, "tinyint" or "bit" => 1, "decimal" or "numeric" => 9, "date" => 3, "uniqueidentifier" => 16,
            "nvarchar" or "nchar" => a1 < 0 ? -1 : 2 * Math.Max(a1, 1), "ntext" or "text" or "image" or "xml" => 16,
            _ => a1 < 0 ? -1 : Math.Max(a1, 1),
        });
    }

    static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy/MM/dd HH:mm:ss.FFFFFFF", "yyyy/MM/dd", "yyyyMMdd", "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy" };

    public static DateTime ToDate(object v) => v switch
    {
        string s when s.Trim() == "" => new DateTime(1900, 1, 1),
        string s when DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d) => d,
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d,
        long or double => new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v)),
        _ => throw new SqlError(241, "Conversion failed when converting date and/or time from character string."),
    };

    public static string DateText(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public static double ToDouble(object v) => v switch
    {
        long l => l, double d => d,
        string s when s.Trim() == "" => 0,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        string s when bool.TryParse(s, out var b) => b ? 1 : 0,
        _ => throw new SqlError(8114, "Error converting data type nvarchar to numeric."),
    };

    public static long ToLong(object v) => v switch
    {
        long l => l, double d => (long)d,
        string s when s.Trim() == "" => 0,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
        string s when bool.TryParse(s.Trim(), out var b) => b ? 1 : 0,
        _ => throw new SqlError(245, "Conversion failed when converting the nvarchar value '" + v + "' to data type int."),
    };

    public static string ToText(object v) => v switch
    {
        double d => d.ToString("0.###############", CultureInfo.InvariantCulture),
        byte[] b => "0x" + Convert.ToHexString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    /// <summary>CONVERT / CAST: a value to the SQLite storage of a SQL Server type.</summary>
    public static object Convert2(string type, object v, long style = 0)
    {
        if (v == null) return null;
        var (b, a1, a2) = Split(type);
        // CONVERT(nvarchar, datetime, style): the styles that format dates
        string format = style switch { 23 or 120 or 121 => "yyyy-MM-dd HH:mm:ss", 111 => "yyyy/MM/dd", 112 => "yyyyMMdd", 103 => "dd/MM/yyyy", 101 => "MM/dd/yyyy", 108 => "HH:mm:ss", _ => null };
        // A date converted to text without a style keeps the stored form yyyy-MM-dd HH:mm:ss.fff
        // here. SQL Server's default style instead gives text such as 'Jan  1 2000 12:00AM'.
        if (format != null && IsText(type) && v is string ds && DateTime.TryParse(ds, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dv))
            v = dv.ToString(style == 23 ? "yyyy-MM-dd" : style == 121 ? "yyyy-MM-dd HH:mm:ss.fff" : format, CultureInfo.InvariantCulture);
        switch (Col.FromDecl("", type).Kind)
        {
            case K.Int: case K.BigInt: case K.SmallInt: case K.TinyInt:
                return v is string s && s.Contains('.') ? throw new SqlError(245, "Conversion failed when converting the nvarchar value '" + s + "' to data type " + b + ".") : ToLong(v);
            case K.Bit: return ToLong(v) != 0 ? 1L : 0L;
            case K.Float: case K.Real: return ToDouble(v);
            case K.Decimal: return Math.Round(ToDouble(v), a1 > 0 ? a2 : b.Contains("money") ? 4 : 0, MidpointRounding.AwayFromZero);
            case K.DateTime: var d = ToDate(v); return b == "date" ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DateText(d);
            case K.VarBinary: return v is byte[] ? v : Encoding.Unicode.GetBytes(ToText(v));
            default: var t = ToText(v); return a1 > 0 && t.Length > a1 ? t[..a1] : a1 == 0 && b != "text" && b != "ntext" && t.Length > 30 ? t[..30] : t;
        }
    }
}

/// <summary>Reads the fields of one client message.</summary>
sealed class TdsReader(byte[] b)
{
    public int P;
    public readonly byte[] B = b;
    public bool End => P >= B.Length;
    public byte U8() => B[P++];
    public ushort U16() { P += 2; return BitConverter.ToUInt16(B, P - 2); }
    public uint U32() { P += 4; return BitConverter.ToUInt32(B, P - 4); }
    public ulong U64() { P += 8; return BitConverter.ToUInt64(B, P - 8); }
    public byte[] Bytes(int n) { P += n; return B[(P - n)..P]; }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(2 * n));
    public string BVarChar() => Chars(U8());
    public string UsVarChar() => Chars(U16());

    public void AllHeaders() { int n = (int)U32(); P += n - 4; }

    /// <summary>A parameter value of an RPC: TYPE_INFO then the value, as SQLite stores it; isText tells a string parameter.</summary>
    public object Value(out bool isText)
    {
        byte t = U8(); isText = false;
        switch (t)
        {
            case 0x30: return (long)U8();
            case 0x32: return (long)U8();
            case 0x34: return (long)(short)U16();
            case 0x38: return (long)(int)U32();
            case 0x7F: return (long)U64();
            case 0x3B: return (double)BitConverter.ToSingle(Bytes(4));
            case 0x3E: return BitConverter.ToDouble(Bytes(8));
            case 0x3D: return Fixed(0x6F, 8);
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: { byte ml = U8(); byte n = U8(); return n == 0 ? null : Fixed(t, n); }
            case 0x6A: case 0x6C:
                {
                    U8(); U8(); byte scale = U8(); byte n = U8(); if (n == 0) return null;
                    bool pos = U8() == 1; var mag = new BigInteger(Bytes(n - 1), isUnsigned: true);
                    // A decimal or numeric parameter becomes a double, so digits beyond a double's
                    // precision are lost, unlike SQL Server, which keeps up to 38 digits.
                    return (double)((decimal)mag / (decimal)Math.Pow(10, scale)) * (pos ? 1 : -1);
                }
            case 0x28: { byte n = U8(); if (n == 0) return null; return DayDate(Bytes(3)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
            case 0x2A:
                {
                    byte scale = U8(); byte n = U8(); if (n == 0) return null;
                    var tb = Bytes(n - 3); ulong ticks = 0; for (int i = tb.Length - 1; i >= 0; i--) ticks = ticks * 256 + tb[i];
                    return Types.DateText(DayDate(Bytes(3)).AddTicks((long)ticks * (long)Math.Pow(10, 7 - scale)));
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    bool text = t is 0xE7 or 0xEF or 0xA7 or 0xAF; isText = text;
                    ushort ml = U16(); if (text) P += 5;
                    byte[] data;
                    if (ml == 0xFFFF) data = Plp();
                    else { ushort n = U16(); data = n == 0xFFFF ? null : Bytes(n); }
                    if (data == null) return null;
                    return !text ? data : t is 0xE7 or 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                }
            case 0x63: case 0x23: case 0x22:
                {
                    isText = t != 0x22; U32(); if (t != 0x22) P += 5;
                    int n = (int)U32(); if (n == -1) return null;
                    var data = Bytes(n); return t == 0x22 ? data : t == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                }
            default: throw new SqlError(8016, "The stand-in does not take parameter type 0x" + t.ToString("X2") + ".");
        }
    }

    object Fixed(byte t, int n) => t switch
    {
        0x26 => n switch { 1 => (long)U8(), 2 => (long)(short)U16(), 4 => (long)(int)U32(), _ => (long)U64() },
        0x68 => (long)U8(),
        0x6D => n == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8)),
        0x6E => n == 4 ? (int)U32() / 10000.0 : ((long)U32() << 32 | U32()) / 10000.0,
        0x24 => new Guid(Bytes(16)).ToString(),
        _ => n == 4 ? Types.DateText(new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16()))
                    : Types.DateText(new DateTime(1900, 1, 1).AddDays((int)U32()).AddMilliseconds(Math.Round(U32() / 0.3))),
    };

    static DateTime DayDate(byte[] b) => new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16);

    byte[] Plp()
    {
        ulong total = U64(); if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint n; (n = U32()) != 0;) ms.Write(Bytes((int)n));
        return ms.ToArray();
    }
}

/// <summary>Writes the tokens of a server response.</summary>
sealed class TdsWriter
{
    public readonly MemoryStream M = new();
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    int lastDone = -1;

    public void U8(int v) => M.WriteByte((byte)v);
    public void U16(int v) => M.Write(BitConverter.GetBytes((ushort)v));
    public void U32(long v) => M.Write(BitConverter.GetBytes((uint)v));
    public void U64(long v) => M.Write(BitConverter.GetBytes(v));
    public void Str(string s) => M.Write(Encoding.Unicode.GetBytes(s));
    public void BVarChar(string s) { U8(s.Length); Str(s); }
    public void UsVarChar(string s) { U16(s.Length); Str(s); }

    /// <summary>A token with a 2-byte length before its body.</summary>
    void Sized(int token, Action body)
    {
        U8(token); long at = M.Position; U16(0); body();
        long end = M.Position; M.Position = at; U16((int)(end - at - 2)); M.Position = end;
    }

    public void Error(SqlError e, bool info = false) => Sized(info ? 0xAB : 0xAA, () =>
    {
        U32(e.Number); U8(e.State); U8(info ? 0 : e.Severity); UsVarChar(e.Message); BVarChar("SQLSTANDIN"); BVarChar(""); U32(1);
    });

    public void EnvDatabase(string now, string old) => Sized(0xE3, () => { U8(1); BVarChar(now); BVarChar(old); });
    public void EnvPacketSize(int size) => Sized(0xE3, () => { U8(4); BVarChar(size.ToString()); BVarChar(size.ToString()); });
    public void EnvCollation() => Sized(0xE3, () => { U8(7); U8(5); M.Write(Collation); U8(0); });
    /// <summary>Begin (8), commit (9) or rollback (10) of a transaction, with its descriptor.</summary>
    public void EnvTran(int type, long id) => Sized(0xE3, () =>
    {
        U8(type);
        if (type == 8) { U8(8); U64(id); U8(0); } else { U8(0); U8(8); U64(id); }
    });

    public void LoginAck() => Sized(0xAD, () => { U8(1); M.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar("Microsoft SQL Server"); M.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
    public void Sspi(byte[] data) { U8(0xED); U16(data.Length); M.Write(data); }
    public void ReturnStatus(int v) { U8(0x79); U32(v); }

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); a count of -1 leaves out the count flag.</summary>
    public void Done(int token, int status, int curCmd, long count)
    {
        lastDone = (int)M.Position;
        U8(token); U16(status | (count >= 0 ? 0x10 : 0)); U16(curCmd); U64(Math.Max(count, 0));
    }

    /// <summary>Clears the "more" flag of the last DONE token written.</summary>
    public bool EndLastDone()
    {
        if (lastDone < 0) return false;
        M.GetBuffer()[lastDone + 1] &= 0xFE; return true;
    }

    public void ColMetadata(IList<Col> cols)
    {
        U8(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            // Every column is described with the same flags, nullable included, whereas SQL Server
            // marks NOT NULL and identity columns as such.
            U32(0); U16(0x09);
            switch (c.Kind)
            {
                case K.Int: U8(0x26); U8(4); break;
                case K.BigInt: U8(0x26); U8(8); break;
                case K.SmallInt: U8(0x26); U8(2); break;
                case K.TinyInt: U8(0x26); U8(1); break;
                case K.Bit: U8(0x68); U8(1); break;
                case K.Float: U8(0x6D); U8(8); break;
                case K.Real: U8(0x6D); U8(4); break;
                // Decimals always take the 17-byte form here, while SQL Server sizes them by
                // precision at 5, 9, 13 or 17 bytes.
                case K.Decimal: U8(0x6A); U8(17); U8(c.Prec); U8(c.Scale); break;
                // Date, datetime2 and smalldatetime columns all go out as datetime, so values are
                // rounded to 1/300 second and do not arrive as SQL Server's date or datetime2
                // types.
                case K.DateTime: U8(0x6F); U8(8); break;
                // Text and binary columns that are not max are described with a length of 8000
                // bytes rather than the declared length that SQL Server sends.
                case K.NVarChar: U8(0xE7); U16(c.Max ? 0xFFFF : 8000); M.Write(Collation); break;
                case K.VarBinary: U8(0xA5); U16(c.Max ? 0xFFFF : 8000); break;
            }
            BVarChar(c.Name);
        }
    }

    public void Row(IList<Col> cols, object[] row)
    {
        U8(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i], row[i]);
    }

    void Value(Col c, object v)
    {
        if (v == null)
        {
            if (c.Kind is K.NVarChar or K.VarBinary) { if (c.Max) U64(-1); else U16(0xFFFF); } else U8(0);
            return;
        }
        switch (c.Kind)
        {
            case K.Int: U8(4); U32(Types.ToLong(v)); break;
            case K.BigInt: U8(8); U64(Types.ToLong(v)); break;
            case K.SmallInt: U8(2); U16((int)Types.ToLong(v)); break;
            case K.TinyInt: U8(1); U8((int)Types.ToLong(v)); break;
            case K.Bit: U8(1); U8(v is string s && bool.TryParse(s.Trim(), out var b) ? (b ? 1 : 0) : Types.ToLong(v) != 0 ? 1 : 0); break;
            case K.Float: U8(8); M.Write(BitConverter.GetBytes(Types.ToDouble(v))); break;
            case K.Real: U8(4); M.Write(BitConverter.GetBytes((float)Types.ToDouble(v))); break;
            case K.Decimal:
                {
                    decimal d = Math.Round(v is string ds && decimal.TryParse(ds, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : (decimal)Types.ToDouble(v), c.Scale, MidpointRounding.AwayFromZero);
                    var mag = BigInteger.Abs(new BigInteger(d * (decimal)Math.Pow(10, c.Scale)));
                    U8(17); U8(d >= 0 ? 1 : 0);
                    var bytes = mag.ToByteArray(isUnsigned: true); M.Write(bytes); M.Write(new byte[16 - bytes.Length]);
                    break;
                }
            case K.DateTime:
                {
                    var d = Types.ToDate(v); var day = d.Date;
                    U8(8); U32((long)(day - new DateTime(1900, 1, 1)).TotalDays); U32((long)Math.Round((d - day).TotalMilliseconds * 0.3));
                    break;
                }
            case K.NVarChar: Var(Encoding.Unicode.GetBytes(Types.ToText(v)), c.Max); break;
            case K.VarBinary: Var(v as byte[] ?? Encoding.UTF8.GetBytes(Types.ToText(v)), c.Max); break;
        }
    }

    void Var(byte[] b, bool plp)
    {
        if (!plp) { U16(b.Length); M.Write(b); return; }
        U64(b.Length); if (b.Length > 0) { U32(b.Length); M.Write(b); } U32(0);
    }
}

// A stand-in for SQL Server (stubs/SqlServer): the T-SQL functions and the collation that SQLite lacks.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Functions
{
    public static void Register(SqliteConnection c, Session ses)
    {
        void F(string name, Func<object[], object> f) => c.CreateFunction(name, (object[] a) => f(a.Select(x => x is DBNull ? null : x).ToArray()));
        F("tsql_convert", a => Types.Convert2((string)a[0], a[1], a.Length > 2 ? Types.ToLong(a[2]) : 0));
        F("tsql_tryconvert", a => { try { return Types.Convert2((string)a[0], a[1], a.Length > 2 ? Types.ToLong(a[2]) : 0); } catch (SqlError) { return null; } });
        F("tsql_len", a => a[0] == null ? null : (long)Types.ToText(a[0]).TrimEnd().Length);
        F("charindex", a => a[0] == null || a[1] == null ? null : (long)Types.ToText(a[1]).IndexOf(Types.ToText(a[0]), a.Length > 2 ? Math.Max(0, (int)Types.ToLong(a[2]) - 1) : 0, StringComparison.OrdinalIgnoreCase) + 1);
        F("tsql_left", a => a[0] == null ? null : new string(Types.ToText(a[0]).Take((int)Types.ToLong(a[1])).ToArray()));
        F("tsql_right", a => a[0] == null ? null : new string(Types.ToText(a[0]).TakeLast((int)Types.ToLong(a[1])).ToArray()));
        // A number too wide for the requested length comes back longer than asked, where SQL
        // Server's STR returns asterisks instead.
        F("tsql_str", a => a[0] == null ? null : Types.ToDouble(a[0]).ToString("F" + (a.Length > 2 ? Types.ToLong(a[2]) : 0), CultureInfo.InvariantCulture).PadLeft(a.Length > 1 ? (int)Types.ToLong(a[1]) : 10));
        F("tsql_square", a => a[0] == null ? null : Types.ToDouble(a[0]) * Types.ToDouble(a[0]));
        F("tsql_newid", a => Guid.NewGuid().ToString().ToUpperInvariant());
        F("tsql_dateadd", a => a[1] == null || a[2] == null ? null : Types.DateText(Add((string)a[0], Types.ToLong(a[1]), Types.ToDate(a[2]))));
        F("tsql_datediff", a => a[1] == null || a[2] == null ? null : Diff((string)a[0], Types.ToDate(a[1]), Types.ToDate(a[2])));
        F("tsql_datepart", a => a[1] == null ? null : Part((string)a[0], Types.ToDate(a[1])));
        F("tsql_datename", a => a[1] == null ? null : (string)a[0] is "month" or "mm" or "m" ? Types.ToDate(a[1]).ToString("MMMM", CultureInfo.InvariantCulture)
            : (string)a[0] is "weekday" or "dw" ? Types.ToDate(a[1]).DayOfWeek.ToString() : Types.ToText(Part((string)a[0], Types.ToDate(a[1]))));
        F("tsql_objname", a => a[0] == null ? null : Types.ToText(a[0]).Split('.')[^1].Trim().Trim('[', ']', '"'));
        F("tsql_typename", a => Types.Split((string)a[0]).b);
        F("tsql_typeid", a => Types.TypeId((string)a[0]));
        F("type_name", a => a[0] == null ? null : Types.TypeName(a[0]));
        F("tsql_maxlen", a => Types.MaxLength((string)a[0]));
        F("tsql_charlen", a => Types.IsText((string)a[0]) ? (long)(Types.Split((string)a[0]).a1 is var n && n == 0 ? 1 : n) : null);
        F("tsql_isidentity", a => ((string)a[0] ?? "").Contains("identity", StringComparison.OrdinalIgnoreCase) ? 1L : 0L);
        F("db_id", a => { var l = Server.Databases(); int i = l.FindIndex(d => d.Equals(a.Length > 0 && a[0] != null ? Types.ToText(a[0]) : ses.Db, StringComparison.OrdinalIgnoreCase)); return i < 0 ? null : (long)i + 1; });
    }

    /// <summary>
    /// Any part not listed, including microsecond and nanosecond, adds days here, while SQL Server
    /// adds those units or rejects an unknown part.
    /// </summary>
    static DateTime Add(string part, long n, DateTime d) => part switch
    {
        "year" or "yy" or "yyyy" => d.AddYears((int)n),
        "quarter" or "qq" or "q" => d.AddMonths(3 * (int)n),
        "month" or "mm" or "m" => d.AddMonths((int)n),
        "week" or "wk" or "ww" => d.AddDays(7 * n),
        "hour" or "hh" => d.AddHours(n),
        "minute" or "mi" or "n" => d.AddMinutes(n),
        "second" or "ss" or "s" => d.AddSeconds(n),
        "millisecond" or "ms" => d.AddMilliseconds(n),
        _ => d.AddDays(n),
    };

    static object Diff(string part, DateTime a, DateTime b) => part switch
    {
        "year" or "yy" or "yyyy" => (long)(b.Year - a.Year),
        "quarter" or "qq" or "q" => (long)((b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3),
        "month" or "mm" or "m" => (long)((b.Year - a.Year) * 12 + b.Month - a.Month),
        "week" or "wk" or "ww" => (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7),
        "hour" or "hh" => (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)),
        "minute" or "mi" or "n" => (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)),
        "second" or "ss" or "s" => (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)),
        "millisecond" or "ms" => (long)(b - a).TotalMilliseconds,
        _ => (long)(b.Date - a.Date).TotalDays,
    };

    static long Trunc(DateTime d, long unit) => d.Ticks / unit;

    /// <summary>
    /// Weekday counts Sunday as 1 whatever SET DATEFIRST says, which matches SQL Server only under
    /// its U.S. English default.
    /// </summary>
    static object Part(string part, DateTime d) => (long)(part switch
    {
        "year" or "yy" or "yyyy" => d.Year,
        "quarter" or "qq" or "q" => (d.Month - 1) / 3 + 1,
        "month" or "mm" or "m" => d.Month,
        "dayofyear" or "dy" or "y" => d.DayOfYear,
        "weekday" or "dw" => (int)d.DayOfWeek + 1,
        "hour" or "hh" => d.Hour,
        "minute" or "mi" or "n" => d.Minute,
        "second" or "ss" or "s" => d.Second,
        "millisecond" or "ms" => d.Millisecond,
        _ => d.Day,
    });
}

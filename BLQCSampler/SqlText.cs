/*
 * Doubles single quotes for SQL string literals; EscapeTwice serves text nested in a literal, and
 * null passes through.
 */
namespace BLQCSampler
{
    internal static class SqlText
    {
        internal static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        internal static string EscapeTwice(string value)
        {
            return Escape(Escape(value));
        }
    }
}

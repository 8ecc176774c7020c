namespace BLTest
{
    internal static class SqlText
    {
        /* Escape a value for a quoted SQL literal */
        public static string Quote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /* Escape a value for a literal that sits inside another quoted literal */
        public static string QuoteNested(string value)
        {
            // Each quote becomes four, so two levels of unquoting leave a single quote.
            return value == null ? null : value.Replace("'", "''''");
        }
    }
}

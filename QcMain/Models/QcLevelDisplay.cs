/*
 * Builds display captions for control levels, giving levels 1 to 3 fixed labels and passing other
 * values through.
 */
using System;

namespace QcMain.Models
{
    // متن نمایشی سطح کنترل
    public static class QcLevelDisplay
    {
        public static string Format(int levelNumber)
        {
            switch (levelNumber)
            {
                case 1:
                    return "Level 1(normal)";
                case 2:
                    return "Level 2(high)";
                case 3:
                    return "Level 3(low)";
                default:
                    return "Level " + levelNumber;
            }
        }

        /// <summary>
        /// Adds one to the zero-based index, so index 0 yields Level 1(normal).
        /// </summary>
        public static string FormatFromIndex(int zeroBasedIndex)
        {
            return Format(zeroBasedIndex + 1);
        }

        public static string Format(string level)
        {
            if (string.IsNullOrWhiteSpace(level))
                return "";
            // Text is trimmed before parsing; "5" parses to 5, falls outside 1 to 3, and is
            // returned as "5".
            int number = ParseNumber(level.Trim());
            return number >= 1 && number <= 3 ? Format(number) : level.Trim();
        }

        private static int ParseNumber(string s)
        {
            int number;
            if (int.TryParse(s, out number))
                return number;
            // When the text is not a whole number, digits are searched from 3 down, so "L12" has
            // no 3, matches 2 and becomes level 2; text with none of these digits gives 0.
            if (s.IndexOf("3", StringComparison.Ordinal) >= 0)
                return 3;
            if (s.IndexOf("2", StringComparison.Ordinal) >= 0)
                return 2;
            if (s.IndexOf("1", StringComparison.Ordinal) >= 0)
                return 1;
            return 0;
        }
    }
}

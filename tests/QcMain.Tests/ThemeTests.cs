/*
 * Checks the digit helpers: Persian and Arabic-Indic digits become Latin with other characters
 * kept, and Latin digits in strings or integers become Persian.
 */
using QcMain.Theme;
using Xunit;

namespace QcMain.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void DigitsConvertBetweenPersianArabicAndLatin()
        {
            Assert.Equal("1403/02/15 ران 7.5", FigmaWindowsTheme.ToLatinDigits("۱۴۰۳/۰۲/۱۵ ران ٧.٥"));
            Assert.Equal("Run ۱۲ - ۰۹:۳۰", FigmaWindowsTheme.ToPersianDigits("Run 12 - 09:30"));
            Assert.Equal("۲۰۲۶", FigmaWindowsTheme.ToPersianDigits(2026));
        }
    }
}

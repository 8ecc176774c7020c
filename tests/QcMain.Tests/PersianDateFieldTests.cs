/*
 * Checks FigmaPersianDateField. Persian-digit input is stored as zero-padded Latin text and
 * converted to and from a Gregorian DateTime. DateChanged fires when DateValue is assigned but not
 * for SetDate with false, and invalid text clears the value and sets HasError.
 */
using System;
using QcMain.Controls;
using Xunit;

namespace QcMain.Tests
{
    public class PersianDateFieldTests
    {
        [Fact]
        public void ValidPersianDateInPersianOrLatinDigitsRoundTrips()
        {
            var field = new FigmaPersianDateField();
            int changed = 0;
            field.DateChanged += delegate { changed++; };

            field.DateValue = "۱۴۰۵/۰۹/۱۹";
            Assert.False(field.HasError);
            Assert.Equal("1405/09/19", field.DateValue);
            Assert.Equal(1, changed);
            DateTime date;
            Assert.True(FigmaPersianDateField.TryParse(field.DateValue, out date));
            Assert.Equal(new DateTime(2026, 12, 10), date);
            Assert.Equal("1405/09/19", FigmaPersianDateField.FormatLatin(date));

            // The false argument keeps DateChanged silent, so the count stays at 1, while 1/1 is
            // still padded to 01/01.
            field.SetDate("1403/1/1", false);
            Assert.Equal("1403/01/01", field.DateValue);
            Assert.Equal(1, changed);
            Assert.True(FigmaPersianDateField.TryParse(field.DateValue, out date));
            Assert.Equal(new DateTime(2024, 3, 20), date);
        }

        [Fact]
        public void InvalidPersianDateSetsHasError()
        {
            var field = new FigmaPersianDateField();
            DateTime date;
            // The three cases are a month of 13, a 30th day of month 12 that the field rejects in
            // 1404, and letters in place of the month.
            foreach (var text in new[] { "1405/13/40", "1404/12/30", "۱۴۰۵/ab/۱۰" })
            {
                field.DateValue = text;
                Assert.True(field.HasError, text);
                Assert.Equal("", field.DateValue);
                Assert.False(FigmaPersianDateField.TryParse(text, out date), text);
            }
            // A valid date after invalid ones clears HasError.
            field.DateValue = "1405/09/19";
            Assert.False(field.HasError);
        }
    }
}

/*
 * Each window's numeric value is its length in days: 7, 30 or 365.
 */
namespace QcMain.Models
{
    public enum QcPeriodWindow
    {
        Week = 7,
        Month = 30,
        Year = 365
    }
}

/*
 * Interval kinds, with Unknown 0 as the default, followed by five schedule kinds.
 */
namespace QcMain.Services
{
    public enum QcControlIntervalKind
    {
        Unknown = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Weekdays = 4,
        BySchedule = 5
    }
}

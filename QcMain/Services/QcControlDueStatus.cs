/*
 * Due states, with None 0 as the default, followed by Completed, DueToday and Overdue.
 */
namespace QcMain.Services
{
    public enum QcControlDueStatus
    {
        None = 0,
        Completed = 1,
        DueToday = 2,
        Overdue = 3
    }
}

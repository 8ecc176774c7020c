/*
 * Two dashboard status modes with fixed values: Operational 0, Period 1.
 */
namespace QcMain.Models
{
    public enum QcDashboardStatusMode
    {
        Operational = 0,
        Period = 1
    }
}

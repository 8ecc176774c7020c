/*
 * Two-level action severity with fixed values: Warning 0, Critical 1.
 */
namespace QcMain.Models
{
    public enum QcActionSeverity
    {
        Warning = 0,
        Critical = 1
    }
}

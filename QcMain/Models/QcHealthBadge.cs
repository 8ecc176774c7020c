/*
 * Three health levels in ascending numeric order: Normal 0, Warning 1, Critical 2.
 */
namespace QcMain.Models
{
    public enum QcHealthBadge
    {
        Normal = 0,
        Warning = 1,
        Critical = 2
    }
}

/*
 * Three patient-code rules, with SavedCode as the zero default.
 */
namespace QcMain.Models
{
    public enum QcLisPatientRule
    {
        SavedCode = 0,
        AskEachTime = 1,
        FirstPatientOfDay = 2
    }
}

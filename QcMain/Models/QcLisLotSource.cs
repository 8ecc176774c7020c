/*
 * Four lot sources: Auto, SpecimenId, PatientId or Manual, with Auto as the zero default.
 */
namespace QcMain.Models
{
    public enum QcLisLotSource
    {
        Auto = 0,
        SpecimenId = 1,
        PatientId = 2,
        Manual = 3
    }
}

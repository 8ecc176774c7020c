/*
 * Fourteen control kinds with fixed values 0 through 13, beginning with AnalyteControl as the
 * default value.
 */
namespace QcMain.Models
{
    public enum QcControlKind
    {
        AnalyteControl = 0,
        TTest = 1,
        EsrReader = 2,
        Precision = 3,
        CheckTest = 4,
        Bilirubinometer = 5,
        DistilledWater = 6,
        UrineStrip = 7,
        SsaQual = 8,
        H2O2 = 9,
        Banzedin = 10,
        OdOs = 11,
        Centrifuge = 12,
        Duplicate = 13
    }
}

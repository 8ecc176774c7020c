/*
 * Three control categories with fixed values: Analyte 0, Method 1, ResultProcess 2.
 */
namespace QcMain.Models
{
    public enum QcControlCategory
    {
        Analyte = 0,
        Method = 1,
        ResultProcess = 2
    }
}

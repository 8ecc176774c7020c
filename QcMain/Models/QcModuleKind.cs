/*
 * Module kinds are numbered from 1, so the default value 0 matches none of them.
 */
namespace QcMain.Models
{
    public enum QcModuleKind
    {
        Biochemistry = 1,
        Hematology = 2,
        Hormone = 3,
        Microbiology = 4,
        General = 5,
        UrineAnalysis = 6,   // نورمال ادرار
        Immuno = 7           // ایمنوشیمی
    }
}

/*
 * Rule outcome levels: None 0 as the default, then Warning 1 and Reject 2.
 */
namespace QcMain.Models
{
    public enum QcRuleSeverity
    {
        None = 0,
        Warning = 1,
        Reject = 2
    }
}

using QcMain.Services;

namespace QcMain.Models
{
    // یک مورد نقض قانون کنترل کیفی روی نمودار وسترگارد
    public sealed class QcRuleViolation
    {
        public string Code { get; set; }             // مثل "1-3s" یا "R4s"
        public string Scope { get; set; }            // "" یا نام سرم مرجع در مقایسه بین سرم
        public QcRuleSeverity Severity { get; set; }

        /// <summary>
        /// Scope joins the caption only when it is non-empty. Code "R4s" with Scope "A" gives "R4s
        /// (A)", and with no Scope just "R4s".
        /// </summary>
        public string Caption
        {
            get { return string.IsNullOrEmpty(Scope) ? Code : Code + " (" + Scope + ")"; }
        }
    }
}

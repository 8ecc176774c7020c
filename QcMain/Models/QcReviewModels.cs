using System.Collections.Generic;
using QcMain.Services;

namespace QcMain.Models
{
    // یک نمونه در سری بررسی/ثبت کنترل
    public sealed class QcReviewPoint
    {
        public int Level { get; set; }                    // 0 = سطح پایه (مبنای سرم)، 1/2/3 = سطح واقعی، 4 = سطح VI
        public string Date { get; set; }
        public System.DateTime SortDate { get; set; }
        public string Run { get; set; }
        public double Value { get; set; }

        /// <summary>
        /// Z and Bias are results, and ResetResults sets both back to 0.
        /// </summary>
        public double Z { get; set; }
        public double Bias { get; set; }                  // (مقدار − هدف) / هدف × ۱۰۰
        /// <summary>
        /// The setter is private, so this list is never replaced. ResetResults clears it in place,
        /// and anyone holding the same reference sees it empty.
        /// </summary>
        public List<QcRuleViolation> Violations { get; private set; }  // قوانین شوارت-وسترگارد نقض‌شده

        public bool Changed { get; set; }

        // هویت ثبت در لیست کنترل روزمرّه
        public string QcId { get; set; }              // CONTROL.QuCode یا «K» + IN_SERUM_KIT.Code
        public string InstrumentCode { get; set; }
        public string InstrumentCaption { get; set; }
        public string SerumSerial { get; set; }
        public string Company { get; set; }
        public string SerumName { get; set; }

        public QcReviewPoint()
        {
            Violations = new List<QcRuleViolation>();
        }

        /// <summary>کلید یکتای ردیف‌های چند‌سطحی در دیتاگرید روزمرّه (تاریخ+شماره کنترل).</summary>
        public string RunKey { get { return SortDate.ToString("yyyyMMdd") + "|" + Run; } }

        /// <summary>
        /// The highest severity wins, which depends on the enum values rising with severity. With
        /// no violations the result is None.
        /// </summary>
        public QcRuleSeverity Severity
        {
            get
            {
                QcRuleSeverity s = QcRuleSeverity.None;
                foreach (QcRuleViolation v in Violations)
                    if (v.Severity > s) s = v.Severity;
                return s;
            }
        }

        /// <summary>آیا این نمونه از CONTROL/IN_SERUM_KIT پشتیبانی‌کننده با فرم ثبت کنترل ویرایش می‌شود؟</summary>
        public bool CanEdit { get { return Level >= 1 && Level <= 3 && !string.IsNullOrEmpty(QcId); } }
    }

    // یک سطح از کنترل کیفی برای نمایش روی نمودار
    public sealed class QcReviewLevelSeries
    {
        /// <summary>
        /// This number shares its scale with QcReviewPoint.Level, where 4 also marks the VI level.
        /// </summary>
        public const int ViLevel = 4;

        /// <summary>0 = سطح پایه از خود سرم (LevelId=0). 1/2/3 = سطوح کنترل. 4 = سطح VI.</summary>
        public int Level { get; set; }
        public string SerumSerial { get; set; }
        public string Company { get; set; }
        public string SerumName { get; set; }

        public bool HasKitLimits { get; set; }        // آیا کیت سرم مشخصات Min/Max دارد؟
        public double Target { get; set; }
        public double KitSd { get; set; }             // SD ساخت شرکت (قبل از هر تبدیل)
        public double Min { get; set; }
        public double Max { get; set; }
        public double TEa { get; set; }               // TEa% کنترل
        public bool HasSerumBias { get; set; }        // بیاس مشترک پایه سرم (InSerumTest.Bias)
        public double SerumBias { get; set; }

        public List<QcReviewPoint> Points { get; private set; }
        public List<double> FixedValues { get; private set; }

        public bool IsComputed { get; set; }
        public QcReviewBasis EffectiveBasis { get; set; }   // پایه واقعاً محاسبه‌شده
        public string Message { get; set; }

        public QcReviewLevelSeries(int level)
        {
            Level = level;
            Points = new List<QcReviewPoint>();
            FixedValues = new List<double>();
        }

        public bool IsVi { get { return Level == ViLevel; } }
        /// <summary>
        /// Level 4 shows as "VI" and every other level as "L" plus its number, so the base level
        /// shows as "L0".
        /// </summary>
        public string LevelCaption { get { return IsVi ? "VI" : ("L" + Level); } }

        public double LabMean { get; set; }
        public double LabSd { get; set; }
        public double ReferenceMean { get; set; }
        public double ReferenceSd { get; set; }
        public double Cv { get; set; }
        public double MeanBias { get; set; }
        public double Tae { get; set; }
        public double Sigma { get; set; }

        /// <summary>
        /// Only computed values are cleared. Inputs such as Target, limits, TEa, the points
        /// themselves and EffectiveBasis keep their values.
        /// </summary>
        public void ResetResults()
        {
            LabMean = LabSd = ReferenceMean = ReferenceSd = Cv = MeanBias = Tae = Sigma = 0;
            IsComputed = false;
            Message = "";
            foreach (QcReviewPoint p in Points)
            {
                p.Z = 0;
                p.Bias = 0;
                p.Violations.Clear();
            }
        }
    }
}

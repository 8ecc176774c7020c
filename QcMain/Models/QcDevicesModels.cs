using System;
using System.Collections.Generic;
using System.Windows.Forms;
using QcMain.Services;

namespace QcMain.Models
{
    /// <summary>آیتم انتخاب و افزودن کنترل به دستگاه.</summary>
    public sealed class QcControlTypeItem
    {
        public QcControlKind Kind { get; set; }
        public string TitleFa { get; set; }
        public string SubtitleFa { get; set; }
        public bool IsRecommended { get; set; }
        public bool RequiresInstrument { get; set; }
    }

    /// <summary>انتخاب کاربر بعد از شروع کنترل از داشبورد.</summary>
    public sealed class QcDailyControlSession
    {
        public string FormId { get; set; }
        public string QcFormName { get; set; }
        public string TitleFa { get; set; }
        public string InstrumentCode { get; set; }
        public string InstrumentCaption { get; set; }
        public string Date { get; set; }
        public int LevelIndex { get; set; }
        public string ProgramCode { get; set; }
        public string ProgramName { get; set; }
        public string SerumSerial { get; set; }
        public string Company { get; set; }
        public string SerumCaption { get; set; }
        public string Run { get; set; }
        public bool IsNewRun { get; set; }
        public bool HasInstrument { get; set; }
        public bool HasSerum { get; set; }
        public IList<string> ExistingRuns { get; set; }

        public string LevelText
        {
            // An index outside 0 to 2 is shown as the first level instead of being passed through.
            get { return QcLevelDisplay.FormatFromIndex(LevelIndex < 0 || LevelIndex > 2 ? 0 : LevelIndex); }
        }

        public bool CanQuickStart
        {
            // Quick start needs an instrument, a serum and a non-blank run together.
            get { return HasInstrument && HasSerum && !string.IsNullOrWhiteSpace(Run); }
        }
    }

    // یک آیتم در لیست اقدامات
    public class QcActionItem
    {
        public QcActionSeverity Severity { get; set; }
        public string ModuleTitle { get; set; }     // مثلاً "برنامه کنترل درون آزمایشگاهی"
        public string Message { get; set; }         // متن اقدام
        public string TimeLabel { get; set; }       // زمان نسبی "۲ ساعت پیش"
        public string QcFormCode { get; set; }       // کلید یکتا: QcMr100, isw100, ... یا Kit
        public DateTime OccurredAt { get; set; }    // Kind=Local — برای فیلتر «امروز» و TimeLabel
    }

    // ردیف جدول لیست دستگاه‌ها (خلاصه وضعیت کنترل)
    public class QcDeviceSummary
    {
        public string InstrumentCode { get; set; }
        public string InstrumentName { get; set; }
        public string InstrumentType { get; set; }
        public string DepartmentTitle { get; set; }   // گروه کاری (بخش) دستگاه — برای فیلتر داشبورد مشترک
        public string QcFormId { get; set; }
        public string WizardType { get; set; }
        public string ControlName { get; set; }
        public string LotLabel { get; set; }                 // کنترل فعال (نام + سطح‌ها یا «بدون کنترل»)
        public int TestCount { get; set; }
        public int StableCount { get; set; }
        public int WarningCount { get; set; }
        public int OutOfControlCount { get; set; }
        public QcHealthBadge HealthBadge { get; set; }
        public string StatusCaption { get; set; }              // مثلاً «۲ آزمایش پایدار، ۲ هشدار»
        /// <summary>False وقتی Stable/Warning/Out تعداد آزمایش هستند (دستگاه‌نما).</summary>
        public bool CountsAreDays { get; set; }

        public int TotalStatusCount { get { return StableCount + WarningCount + OutOfControlCount; } }

        public double StableRatio
        {
            get
            {
                int t = TotalStatusCount;
                // With no statuses the item counts as fully stable. For example, 6 stable, 2
                // warning and 0 out gives a StableRatio of 0.75 and a WarningRatio of 0.25.
                return t <= 0 ? 1 : (double)StableCount / t;
            }
        }

        public double WarningRatio
        {
            get
            {
                int t = TotalStatusCount;
                // With no statuses the warning share is 0, so StableRatio plus WarningRatio still
                // adds up to 1.
                return t <= 0 ? 0 : (double)WarningCount / t;
            }
        }
    }

    // خلاصه وضعیت کنترل یک ماژول در داشبورد
    public class QcModuleSummary
    {
        public QcModuleKind Kind { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public int DeviceCount { get; set; }
        public int TestCount { get; set; }
        public int StableCount { get; set; }
        public int WarningCount { get; set; }
        public int OutOfControlCount { get; set; }
        public QcHealthBadge HealthBadge { get; set; }
        public string StatusCaption { get; set; }
        public bool CountsAreDays { get; set; }
        public string WizardType { get; set; }
        public string QcFormId { get; set; }

        public int TotalStatusCount { get { return StableCount + WarningCount + OutOfControlCount; } }

        public double StableRatio
        {
            get
            {
                int t = TotalStatusCount;
                // The same rule as the device summary applies: zero statuses give 1 stable, 0
                // warning and 0 out.
                return t <= 0 ? 1 : (double)StableCount / t;
            }
        }

        public double WarningRatio
        {
            get
            {
                int t = TotalStatusCount;
                return t <= 0 ? 0 : (double)WarningCount / t;
            }
        }

        public double OutRatio
        {
            get
            {
                int t = TotalStatusCount;
                return t <= 0 ? 0 : (double)OutOfControlCount / t;
            }
        }
    }

    /// <summary>یک تخصیص کنترل به دستگاه (جدول Control).</summary>
    public sealed class QcIControlRow
    {
        public string Code { get; set; }
        public string InstrumentCode { get; set; }
        public QcControlKind Kind { get; set; }
        public string KindTitle { get; set; }        // عنوان نوع کنترل (برای نمایش جدولی)
        public string Name { get; set; }
        public string Level { get; set; }
        public string Interval { get; set; }
        public string IntervalDisplay { get { return QcControlSchedule.FormatDisplay(Interval); } }
        public string Executor { get; set; }
        public bool Active { get; set; }
        public string Note { get; set; }
        public int Order { get; set; }
        public bool IsProgram { get; set; }
        public List<string> LevelIds { get; set; }   // چند سطح — اورد (ش=۱) / دستی؛ سرولت (ش=۲)
        public string ActiveText { get { return Active ? "فعال" : "غیرفعال"; } }

        /// <summary>عنوان نمایشی: اورد/دستی = کد/حروف واقعی؛ سرولت = نام نوع کنترل.</summary>
        public string DisplayTitle
        {
            get
            {
                // Program and analyte rows show their own trimmed name. A blank name falls back to
                // KindTitle, then to the catalog title.
                if (IsProgram || Kind == QcControlKind.AnalyteControl)
                    return string.IsNullOrWhiteSpace(Name) ? KindTitle ?? QcControlTypeCatalogSafeTitle() : Name.Trim();
                return KindTitle ?? QcControlTypeCatalogSafeTitle();
            }
        }

        /// <summary>سطح‌های تخصیصی: «Level 1(normal) و Level 2(high)».</summary>
        public string LevelText
        {
            get
            {
                // LevelIds takes precedence over Level. Several ids are joined with the Persian
                // comma, and a blank Level with no ids shows the all-levels title.
                if (LevelIds != null && LevelIds.Count > 0)
                {
                    List<string> parts = new List<string>();
                    foreach (string lid in LevelIds)
                        parts.Add(QcLevelDisplay.Format(lid));
                    return string.Join("، ", parts);
                }
                return string.IsNullOrWhiteSpace(Level) ? QcControlTypeCatalog.AllLevelsTitle : QcLevelDisplay.Format(Level);
            }
        }

        public string NoteText { get { return string.IsNullOrWhiteSpace(Note) ? "بدون توضیح" : Note; } }

        private string QcControlTypeCatalogSafeTitle()
        {
            // If the catalog lookup throws, the enum name is shown instead, so the display title
            // always has text.
            try { return QcControlTypeCatalog.TitleOf(Kind); }
            catch { return Kind.ToString(); }
        }
    }

    /// <summary>ارتباط آزمون کنترل با آزمون آزمایشگاه (LIS).</summary>
    public sealed class QcILisRow
    {
        public string Code { get; set; }
        public string InstrumentCode { get; set; }
        public string TestCode { get; set; }
        public string TestName { get; set; }
        public string LisCode { get; set; }
        public string Unit { get; set; }
        public bool Active { get; set; }
        public string Note { get; set; }
        public string ActiveText { get { return Active ? "فعال" : "غیرفعال"; } }
        public string NoteText { get { return string.IsNullOrWhiteSpace(Note) ? "بدون توضیح" : Note; } }
    }

    /// <summary>تنظیمات دریافت خودکار نتایج کنترل کیفی (IControlResult) برای یک دستگاه.
    /// هر دستگاه فقط در یک حالت و با یک پروتکل کار می‌کند:
    ///   DirectDevice — اتصال مستقیم با کابل سریال یا تلنت TCP (پروتکل قابل انتخاب: عمومی یا دستگاهی).
    ///   Journal      — پایش فولدر خروجی دستگاهی که نرم‌افزار تولیدکننده روی روتر نصب شده (CSV یا HL7/ASTM v2).</summary>
    public sealed class QcLisProfile
    {
        public string InstrumentCode { get; set; }
        /// <summary>حالت دریافت خودکار (پیش‌فرض: سریال مستقیم — سازگار با کابل‌کشی موجود).</summary>
        public QcLisReceiveMode Mode { get; set; }
        /// <summary>شناسهٔ پروتکل دستگاه، مثلاً generic-astm (در حالت اتصال مستقیم).</summary>
        public string DeviceProfileId { get; set; }
        /// <summary>پورت سریال متصل (حالت اتصال مستقیم).</summary>
        public string ComPort { get; set; }
        /// <summary>پورت TCP متصل (حالت اتصال مستقیم). 0 = غیرفعال.</summary>
        public int TcpPort { get; set; }
        /// <summary>مسیر فولدر خروجی داده‌های مرتب شده دستگاه در روتر (حالت پایش فولدر).</summary>
        public string JournalFolder { get; set; }
        /// <summary>فرمت مرتب شده: CSV یا HL7v2 (یا همان Csv / Hl7v2 قدیمی).</summary>
        public string JournalFormat { get; set; }
        /// <summary>نام ماشین داخل پیام HL7/ASTM (اختیاری — خالی = هرچیز؛ مثلاً "Yumizen H2500").</summary>
        public string JournalMachine { get; set; }
        /// <summary>آیا به بیمار نیاز است.</summary>
        public QcLisPatientRule PatientRule { get; set; }
        /// <summary>نماد بیمار ثابت در حالت تعیین خودکار.</summary>
        public string PatientCode { get; set; }
        /// <summary>روش تعیین سرم و سری.</summary>
        public QcLisLotSource LotSource { get; set; }
        public bool Active { get; set; }

        /// <summary>
        /// A null code is stored as "". The profile starts active, in direct mode, with TCP port 0.
        /// </summary>
        public static QcLisProfile CreateDefault(string instrumentCode)
        {
            return new QcLisProfile
            {
                InstrumentCode = instrumentCode ?? "",
                Mode = QcLisReceiveMode.DirectDevice,
                DeviceProfileId = "generic-astm",
                ComPort = "",
                TcpPort = 0,
                JournalFolder = "",
                JournalFormat = "",
                JournalMachine = "",
                PatientRule = QcLisPatientRule.AskEachTime,
                PatientCode = "",
                LotSource = QcLisLotSource.Auto,
                Active = true
            };
        }
    }

    /// <summary>پرسنل اختصاص‌یافته به دستگاه</summary>
    public sealed class QcIWorkerRow
    {
        public string Code { get; set; }
        public string PersonelCode { get; set; }
        public string PersonelName { get; set; }
        public string UserType { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    // آیتم عمومی برای کمبوها (هم سرم، هم سطح)
    public sealed class QcNamedItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Secondary { get; set; }   // مثل شرکت سازنده برای سرم
        public object Tag { get; set; }         // منبع اصلی: InSerumDto یا نمونه انتخاب‌شده

        public QcNamedItem(string id, string title)
        {
            // Secondary starts as "" so combo code can read it without a null check. Tag is left
            // null.
            Id = id;
            Title = title;
            Secondary = "";
        }

        /// <summary>
        /// A WinForms combo box displays items through ToString, and a null Title shows as empty.
        /// </summary>
        public override string ToString()
        {
            return Title ?? "";
        }
    }
}

/*
 * Transfer shapes for synchronising with a web API: instrument and control-serum records read from
 * JSON, each serum carrying its per-test settings. Two tallies record what a sync did: one for
 * rows written to local tables and one for a push of laboratory data to the central server. The
 * persist tally renders itself as a multi-line Persian summary, and the push result keeps the keys
 * it sent.
 */
using System.Collections.Generic;

namespace QcMain.Models
{
    // ورودی : دستگاه از API
    // DTO سبک فقط برای نقل و انتقال JSON

    public class WebInstrumentDto
    {
        /// <summary>
        /// Every instrument field, including price, dates and counts, is held as a string, so any
        /// numeric or date parsing is left to whoever reads the DTO.
        /// </summary>
        public string Code { get; set; }
        public string SerialNo { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string AliasName { get; set; }
        public string Model { get; set; }
        public string Recognition { get; set; }
        public string Company { get; set; }
        public string Country { get; set; }
        public string Price { get; set; }
        public string TreatyCompany { get; set; }
        public string TcTel { get; set; }
        public string SupportCompany { get; set; }
        public string ScTel { get; set; }
        public string Warranty { get; set; }
        public string WPeriod { get; set; }
        public string Support { get; set; }
        public string SPeriod { get; set; }
        public string Calibration { get; set; }
        public string Voltage { get; set; }
        public string Ampere { get; set; }
        public string Volume { get; set; }
        public string Scale { get; set; }
        public string BranchCount { get; set; }
        public string BranchRadius { get; set; }
        public string InstrumentRelated { get; set; }
        public string Station { get; set; }
        public string DocumentId { get; set; }
        public string BuyDate { get; set; }
        public string EnterDate { get; set; }
        public string Condition { get; set; }
        public string Installer { get; set; }
        public string InstallerTel { get; set; }
        public string InstallDate { get; set; }
        public string WorkedDate { get; set; }
        public string Special { get; set; }
        public string Description { get; set; }

        public string WorkGroupName { get; set; }

        public string InsTypeNameFa { get; set; }

        public string LaboratoryCode { get; set; }
    }

    // ورودی : سرم کنترل آزمایشگاه از API
    public class WebSerumDto
    {
        public string Serial { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string Type { get; set; }            // نوع سرم
        public string Level { get; set; }           // سطح (برای نمایش)
        public string Sd { get; set; }
        public string Description { get; set; }
        public string FormId { get; set; }          // فرم‌های پشتیبانی سرم (چند عدد با |)
        public string StartDate { get; set; }       // تاریخ شروع اعتبار
        public string EndDate { get; set; }         // تاریخ پایان اعتبار
        /// <summary>
        /// A plain bool, so a JSON record that leaves it out deserialises as false.
        /// </summary>
        public bool Default { get; set; }           // کیت پیش‌فرض
        public string State { get; set; }           // O یا R — رد همان کیت
        public string AddedByUserId { get; set; }   // کاربر اصلی
        public string AddedByName { get; set; }
        public string AddedAt { get; set; }         // زمان اصلی ثبت (ISO-8601 UTC)
        /// <summary>
        /// No constructor creates this list, so a serum without tests may leave it null.
        /// </summary>
        public List<WebSerumTestDto> Tests { get; set; }
    }

    public class WebSerumTestDto
    {
        public string TestCode { get; set; }
        public string Metude { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Target, Min, Max, Sd2, Cv and Bias are text, not numbers, so blank or malformed values
        /// survive deserialisation and must be parsed by the consumer.
        /// </summary>
        public string Target { get; set; }
        public string Min { get; set; }
        public string Max { get; set; }
        public string Sd2 { get; set; }
        public string Cv { get; set; }
        public string Bias { get; set; }
        /// <summary>
        /// Active and Order are typed values and default to false and 0 when absent from the JSON.
        /// </summary>
        public bool Active { get; set; }
        public int Order { get; set; }
    }

    // خروجی اعمال شده ها در جدول

    public class SyncPersistResult
    {
        /// <summary>
        /// Each counter starts at 0 and is raised by the code that writes the matching rows; the
        /// groups share an inserted, updated, skipped, failed and deleted pattern, though not every
        /// group has every kind.
        /// </summary>
        public int InstrumentsInserted { get; set; }
        public int InstrumentsUpdated { get; set; }
        public int InstrumentsSkipped { get; set; }
        public int InstrumentsFailed { get; set; }

        public int InstrumentsDeleted { get; set; }
        public int InstrumentsRestored { get; set; }

        public int SerumInserted { get; set; }
        public int SerumUpdated { get; set; }
        public int SerumSkipped { get; set; }
        public int SerumFailed { get; set; }

        public int RolesInserted { get; set; }
        public int RolesUpdated { get; set; }
        public int RolesFailed { get; set; }

        public int UsersInserted { get; set; }
        public int UsersUpdated { get; set; }
        public int UsersSkipped { get; set; }
        public int UsersFailed { get; set; }

        public int WorkersInserted { get; set; }
        public int WorkersUpdated { get; set; }
        public int WorkersSkipped { get; set; }
        public int WorkersFailed { get; set; }
        public int WorkersDeleted { get; set; }

        public int WorkGroupsInserted { get; set; }
        public int WorkGroupsUpdated { get; set; }
        public int WorkGroupsSkipped { get; set; }
        public int WorkGroupsFailed { get; set; }
        public int WorkGroupsDeleted { get; set; }

        public int WorkGroupPersonelInserted { get; set; }
        public int WorkGroupPersonelUpdated { get; set; }
        public int WorkGroupPersonelSkipped { get; set; }
        public int WorkGroupPersonelFailed { get; set; }
        public int WorkGroupPersonelDeleted { get; set; }

        public int IControlsInserted { get; set; }
        public int IControlsUpdated { get; set; }
        public int IControlsSkipped { get; set; }
        public int IControlsFailed { get; set; }
        public int IControlsDeleted { get; set; }

        /// <summary>
        /// Format argument order differs from display order: arguments 0–3 are instruments, 4–7
        /// serum, 8–10 roles, 11–14 users, 15–19 workers with deletions at 19, 20 the instrument
        /// deletions, 21–25 work groups, 26–30 work-group personnel and 31–35 controls. A new
        /// counter must be appended after argument 35 and referenced by its new index, or every
        /// later placeholder shifts.
        /// </summary>
        public override string ToString()
        {
            // Each line prints new, updated, deleted, rejected and failed counts; for work groups
            // that reads {21}, {22}, {25}, {23}, {24}, so WorkGroupsDeleted shows third although
            // it is the fifth work-group argument.
            return string.Format(
                "بخش‌ها: {21} جدید، {22} بروزرسانی، {25} حذف، {23} رد، {24} خطا\n" +
                "پرسنل بخش‌ها: {26} جدید، {27} بروزرسانی، {30} حذف، {28} رد، {29} خطا\n" +
                "تجهیزات: {0} جدید، {1} بروزرسانی، {20} حذف، {2} رد، {3} خطا\n" +
                "سرم کنترل: {4} جدید، {5} بروزرسانی، {6} رد، {7} خطا\n" +
                "نقش‌ها: {8} جدید، {9} بروزرسانی، {10} خطا\n" +
                "کاربران/رمز: {11} جدید، {12} بروزرسانی، {13} رد، {14} خطا\n" +
                "کاربران آموزش‌دیده: {15} جدید، {16} بروزرسانی، {19} حذف، {17} رد، {18} خطا\n" +
                "کنترل دستگاه: {31} جدید، {32} بروزرسانی، {35} حذف، {33} رد، {34} خطا",
                InstrumentsInserted, InstrumentsUpdated, InstrumentsSkipped, InstrumentsFailed,
                SerumInserted, SerumUpdated, SerumSkipped, SerumFailed,
                RolesInserted, RolesUpdated, RolesFailed,
                UsersInserted, UsersUpdated, UsersSkipped, UsersFailed,
                WorkersInserted, WorkersUpdated, WorkersSkipped, WorkersFailed, WorkersDeleted,
                InstrumentsDeleted,
                WorkGroupsInserted, WorkGroupsUpdated, WorkGroupsSkipped, WorkGroupsFailed, WorkGroupsDeleted,
                WorkGroupPersonelInserted, WorkGroupPersonelUpdated, WorkGroupPersonelSkipped, WorkGroupPersonelFailed, WorkGroupPersonelDeleted,
                IControlsInserted, IControlsUpdated, IControlsSkipped, IControlsFailed, IControlsDeleted);
        }
    }

    /// <summary>نتیجه ارسال JSON اصلاح آزمایشگاه به سرور مرکزی</summary>
    public sealed class LabSyncPushResult
    {
        /// <summary>
        /// Creates SentKeys up front; its setter is private, so callers add to this one list rather
        /// than replacing it.
        /// </summary>
        public LabSyncPushResult() { SentKeys = new List<string>(); }

        /// <summary>
        /// Attempted and Ok are separate flags, so a result can record that a push was tried yet
        /// did not succeed, with Error holding the message.
        /// </summary>
        public bool Attempted { get; set; }
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Sent { get; set; }
        public int Skipped { get; set; }
        public int SerumInLabSent { get; set; }
        public int SerumInLabTestSent { get; set; }
        public int IControlSent { get; set; }
        public int IControlProgramSent { get; set; }
        public int IControlProgramLevelSent { get; set; }
        /// <summary>
        /// Per-table sent counts, one integer for each kind of record, each starting at 0.
        /// </summary>
        public int ControlResultSent { get; set; }

        public int ControlResultDailySent { get; set; }
        public int ControlResultPrecisionSent { get; set; }
        public int ControlResultTTestSent { get; set; }
        public int ControlResultSpecialSent { get; set; }
        public List<string> SentKeys { get; private set; }
    }
}

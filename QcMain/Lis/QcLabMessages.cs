using System;
using System.Collections.Generic;
using QcMain.Models;

namespace QcMain.Lis
{
    /// <summary>یک آزمون منفرد خوانده‌شده از تجهیز</summary>
    public sealed class LabResult
    {
        public string TestCode { get; set; }
        public string TestName { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public string ReferenceRange { get; set; }
        public string Flag { get; set; }
        public string Status { get; set; }
        public string ValueType { get; set; }
        public DateTime? CompletedAt { get; set; }
        /// <summary>نوع ردیف</summary>
        public ResultCategory Category { get; set; } = ResultCategory.Other;

        /// <summary>
        /// آیا این آزمون قابل گزارش (مقدار موجود) است؟
        /// هیستوگرام، مقدار خالی و مقادیر دارای * گزارش نمی‌شوند.
        /// </summary>
        public bool IsReportable
        {
            get
            {
                // Category is checked first, so a histogram row is excluded even when it has a
                // value. Blank values and any value containing '*' are excluded as well.
                if (Category == ResultCategory.Histogram) return false;
                if (string.IsNullOrWhiteSpace(Value)) return false;
                if (Value.IndexOf('*') >= 0) return false;
                return true;
            }
        }
    }

    /// <summary>یک پیام/نمونه دریافتی از تجهیز LIS</summary>
    public sealed class LabMessage
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Protocol { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string SpecimenId { get; set; }
        public string LotNumber { get; set; }
        public string Sex { get; set; }
        public string TestMode { get; set; }
        public string BloodMode { get; set; }
        public string TakeMode { get; set; }
        public string RefGroup { get; set; }
        /// <summary>
        /// Set to local time when the object is constructed, not when parsing finishes.
        /// </summary>
        public DateTime ReceivedAt { get; set; } = DateTime.Now;
        public string RawText { get; set; }

        /// <summary>
        /// فایل منبع پیام (در صورت وجود).
        /// </summary>
        public string SourceFile { get; set; }

        /// <summary>
        /// زمان واقعی نمونه/نتیجه تجهیز (زودترین زمان تکمیل آزمون‌ها)؛ اگر خالی باشد زمان دریافت پیام.
        /// </summary>
        public DateTime SampleTime
        {
            get
            {
                // Recomputed on every read. Results without CompletedAt are skipped, and if none
                // has one, ReceivedAt is returned.
                DateTime? earliest = null;
                foreach (var r in Results)
                {
                    if (!r.CompletedAt.HasValue) continue;
                    if (earliest == null || r.CompletedAt.Value < earliest.Value)
                        earliest = r.CompletedAt.Value;
                }
                if (earliest == null) return ReceivedAt;
                return earliest.GetValueOrDefault();
            }
        }

        /// <summary>آیا مقدار SpecimenId ممکن است شماره LOT کنترل باشد؟</summary>
        public bool SpecimenMayBeLot { get; set; } = true;

        /// <summary>شناسه نمونه گزارش: PatientId در صورت پر بودن در غیر این صورت SpecimenId.</summary>
        public string SampleCode
        {
            get
            {
                // PatientId wins over SpecimenId. Both are trimmed, and the result is "" rather
                // than null when neither is set.
                if (!string.IsNullOrWhiteSpace(PatientId)) return PatientId.Trim();
                if (!string.IsNullOrWhiteSpace(SpecimenId)) return SpecimenId.Trim();
                return "";
            }
        }

        /// <summary>
        /// Get-only and created per instance, so never null. Callers add to them in place.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
        public List<LabResult> Results { get; } = new List<LabResult>();

        /// <summary>آیا کد داده‌شده با شناسه بیمار، شماره نمونه یا نام بیمار مطابقت دارد؟</summary>
        public bool MatchesCode(string code)
        {
            // A blank code never matches, so empty fields cannot match one another. Both sides are
            // trimmed, case is ignored, and null fields count as "".
            if (string.IsNullOrWhiteSpace(code)) return false;
            var c = code.Trim();
            return string.Equals((PatientId ?? "").Trim(), c, StringComparison.OrdinalIgnoreCase)
                || string.Equals((SpecimenId ?? "").Trim(), c, StringComparison.OrdinalIgnoreCase)
                || string.Equals((PatientName ?? "").Trim(), c, StringComparison.OrdinalIgnoreCase);
        }
    }
}

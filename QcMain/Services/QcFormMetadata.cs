/*
 * Maps between the four identifiers of a QC form: numeric id, Persian name, English work-group
 * name and wizard key. Each lookup scans one table with `Find`, which matches the key
 * case-insensitively against every cell of each row. Because of this, any of the four identifiers
 * resolves to the same row, and each public method reads one column from it.
 */
using System;

namespace QcMain.Services
{
    /// <summary>بخش‌های کنترل کیفی (QCBio_Form): شناسه، نام فارسی، نام انگلیسی (نام گروه کاری) و کلید ویزارد.</summary>
    public static class QcFormMetadata
    {
        // شناسه | نام فارسی | نام انگلیسی (WG_Name) | کلید ویزارد
        private static readonly string[][] Forms =
        {
            new[] { "1", "بیوشیمی", "Biochemistry", "Bio" },
            new[] { "2", "هماتولوژی", "Hematology", "Hemato" },
            new[] { "3", "هورمون شناسی", "Hormone", "Hormon" },
            new[] { "4", "میکروب شناسی", "Microbiology", "4" },
            new[] { "5", "عمومی", "General", "5" },
            new[] { "6", "آنالیز ادرار", "Urine Analysis", "6" },
            new[] { "7", "ایمونولوژی", "Immuno", "7" }
        };

        /// <summary>شناسه فرم از کلید ویزارد، شناسه، نام انگلیسی یا فارسی؛ ناشناخته = "".</summary>
        public static string ToFormId(string wizardType)
        {
            string[] form = Find(wizardType);
            return form == null ? "" : form[0];
        }

        public static string ToPersianName(string formId)
        {
            string[] form = Find(formId);
            // An unknown id gets a fixed generic Persian title instead of an empty string.
            return form == null ? "کنترل کیفیت" : form[1];
        }

        public static string ToEnglishName(string formId)
        {
            string[] form = Find(formId);
            return form == null ? "" : form[2];
        }

        public static string ToWizardTypeKey(string formId)
        {
            string[] form = Find(formId);
            // An unknown id is returned trimmed, so callers still get a usable key.
            return form == null ? (formId ?? "").Trim() : form[3];
        }

        /// <summary>بخش دستگاه از نام گروه کاری آن.</summary>
        public static bool TryMapStationToForm(string wgName, out string formId, out string departmentTitle)
        {
            // Both out values are "" when the work-group name matches no form.
            string[] form = Find(wgName);
            formId = form == null ? "" : form[0];
            departmentTitle = form == null ? "" : form[1];
            return form != null;
        }

        private static string[] Find(string key)
        {
            // A null or blank key never matches, even though no cell in the table is empty.
            key = (key ?? "").Trim();
            if (key.Length == 0)
                return null;
            // The first match in table order wins; keys such as "4" are both id and wizard key of
            // the same row, so the result is the same either way.
            foreach (string[] form in Forms)
                foreach (string name in form)
                    if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                        return form;
            return null;
        }
    }
}

/*
 * Sorts the results of a Mindray hematology LabMessage into mode metadata, histogram data and
 * clinical values. It fills friendly test names and copies the four mode results onto the
 * message's own properties. Apply classifies every result first and then reads back only those
 * marked ModeMeta.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;

namespace QcMain.Lis
{
    /// <summary>
    /// دسته‌بندی نتایج هماتولوژی Mindray: حالت‌های اجرا، هیستوگرام و نتایج بالینی.
    /// </summary>
    public static class MindrayHematologyNormalizer
    {
        /// <summary>
        /// Codes treated as run-mode metadata. Each one is mapped to a message property in Apply,
        /// and matching ignores case.
        /// </summary>
        private static readonly HashSet<string> ModeCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "08001", "08002", "08003", "01002"
        };

        /// <summary>
        /// Maps instrument test codes to short display names. Mode and clinical results use it for
        /// TestName, but histogram results never do.
        /// </summary>
        private static readonly Dictionary<string, string> FriendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"6690-2","WBC"},{"704-7","BAS#"},{"706-2","BAS%"},{"751-8","NEU#"},{"770-8","NEU%"},
            {"711-2","EOS#"},{"713-8","EOS%"},{"731-0","LYM#"},{"736-9","LYM%"},{"742-7","MON#"},{"5905-5","MON%"},
            {"789-8","RBC"},{"718-7","HGB"},{"787-2","MCV"},{"785-6","MCH"},{"786-4","MCHC"},
            {"788-0","RDW-CV"},{"21000-5","RDW-SD"},{"4544-3","HCT"},
            {"777-3","PLT"},{"32623-1","MPV"},{"32207-3","PDW"},
            {"10002","PCT"},{"10014","P-LCR"},{"10013","P-LCC"},
            {"08001","Take Mode"},{"08002","Blood Mode"},{"08003","Test Mode"},{"01002","Ref Group"},
        };

        public static void Apply(LabMessage msg)
        {
            if (msg == null) return;
            // Every result must be classified before the second pass, because that pass selects
            // results by the Category set here.
            foreach (LabResult r in msg.Results) Classify(r);
            foreach (LabResult r in msg.Results)
            {
                if (r.Category != ResultCategory.ModeMeta) continue;
                // If several results carry the same mode code, the last one's value wins.
                string code = r.TestCode ?? "";
                if (code == "08001") msg.TakeMode = r.Value;
                else if (code == "08002") msg.BloodMode = r.Value;
                else if (code == "08003") msg.TestMode = r.Value;
                else if (code == "01002") msg.RefGroup = r.Value;
            }
        }

        /// <summary>
        /// The checks run in order: mode codes, then a numeric code from 15000 to 15999, then a
        /// name containing "Histogram", else Clinical. Example: "15012" becomes Histogram. "718-7"
        /// fails int parsing because of its dash and ends up Clinical named HGB. "10002" parses but
        /// is out of range, so it becomes Clinical named PCT.
        /// </summary>
        private static void Classify(LabResult r)
        {
            string code = r.TestCode ?? "";
            if (ModeCodes.Contains(code))
            {
                r.Category = ResultCategory.ModeMeta;
                // For mode results a name already supplied is kept, and only a blank one is
                // filled.
                if (string.IsNullOrWhiteSpace(r.TestName) && FriendlyNames.ContainsKey(code))
                    r.TestName = FriendlyNames[code];
                return;
            }
            // Histogram: کد ۱۵۰۰۰ تا ۱۵۹۹۹ یا نام حاوی Histogram
            int vc;
            if (int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out vc) && vc >= 15000 && vc < 16000)
            {
                r.Category = ResultCategory.Histogram;
                return;
            }
            if (!string.IsNullOrEmpty(r.TestName) && r.TestName.IndexOf("Histogram", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                r.Category = ResultCategory.Histogram;
                return;
            }
            // Clinical results get the friendly name even over an existing TestName. Codes not in
            // the map keep their own name.
            if (FriendlyNames.ContainsKey(code)) r.TestName = FriendlyNames[code];
            r.Category = ResultCategory.Clinical;
        }

    }
}

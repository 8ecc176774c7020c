/*
 * Decides whether the machine named in a journal matches a device's recorded name, model and
 * company texts. Both sides are normalized and then scanned for known brand aliases and for model
 * numbers of three or more digits. Brands that conflict give Mismatch. A shared model gives Match.
 * Models on both sides with none shared give Mismatch. A shared brand alone gives Match. Anything
 * else gives Unknown. Every outcome also sets a reason text for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QcMain.Lis
{
    public static class QcLisMachineIdentity
    {
        public static QcLisMachineMatch Compare(string journalMachine, IEnumerable<string> deviceTexts, out string reason)
        {
            string journal = Normalize(journalMachine);
            // Device texts are joined with spaces and blank ones are skipped, so a brand or model
            // found in any of them counts.
            string device = Normalize(string.Join(" ", (deviceTexts ?? new string[0]).Where(t => !string.IsNullOrWhiteSpace(t))));
            reason = "";

            if (journal.Length == 0)
            {
                reason = "نام دستگاه ژورنال مشخص نیست.";
                return QcLisMachineMatch.Unknown;
            }

            var brandJournal = BrandsIn(journal);
            var brandDevice = BrandsIn(device);
            var modelJournal = ModelsIn(journal);
            var modelDevice = ModelsIn(device);

            bool brandBothKnown = brandJournal.Count > 0 && brandDevice.Count > 0;
            bool sameBrand = brandBothKnown && brandJournal.Intersect(brandDevice).Any();
            bool modelBothKnown = modelJournal.Count > 0 && modelDevice.Count > 0;
            var sameModels = modelJournal.Intersect(modelDevice).ToList();

            // A brand conflict outranks a shared model number: two different known brands with the
            // same digits still give Mismatch.
            if (brandBothKnown && !sameBrand)
            {
                reason = "برند دستگاه ژورنال «" + string.Join("، ", brandJournal) + "» است ولی مشخصات این دستگاه «" + string.Join("، ", brandDevice) + "» را نشان می‌دهد.";
                return QcLisMachineMatch.Mismatch;
            }

            // A shared model gives Match even when one side names no brand.
            if (sameModels.Count > 0)
            {
                reason = "مدل " + string.Join("، ", sameModels) + (sameBrand ? " و برند " + string.Join("، ", brandJournal.Intersect(brandDevice)) : "") + " در هر دو یکی است.";
                return QcLisMachineMatch.Match;
            }

            if (modelBothKnown)
            {
                reason = "مدل دستگاه ژورنال «" + string.Join("، ", modelJournal) + "» است ولی در مشخصات این دستگاه مدل «" + string.Join("، ", modelDevice) + "» ثبت شده است.";
                return QcLisMachineMatch.Mismatch;
            }

            if (sameBrand)
            {
                reason = "برند " + string.Join("، ", brandJournal.Intersect(brandDevice)) + " در هر دو یکی است؛ مدل قابل مقایسه نبود.";
                return QcLisMachineMatch.Match;
            }

            // The reason separates a device with no recorded texts from one whose texts held
            // nothing comparable.
            reason = device.Length == 0
                ? "مشخصات این دستگاه (نام، مدل، شرکت) برای مقایسه ثبت نشده است."
                : "در مشخصات این دستگاه برند یا مدلی که با «" + journalMachine.Trim() + "» قابل مقایسه باشد پیدا نشد.";
            return QcLisMachineMatch.Unknown;
        }

        /// <summary>
        /// Maps Persian and Arabic-Indic digits to ASCII, maps Arabic yeh and kaf to their Persian
        /// forms, and lowercases everything else, so the same name typed with different keyboard
        /// layouts compares equal.
        /// </summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length);
            string trimmed = text.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (c >= '\u06f0' && c <= '\u06f9') sb.Append((char)('0' + (c - '\u06f0')));
                else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
                else if (c == '\u064a') sb.Append('ی');
                else if (c == '\u0643') sb.Append('ک');
                else sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any run of three or more digits is treated as a model number.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ModelPattern =
            new System.Text.RegularExpressions.Regex(@"\d{3,}", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Canonical brand names mapped to lowercase and Persian aliases, including product-line
        /// names that imply the brand.
        /// </summary>
        private static readonly Dictionary<string, string[]> Brands = new Dictionary<string, string[]>
        {
            { "Mindray", new[] { "mindray", "mindry", "میندری", "مایندری", "میندرای" } },
            { "Hitachi", new[] { "hitachi", "هیتاچی" } },
            { "Roche", new[] { "roche", "cobas", "کوباس" } },
            { "Sysmex", new[] { "sysmex", "سیسمکس" } },
            { "Abbott", new[] { "abbott", "architect", "alinity", "ابوت", "آبوت" } },
            { "Beckman", new[] { "beckman", "coulter", "بکمن", "کولتر" } },
            { "Siemens", new[] { "siemens", "advia", "atellica", "زیمنس" } },
            { "BioSystems", new[] { "biosystems", "بایوسیستم" } },
            { "Erba", new[] { "erba", "ارباء" } },
            { "Elitech", new[] { "elitech", "selectra", "سلکترا" } },
            { "Horiba", new[] { "horiba", "هوریبا" } },
            { "Nihon Kohden", new[] { "nihon", "kohden", "نیهون" } },
            { "Dirui", new[] { "dirui", "دیروی" } },
            { "Urit", new[] { "urit", "یوریت" } },
            { "Snibe", new[] { "snibe", "maglumi", "اسنایب" } },
            { "Tosoh", new[] { "tosoh", "توسو" } },
            { "Diasys", new[] { "diasys", "دیاسیس" } },
            { "Rayto", new[] { "rayto", "رایتو" } },
        };

        private static List<string> BrandsIn(string normalized)
        {
            var result = new List<string>();
            if (normalized.Length == 0) return result;
            // Spaces, hyphens, underscores and zero-width non-joiners are removed so a split name
            // still matches. Aliases are plain ordinal substrings, so one text can report several
            // brands.
            string compact = normalized.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("\u200c", "");
            foreach (var kv in Brands)
            {
                if (kv.Value.Any(a => compact.IndexOf(a.Replace(" ", ""), StringComparison.Ordinal) >= 0))
                    result.Add(kv.Key);
            }
            return result;
        }

        private static List<string> ModelsIn(string normalized)
        {
            // Leading zeros are dropped and anything shorter than three digits is discarded, so
            // '0360' equals '360' and '007' is ignored.
            return ModelPattern.Matches(normalized).Cast<Match>()
                .Select(m => m.Value.TrimStart('0'))
                .Where(v => v.Length >= 3)
                .Distinct()
                .ToList();
        }
    }
}

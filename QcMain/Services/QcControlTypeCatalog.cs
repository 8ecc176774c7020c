/*
 * Central table of QC control kinds. It lists which kinds each form id or instrument type offers,
 * and gives each kind its title, category, flags and dashboard card colours. GetForDevice is the
 * main entry: device-type name matching takes precedence, and otherwise it falls back to the
 * per-form lists of GetForForm. Find and GetForCategory build on it, rebuilding a fresh list on
 * each call. Analyte and program rows get colours from a palette chosen by a deterministic hash of
 * their name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using QcMain.Theme;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>نوع\u200Cهای کنترل — هر کار در دسته روش، نتیجه یا آنالیت.</summary>
    public static class QcControlTypeCatalog
    {
        public const string AllLevelsId = "";
        public const string AllLevelsTitle = "همه سطوح";

        /// <summary>
        /// The last two Make arguments are the recommended flag and the requires-instrument flag.
        /// For example, form "6" yields five urine kinds that need no instrument, and form "2"
        /// lists Precision as the only kind without one. Unknown ids get the same single analyte
        /// entry as "1", "3", "4" and "7".
        /// </summary>
        public static IList<QcControlTypeItem> GetForForm(string formId)
        {
            var list = new List<QcControlTypeItem>();

            switch (formId)
            {
                case "2":
                    list.Add(Make(QcControlKind.AnalyteControl, "کنترل آنالیت", "ثبت نتایج کنترل آنالیت", true, true));
                    list.Add(Make(QcControlKind.TTest, "T-Test", "آزمون T", false, true));
                    list.Add(Make(QcControlKind.CheckTest, "Check Test", "چک تست", false, true));
                    list.Add(Make(QcControlKind.Precision, "Precision", "دقت‌سنجی", false, false));
                    list.Add(Make(QcControlKind.Duplicate, "Duplicate", "تکرارپذیری دوتایی", false, true));
                    break;

                case "1":
                case "3":
                case "4":
                case "7":
                    list.Add(Make(QcControlKind.AnalyteControl, "کنترل آنالیت", "ثبت نتایج کنترل آنالیت", true, true));
                    break;

                case "5":
                    list.Add(Make(QcControlKind.DistilledWater, "آب مقطر", "کنترل آب مقطر", true, true));
                    break;

                case "6":
                    list.Add(Make(QcControlKind.UrineStrip, "Urine Strip", "نوار ادرار", true, false));
                    list.Add(Make(QcControlKind.SsaQual, "SSA Qual", "SSA کیفی", false, false));
                    list.Add(Make(QcControlKind.H2O2, "H2O2", "پراکسید", false, false));
                    list.Add(Make(QcControlKind.Banzedin, "Benzedin", "بنزیدین", false, false));
                    list.Add(Make(QcControlKind.OdOs, "Od/Os", "Od/Os", false, false));
                    break;

                default:
                    list.Add(Make(QcControlKind.AnalyteControl, "کنترل آنالیت", "ثبت نتایج کنترل آنالیت", true, true));
                    break;
            }

            return list;
        }

        /// <summary>ترکیب دستگاه‌های خاص با کتالوگ فرم.</summary>
        public static IList<QcControlTypeItem> GetForDevice(string formId, string instrumentType)
        {
            // The device checks run in order (centrifuge, bilirubinometer, ESR), and the first
            // match wins. Each match returns analyte control plus its device kind and ignores
            // formId entirely.
            var list = new List<QcControlTypeItem>();

            if (IsCentrifuge(instrumentType))
            {
                list.Add(Make(QcControlKind.AnalyteControl, "کنترل آنالیت", "ثبت نتایج کنترل آنالیت", true, true));
                list.Add(Make(QcControlKind.Centrifuge, "سانتریفیوژ", "کنترل دور، زمان و دما", false, true));
                return list;
            }

            if (IsBilirubinometer(instrumentType))
            {
                list.Add(Make(QcControlKind.AnalyteControl, "کنترل آنالیت", "ثبت نتایج کنترل آنالیت", true, true));
                list.Add(Make(QcControlKind.Bilirubinometer, "بیلی‌روبینومتر", "بیلی‌روبینومتر", false, true));
                return list;
            }

            if (IsEsrReader(instrumentType))
            {
                list.Add(Make(QcControlKind.AnalyteControl, "کنترل آنالیت", "ثبت نتایج کنترل آنالیت", true, true));
                list.Add(Make(QcControlKind.EsrReader, "ESR Reader", "خواننده ESR", false, true));
                return list;
            }

            // Reached only when no device name matches, so the offer depends on the form id alone.
            list.AddRange(GetForForm(formId));

            if (formId == "5" && !Contains(list, QcControlKind.DistilledWater))
                list.Add(Make(QcControlKind.DistilledWater, "آب مقطر", "کنترل آب مقطر", true, true));

            return list;
        }

        public static bool IsCentrifuge(string instrumentType)
        {
            // Matching is a substring test on the lowercased type. For example, "Centrifuge 3000"
            // contains "centrifug", and a Persian name containing "سانتری" also matches.
            return TypeContains(instrumentType, "centrifug", "سانتری");
        }

        public static bool IsBilirubinometer(string instrumentType)
        {
            return TypeContains(instrumentType, "bilirubin", "بیلی");
        }

        public static bool IsEsrReader(string instrumentType)
        {
            return TypeContains(instrumentType, "esr", "سرعت رسوب");
        }

        public static QcControlTypeItem Find(string formId, string instrumentType, QcControlKind kind)
        {
            // The list is rebuilt on every call. The first item of the requested kind is returned,
            // or null when this form and device do not offer it.
            var items = GetForDevice(formId, instrumentType);
            for (var i = 0; i < items.Count; i++)
                if (items[i].Kind == kind) return items[i];
            return null;
        }

        public static string TitleOf(QcControlKind kind)
        {
            switch (kind)
            {
                case QcControlKind.AnalyteControl: return "کنترل آنالیت";
                case QcControlKind.Bilirubinometer: return "بیلی‌روبینومتر";
                case QcControlKind.Centrifuge: return "سانتریفیوژ";
                case QcControlKind.TTest: return "T-Test";
                case QcControlKind.EsrReader: return "ESR Reader";
                case QcControlKind.Precision: return "Precision";
                case QcControlKind.CheckTest: return "Check Test";
                case QcControlKind.Duplicate: return "Duplicate";
                case QcControlKind.DistilledWater: return "آب مقطر";
                case QcControlKind.UrineStrip: return "Urine Strip";
                case QcControlKind.SsaQual: return "SSA Qual";
                case QcControlKind.H2O2: return "H2O2";
                case QcControlKind.Banzedin: return "Benzedin";
                case QcControlKind.OdOs: return "Od/Os";
                // Kinds not listed fall back to the enum member name.
                default: return kind.ToString();
            }
        }

        public static QcControlCategory CategoryOf(QcControlKind kind)
        {
            switch (kind)
            {
                // Only CheckTest and Duplicate count as result/process controls. AnalyteControl is
                // its own category, and all other kinds, including any unlisted one, count as
                // method controls.
                case QcControlKind.AnalyteControl:
                    return QcControlCategory.Analyte;
                case QcControlKind.Precision:
                case QcControlKind.TTest:
                case QcControlKind.EsrReader:
                case QcControlKind.Bilirubinometer:
                case QcControlKind.Centrifuge:
                case QcControlKind.DistilledWater:
                case QcControlKind.UrineStrip:
                case QcControlKind.SsaQual:
                case QcControlKind.H2O2:
                case QcControlKind.Banzedin:
                case QcControlKind.OdOs:
                    return QcControlCategory.Method;
                case QcControlKind.CheckTest:
                case QcControlKind.Duplicate:
                    return QcControlCategory.ResultProcess;
                default:
                    return QcControlCategory.Method;
            }
        }

        public static string CategoryTitle(QcControlCategory category)
        {
            switch (category)
            {
                case QcControlCategory.Analyte: return "کنترل آنالیت";
                case QcControlCategory.Method: return "کنترل روش";
                case QcControlCategory.ResultProcess: return "کنترل نتیجه / فرایند";
                // Unknown categories show their enum name.
                default: return category.ToString();
            }
        }

        public static string CategoryHint(QcControlCategory category)
        {
            switch (category)
            {
                case QcControlCategory.Analyte:
                    return "با توجه به دسته انتخابی، امکان تعیین سطح فقط برای کنترل آنالیت وجود دارد.";
                case QcControlCategory.Method:
                    return "کنترل‌های روش (Precision، T-Test و …) سطح سرم ندارند.";
                case QcControlCategory.ResultProcess:
                    return "کنترل نتیجه / فرایند (Check Test، Duplicate و …) برای بررسی منطقی بودن یا تأیید نتیجه است.";
                default:
                    // Unknown categories get an empty hint.
                    return "";
            }
        }

        public static IList<QcControlTypeItem> GetForCategory(string formId, string instrumentType, QcControlCategory category)
        {
            // Keeps the order of GetForDevice, so the recommended analyte entry stays first when
            // it matches the category.
            var source = GetForDevice(formId, instrumentType);
            var list = new List<QcControlTypeItem>();
            for (var i = 0; i < source.Count; i++)
            {
                if (CategoryOf(source[i].Kind) == category)
                    list.Add(source[i]);
            }
            return list;
        }

        /// <summary>سلکت سطح سرم فقط برای کنترل آنالیت.</summary>
        public static bool UsesSerumLevel(QcControlKind kind)
        {
            return kind == QcControlKind.AnalyteControl;
        }

        /// <summary>باز کردن از میان‌بر شروع روزانه — فقط برای کنترل آنالیت.</summary>
        public static bool NeedsDailyLaunch(QcControlKind kind)
        {
            return kind == QcControlKind.AnalyteControl;
        }

        /// <summary>عملیات کنترل اختصاصی؛ آنالیت کنترل\u200Cها فرم مشترک ورود نتایج دارند.</summary>
        public static bool HasNewQcMainForm(QcControlKind kind)
        {
            // Returns true for the fourteen kinds listed and false for any other enum value.
            switch (kind)
            {
                case QcControlKind.AnalyteControl:
                case QcControlKind.Precision:
                case QcControlKind.TTest:
                case QcControlKind.EsrReader:
                case QcControlKind.DistilledWater:
                case QcControlKind.Bilirubinometer:
                case QcControlKind.Centrifuge:
                case QcControlKind.CheckTest:
                case QcControlKind.Duplicate:
                case QcControlKind.UrineStrip:
                case QcControlKind.SsaQual:
                case QcControlKind.H2O2:
                case QcControlKind.Banzedin:
                case QcControlKind.OdOs:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>رنگ\u200Cبندی کارت داشبورد.</summary>
        public static Color CardFillOf(QcControlKind kind)
        {
            switch (kind)
            {
                // Each kind has a fill paired with the accent of the same kind in CardAccentOf.
                // Unlisted kinds get the theme's Paper colour.
                case QcControlKind.AnalyteControl: return FigmaWindowsTheme.PrimarySoft;
                case QcControlKind.TTest: return FigmaWindowsTheme.Level1Bg;
                case QcControlKind.CheckTest: return Color.FromArgb(232, 240, 251);
                case QcControlKind.Precision: return FigmaWindowsTheme.Level2Bg;
                case QcControlKind.Duplicate: return FigmaWindowsTheme.Level3Bg;
                case QcControlKind.EsrReader: return FigmaWindowsTheme.LevelViBg;
                case QcControlKind.Bilirubinometer: return FigmaWindowsTheme.WarningBg;
                case QcControlKind.Centrifuge: return Color.FromArgb(230, 244, 241);
                case QcControlKind.DistilledWater: return Color.FromArgb(232, 244, 252);
                case QcControlKind.UrineStrip: return Color.FromArgb(253, 240, 230);
                case QcControlKind.SsaQual: return Color.FromArgb(243, 236, 253);
                case QcControlKind.H2O2: return Color.FromArgb(238, 246, 232);
                case QcControlKind.Banzedin: return Color.FromArgb(252, 234, 234);
                case QcControlKind.OdOs: return Color.FromArgb(234, 240, 251);
                default: return FigmaWindowsTheme.Paper;
            }
        }

        public static Color CardAccentOf(QcControlKind kind)
        {
            switch (kind)
            {
                // Unlisted kinds get the theme's Border colour.
                case QcControlKind.AnalyteControl: return FigmaWindowsTheme.Primary;
                case QcControlKind.TTest: return FigmaWindowsTheme.Level1Fg;
                case QcControlKind.CheckTest: return Color.FromArgb(59, 108, 196);
                case QcControlKind.Precision: return FigmaWindowsTheme.Level2Fg;
                case QcControlKind.Duplicate: return FigmaWindowsTheme.Level3Fg;
                case QcControlKind.EsrReader: return FigmaWindowsTheme.LevelViFg;
                case QcControlKind.Bilirubinometer: return FigmaWindowsTheme.WarningText;
                case QcControlKind.Centrifuge: return Color.FromArgb(42, 157, 143);
                case QcControlKind.DistilledWater: return Color.FromArgb(45, 164, 229);
                case QcControlKind.UrineStrip: return Color.FromArgb(224, 122, 47);
                case QcControlKind.SsaQual: return FigmaWindowsTheme.LevelViFg;
                case QcControlKind.H2O2: return FigmaWindowsTheme.Success;
                case QcControlKind.Banzedin: return FigmaWindowsTheme.Error;
                case QcControlKind.OdOs: return Color.FromArgb(59, 108, 196);
                default: return FigmaWindowsTheme.Border;
            }
        }

        /// <summary>فردی: رنگ زمینه از نام آنالیت کنترلی.</summary>
        public static Color CardFillOf(QcIControlRow row)
        {
            Color fill, accent;
            // Program and analyte rows get a per-name palette colour; otherwise the kind's colour
            // is used. A null row is treated as AnalyteControl.
            if (TryAnalytePalette(row, out fill, out accent)) return fill;
            return CardFillOf(row != null ? row.Kind : QcControlKind.AnalyteControl);
        }

        /// <summary>فردی: لبه رنگی از نام آنالیت کنترلی.</summary>
        public static Color CardAccentOf(QcIControlRow row)
        {
            Color fill, accent;
            // Uses the same palette index as CardFillOf(row), so the fill and the accent of one
            // card always come from the same pair.
            if (TryAnalytePalette(row, out fill, out accent)) return accent;
            return CardAccentOf(row != null ? row.Kind : QcControlKind.AnalyteControl);
        }

        /// <summary>
        /// This array and AnalytePaletteAccents are parallel, ten entries each. The index is
        /// computed from this array's length, so the accent array must stay at least as long.
        /// </summary>
        static readonly Color[] AnalytePaletteFills = new[]
        {
            FigmaWindowsTheme.PrimarySoft,
            FigmaWindowsTheme.Level1Bg,
            FigmaWindowsTheme.Level2Bg,
            FigmaWindowsTheme.Level3Bg,
            FigmaWindowsTheme.LevelViBg,
            Color.FromArgb(230, 244, 241),
            Color.FromArgb(253, 240, 230),
            Color.FromArgb(232, 240, 251),
            Color.FromArgb(238, 246, 232),
            Color.FromArgb(252, 234, 234)
        };

        static readonly Color[] AnalytePaletteAccents = new[]
        {
            FigmaWindowsTheme.Primary,
            FigmaWindowsTheme.Level1Fg,
            FigmaWindowsTheme.Level2Fg,
            FigmaWindowsTheme.Level3Fg,
            FigmaWindowsTheme.LevelViFg,
            Color.FromArgb(42, 157, 143),
            Color.FromArgb(224, 122, 47),
            Color.FromArgb(59, 108, 196),
            FigmaWindowsTheme.Success,
            FigmaWindowsTheme.Error
        };

        static bool TryAnalytePalette(QcIControlRow row, out Color fill, out Color accent)
        {
            fill = Color.Empty;
            accent = Color.Empty;
            if (row == null) return false;
            // Rows that are neither a program nor an analyte keep their kind colours.
            if (!row.IsProgram && !QcControlKindParser.IsAnalyte(row.Kind)) return false;

            // The trimmed name is the key when present; otherwise the trimmed code is used. A row
            // with neither returns false.
            var key = !string.IsNullOrWhiteSpace(row.Name)
                ? row.Name.Trim()
                : (row.Code ?? "").Trim();
            if (key.Length == 0) return false;

            var idx = StableIndex(key, AnalytePaletteFills.Length);
            fill = AnalytePaletteFills[idx];
            accent = AnalytePaletteAccents[idx];
            return true;
        }

        /// <summary>
        /// Polynomial hash seeded with 23 and multiplied by 31 per character. It uses
        /// upper-invariant characters, so "a" and "A" give the same colour, and it depends only on
        /// the text, so the colour is stable. Example: key "A" gives 23*31 + 65 = 778, and 778 % 10
        /// = 8, which selects fill (238,246,232) with the Success accent.
        /// </summary>
        static int StableIndex(string key, int modulo)
        {
            if (modulo <= 0) return 0;
            // Long keys overflow int; unchecked lets the sum wrap instead of throwing.
            unchecked
            {
                var hash = 23;
                for (var i = 0; i < key.Length; i++)
                    hash = hash * 31 + char.ToUpperInvariant(key[i]);
                // A wrapped negative sum is negated before the modulo.
                if (hash < 0) hash = -hash;
                return hash % modulo;
            }
        }

        static bool TypeContains(string instrumentType, params string[] needles)
        {
            // A null or blank type matches nothing. Null needles are skipped.
            var t = (instrumentType ?? "").Trim().ToLowerInvariant();
            if (t.Length == 0) return false;
            for (var i = 0; i < needles.Length; i++)
            {
                if (needles[i] != null && t.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        static bool Contains(IList<QcControlTypeItem> list, QcControlKind kind)
        {
            for (var i = 0; i < list.Count; i++)
                if (list[i].Kind == kind) return true;
            return false;
        }

        /// <summary>
        /// RequiresInstrument is what LegacyControlBridge reads to decide whether the instrument
        /// picker is shown.
        /// </summary>
        static QcControlTypeItem Make(QcControlKind kind, string title, string subtitle, bool recommended, bool requiresInstrument)
        {
            return new QcControlTypeItem
            {
                Kind = kind,
                TitleFa = title,
                SubtitleFa = subtitle,
                IsRecommended = recommended,
                RequiresInstrument = requiresInstrument
            };
        }
    }
}

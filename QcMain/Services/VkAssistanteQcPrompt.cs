/*
 * Builds the prompt for an AI quality-control review and turns the reply into a
 * VkAssistanteAnalysis. BuildUserPrompt flattens the request fields, the level series (through
 * MapLevel) and the Westgard result (through MapWestgard) into one compact JSON payload, with Num
 * rounding numbers or turning them into null. It puts Persian instructions in front of that
 * payload, and SystemPrompt describes the JSON shape expected back. Parse takes either the
 * already-parsed Json or the raw Content, which TryParseJson unwraps from a code fence. It reads
 * fields through Tok, accepting camelCase or PascalCase keys, and falls back to a plain-text
 * Warning result when no JSON object is available. BuildPlainText supplies printable text when the
 * reply has none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// Prompt و پارس پاسخ vkAssistante برای تحلیل کنترل کیفی.
    /// </summary>
    public static class VkAssistanteQcPrompt
    {
        public const int MaxTokens = 6000;

        /// <summary>حداکثر نقاط ارسالی هر سطح (تعادل خلاصه/حجم ورودی)</summary>
        public const int MaxPointsPerLevel = 60;

        /// <summary>
        /// The shape spelled out here matches the keys Parse reads. Parse also accepts PascalCase
        /// keys and optional disclaimer and print members that this prompt does not ask for.
        /// </summary>
        public const string SystemPrompt =
@"تو vkAssistante هستی؛ کارشناس کنترل کیفی آزمایشگاه بالینی. فقط فارسی پاسخ بده. دقیق، حرفه‌ای و بدون اغراق باش. اعداد را از داده ورودی بگیر و اختراع نکن. فقط یک JSON معتبر و کامل برگردان؛ بدون markdown، بدون HTML و بدون متن اضافه. خلاصه و مختصر بنویس: summary حداکثر ۲ پاراگراف کوتاه، findings حداکثر ۵ مورد، probableCauses حداکثر ۵ مورد، recommendedActions حداکثر ۵ مورد، هر detail و comment حداکثر ۲ جمله. شکل JSON دقیقاً این باشد:
{
  ""overallStatus"": ""Accept|Warning|Reject|InsufficientData"",
  ""overallStatusFa"": ""string"",
  ""headline"": ""string"",
  ""summary"": ""string"",
  ""findings"": [{""severity"":""Info|Warning|Reject"",""title"":""string"",""detail"":""string""}],
  ""metricsCommentary"": [{""level"":""L1"",""comment"":""string""}],
  ""westgardCommentary"": ""string"",
  ""probableCauses"": [""string""],
  ""recommendedActions"": [{""priority"":1,""action"":""string""}]
}";

        public static string BuildUserPrompt(
            string labCode,
            string department,
            string instrumentCode,
            string instrumentName,
            string testCode,
            string testName,
            string dateFrom,
            string dateTo,
            string basis,
            string basisTitle,
            IList<QcReviewLevelSeries> levels,
            QcWestgardResult westgard)
        {
            // Null strings become "" so these keys are always present in the payload. Null levels
            // are filtered out, and a null list yields an empty array.
            var payload = new
            {
                labCode = labCode ?? "",
                department = department ?? "",
                instrumentCode = instrumentCode ?? "",
                instrumentName = instrumentName ?? "",
                testCode = testCode ?? "",
                testName = testName ?? "",
                dateFrom = dateFrom ?? "",
                dateTo = dateTo ?? "",
                basis = basis ?? "",
                basisTitle = basisTitle ?? "",
                levels = (levels ?? new List<QcReviewLevelSeries>())
                    .Where(l => l != null)
                    .Select(MapLevel)
                    .ToList(),
                westgard = MapWestgard(westgard)
            };

            // NullValueHandling.Ignore drops every null member. This includes numbers that Num
            // turned into null and violation lists that were mapped to null because they were
            // empty.
            var json = JsonConvert.SerializeObject(payload, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Culture = CultureInfo.InvariantCulture
            });

            // The instructions come first and the JSON last; the payload itself stays on one line
            // because Formatting.None is used.
            var sb = new StringBuilder();
            sb.AppendLine("داده‌های کنترل کیفی زیر را تحلیل حرفه‌ای کن.");
            sb.AppendLine("بر اساس نوع دستگاه، نوع تست، روند Z-score، شاخص‌های CV/Bias/TAE/Sigma و در صورت وجود نتیجه وستگارد نظر بده.");
            sb.AppendLine("اگر داده ناکافی است overallStatus را InsufficientData بگذار.");
            sb.AppendLine("داده:");
            sb.Append(json);
            return sb.ToString();
        }

        public static VkAssistanteAnalysis Parse(AiCompleteResult api)
        {
            // Identification fields are copied before any parsing so they survive when the reply
            // can't be parsed. The default disclaimer may be replaced further down.
            var analysis = new VkAssistanteAnalysis
            {
                RawContent = api != null ? api.Content : null,
                CompletionId = api != null ? api.CompletionId : null,
                Model = api != null ? api.Model : null,
                Disclaimer = "این خروجی کمک‌تصمیم است و جایگزین قضاوت مسئول فنی نیست."
            };

            JToken data = null;
            // A structured Json token from the API takes precedence. The text Content is parsed
            // only when that token is missing or a JSON null.
            if (api != null && api.Json != null && api.Json.Type != JTokenType.Null)
            {
                data = api.Json;
            }
            else if (api != null && !string.IsNullOrWhiteSpace(api.Content))
            {
                data = TryParseJson(api.Content);
            }

            // Anything other than a JSON object (nothing, an array, a bare string, unparseable
            // text) produces a Warning result. Its summary and printable text are the trimmed raw
            // content, or a fixed message when the content is blank, and none of the lists are
            // filled.
            if (data == null || data.Type != JTokenType.Object)
            {
                analysis.OverallStatus = "Warning";
                analysis.OverallStatusFa = "پاسخ ساخت‌نیافته";
                analysis.Headline = "پاسخ مدل به صورت متن دریافت شد";
                analysis.Summary = string.IsNullOrWhiteSpace(analysis.RawContent)
                    ? "پاسخ معتبری از سرویس هوش مصنوعی دریافت نشد."
                    : analysis.RawContent.Trim();
                analysis.PrintTitle = "گزارش vkAssistante";
                analysis.PrintPlainText = analysis.Summary;
                return analysis;
            }

            // Missing or null members come back as "" and never as null.
            analysis.OverallStatus = Tok(data, "overallStatus", "OverallStatus");
            analysis.OverallStatusFa = Tok(data, "overallStatusFa", "OverallStatusFa");
            analysis.Headline = Tok(data, "headline", "Headline");
            analysis.Summary = Tok(data, "summary", "Summary");
            analysis.WestgardCommentary = Tok(data, "westgardCommentary", "WestgardCommentary");
            // A non-blank disclaimer in the reply replaces the default after trimming; a blank one
            // keeps the default.
            analysis.Disclaimer = FirstNonEmpty(Tok(data, "disclaimer", "Disclaimer"), analysis.Disclaimer);

            // List items that aren't objects are skipped, so a malformed entry drops only itself
            // and not the whole list.
            var findings = data["findings"] ?? data["Findings"];
            if (findings is JArray arr)
            {
                foreach (var item in arr)
                {
                    if (item == null || item.Type != JTokenType.Object)
                        continue;
                    analysis.Findings.Add(new VkAssistanteFinding
                    {
                        Severity = Tok(item, "severity", "Severity"),
                        Title = Tok(item, "title", "Title"),
                        Detail = Tok(item, "detail", "Detail")
                    });
                }
            }

            var metrics = data["metricsCommentary"] ?? data["MetricsCommentary"];
            if (metrics is JArray marr)
            {
                foreach (var item in marr)
                {
                    if (item == null || item.Type != JTokenType.Object)
                        continue;
                    analysis.MetricsCommentary.Add(new VkAssistanteMetricComment
                    {
                        Level = Tok(item, "level", "Level"),
                        Comment = Tok(item, "comment", "Comment")
                    });
                }
            }

            var causes = data["probableCauses"] ?? data["ProbableCauses"];
            if (causes is JArray carr)
            {
                foreach (var item in carr)
                {
                    // Causes accept any non-null token: a string yields its text, any other token
                    // its JSON text, and blank results are discarded.
                    if (item == null || item.Type == JTokenType.Null)
                        continue;
                    string text = item.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        analysis.ProbableCauses.Add(text.Trim());
                }
            }

            var actions = data["recommendedActions"] ?? data["RecommendedActions"];
            if (actions is JArray aarr)
            {
                foreach (var item in aarr)
                {
                    if (item == null || item.Type != JTokenType.Object)
                        continue;
                    int pri;
                    // A missing, zero, negative or non-numeric priority falls back to the action's
                    // 1-based position. If the third object has no priority, Count is 2 and it
                    // gets 3. The TryParse result is not checked because a failed parse leaves pri
                    // at 0.
                    int.TryParse(Tok(item, "priority", "Priority"), NumberStyles.Integer, CultureInfo.InvariantCulture, out pri);
                    analysis.RecommendedActions.Add(new VkAssistanteAction
                    {
                        Priority = pri > 0 ? pri : analysis.RecommendedActions.Count + 1,
                        Action = Tok(item, "action", "Action")
                    });
                }
            }

            // The print block is optional; without it PrintSubtitle and PrintHtml are not assigned
            // here.
            var print = data["print"] ?? data["Print"];
            if (print != null && print.Type == JTokenType.Object)
            {
                analysis.PrintTitle = Tok(print, "title", "Title");
                analysis.PrintSubtitle = Tok(print, "subtitle", "Subtitle");
                analysis.PrintHtml = Tok(print, "html", "Html");
                analysis.PrintPlainText = Tok(print, "plainText", "PlainText");
            }

            // The title default must be set before BuildPlainText runs, because the generated text
            // begins with PrintTitle.
            if (string.IsNullOrWhiteSpace(analysis.PrintTitle))
                analysis.PrintTitle = "گزارش vkAssistante — کنترل کیفی";
            if (string.IsNullOrWhiteSpace(analysis.PrintPlainText))
                analysis.PrintPlainText = BuildPlainText(analysis);

            return analysis;
        }

        private static object MapLevel(QcReviewLevelSeries level)
        {
            // Points are ordered by SortDate and then by run name ignoring case, so trimming keeps
            // the latest ones. With 75 points the first 15 are skipped and the last 60 are sent. A
            // level whose Points is null sends an empty list.
            var points = (level.Points ?? new List<QcReviewPoint>())
                .OrderBy(p => p.SortDate)
                .ThenBy(p => p.Run ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (points.Count > MaxPointsPerLevel)
                points = points.Skip(points.Count - MaxPointsPerLevel).ToList();

            // Empty violation lists become null so the serializer omits the key for points without
            // violations. Severities are sent as their enum names.
            return new
            {
                level = level.Level,
                levelCaption = level.LevelCaption,
                serialNumber = level.SerumSerial,
                serumName = level.SerumName,
                company = level.Company,
                target = Num(level.Target),
                sd = Num(level.KitSd),
                min = Num(level.Min),
                max = Num(level.Max),
                tea = Num(level.TEa),
                referenceMean = Num(level.ReferenceMean),
                referenceSd = Num(level.ReferenceSd),
                labMean = Num(level.LabMean),
                labSd = Num(level.LabSd),
                cv = Num(level.Cv),
                bias = Num(level.MeanBias),
                tae = Num(level.Tae),
                sigma = Num(level.Sigma),
                isComputed = level.IsComputed,
                message = level.Message,
                points = points.Select(p => new
                {
                    date = p.Date,
                    run = p.Run,
                    value = Num(p.Value),
                    z = Num(p.Z),
                    bias = Num(p.Bias),
                    changed = p.Changed,
                    violations = p.Violations == null || p.Violations.Count == 0
                        ? null
                        : p.Violations.Select(v => new
                        {
                            code = v.Code,
                            scope = v.Scope,
                            severity = v.Severity.ToString()
                        }).ToList()
                }).ToList()
            };
        }

        private static object MapWestgard(QcWestgardResult westgard)
        {
            // A missing Westgard result is still sent, as an explicit object with hasData false,
            // instead of being dropped by the null handling.
            if (westgard == null)
                return new { hasData = false };

            // Rows must not be null, and each row's Z must hold at least three entries, which are
            // read as z1 to z3.
            return new
            {
                hasData = true,
                warningRuns = westgard.WarningRuns,
                rejectRuns = westgard.RejectRuns,
                rows = westgard.Rows.Select(r => new
                {
                    date = r.Date,
                    run = r.Run,
                    z1 = Num(r.Z[0]),
                    z2 = Num(r.Z[1]),
                    z3 = Num(r.Z[2]),
                    rulesText = r.RulesText,
                    severity = r.Severity.ToString()
                }).ToList()
            };
        }

        /// <summary>
        /// A missing value becomes null and is therefore omitted from the payload.
        /// </summary>
        private static object Num(double? value)
        {
            if (!value.HasValue)
                return null;
            return Num(value.Value);
        }

        private static object Num(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return null;
            // NaN and infinities become null for the same reason, and finite values are rounded to
            // four decimals, so 1.234567 becomes 1.2346.
            return Math.Round(value, 4);
        }

        private static JToken TryParseJson(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return null;

            string text = content.Trim();
            // A reply wrapped in a Markdown code fence is unwrapped. For "```json\n{...}\n```" the
            // text after the first newline up to the last fence is kept, giving "{...}". A fence
            // with no newline or no closing fence is left unchanged.
            if (text.StartsWith("```", StringComparison.Ordinal))
            {
                int firstLine = text.IndexOf('\n');
                int lastFence = text.LastIndexOf("```", StringComparison.Ordinal);
                if (firstLine > 0 && lastFence > firstLine)
                    text = text.Substring(firstLine + 1, lastFence - firstLine - 1).Trim();
            }

            try
            {
                // Any parse error yields null, which Parse treats the same as an unusable reply.
                return JToken.Parse(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names are tried in order and the first present, non-null member wins. Strings come back
        /// as their text, an integer priority 2 as "2", and objects or arrays as JSON text. Returns
        /// "" when data is null or no name matches.
        /// </summary>
        private static string Tok(JToken data, params string[] names)
        {
            if (data == null)
                return "";
            foreach (string name in names)
            {
                JToken token = data[name];
                if (token == null || token.Type == JTokenType.Null)
                    continue;
                return token.ToString();
            }
            return "";
        }

        /// <summary>
        /// Returns the first value that isn't null or whitespace, trimmed, or "" when all of them
        /// are blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return "";
        }

        /// <summary>
        /// Builds the fallback printable text in this order: title, subtitle, Persian status,
        /// headline, summary. Findings follow as "- [Severity] Title: Detail" lines, then actions
        /// sorted by priority as "n. action", and the disclaimer comes last. Metrics commentary,
        /// probable causes and Westgard commentary are not included.
        /// </summary>
        private static string BuildPlainText(VkAssistanteAnalysis analysis)
        {
            var sb = new StringBuilder();
            sb.AppendLine(analysis.PrintTitle ?? "گزارش vkAssistante");
            if (!string.IsNullOrWhiteSpace(analysis.PrintSubtitle))
                sb.AppendLine(analysis.PrintSubtitle);
            sb.AppendLine();
            if (!string.IsNullOrWhiteSpace(analysis.OverallStatusFa))
                sb.AppendLine("وضعیت: " + analysis.OverallStatusFa);
            if (!string.IsNullOrWhiteSpace(analysis.Headline))
                sb.AppendLine(analysis.Headline);
            sb.AppendLine();
            if (!string.IsNullOrWhiteSpace(analysis.Summary))
                sb.AppendLine(analysis.Summary);

            if (analysis.Findings != null && analysis.Findings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("یافته‌ها:");
                foreach (var f in analysis.Findings)
                    sb.AppendLine("- [" + f.Severity + "] " + f.Title + ": " + f.Detail);
            }

            if (analysis.RecommendedActions != null && analysis.RecommendedActions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("اقدامات پیشنهادی:");
                foreach (var a in analysis.RecommendedActions.OrderBy(x => x.Priority))
                    sb.AppendLine(a.Priority + ". " + a.Action);
            }

            if (!string.IsNullOrWhiteSpace(analysis.Disclaimer))
            {
                sb.AppendLine();
                sb.AppendLine(analysis.Disclaimer);
            }

            return sb.ToString();
        }
    }
}

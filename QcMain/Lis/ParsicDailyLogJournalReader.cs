/*
 * Turns the Parsic daily journals in a folder into LabMessage objects for a date range, optionally
 * for one machine. For each day, the Shamsi stamp names the text journal to look for, and it may
 * be found in any subfolder. The machine is read from the Machine attribute of the sibling .xml
 * wrapper. Accepted files are parsed transfer by transfer into one message per sample. A day with
 * no accepted text file falls back to its most recently written AutoSave XML, loaded through a
 * DataSet. Along the way, warnings are attached for mismatched file dates, mismatched clock dates,
 * future days and results repeated across days.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QcMain.Lis
{
    /// <summary>
    /// ژورنال پارسیک از دستگاه: هر روز یک فایل مثل "14041226.txt" (نام تاریخ شمسی) شامل نمونه‌ها/QC‌های
    /// ارسال‌شده در همان روز، به‌صورت چندین &lt;Transfered&gt; پشت سر هم. برای هر نمونه آخرین
    /// رکورد ارسال همان روز گرفته می‌شود. اگر فایل روزانه نبود، آخرین AutoSave همان روز خوانده می‌شود.
    /// دستگاه از روی فایل کنار آن (همان نام با پسوند xml) مشخص می‌شود.
    /// </summary>
    public sealed class ParsicDailyLogJournalReader : IQcLisJournalReader
    {
        public string Id { get { return "parsic-daily-log"; } }
        public string DisplayName { get { return "پارسیک — لاگ روزانه دستگاه (yyyyMMdd.txt)"; } }

        public string Notes
        {
            get
            {
                return "فایل روزانه با نام تاریخ شمسی (مثل 14041226.txt) خوانده می‌شود؛ اگر نبود، آخرین AutoSave همان روز. "
                     + "کد کنترل با شماره پذیرش، بارکد یا نام تطبیق می‌خورد.";
            }
        }

        public bool SupportsMachineFilter { get { return true; } }

        /// <summary>
        /// Group 1 holds the attribute text of each Transfered element and group 2 holds its body.
        /// The lazy body with Singleline can span lines but stops at the first closing tag, so
        /// consecutive transfers match separately.
        /// </summary>
        private static readonly Regex TransferPattern = new Regex(@"<Transfered\b([^>]*)>(.*?)</Transfered>", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex TimeAttrPattern = new Regex(@"Time=""([^""]*)""", RegexOptions.Compiled);
        private static readonly Regex LogIdAttrPattern = new Regex(@"LogID=""([^""]*)""", RegexOptions.Compiled);
        private static readonly Regex MachineAttrPattern = new Regex(@"Machine=""([^""]*)""", RegexOptions.Compiled);
        private static readonly Regex RecordPattern = new Regex(@"<Record>(.*?)</Record>", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches only leaf elements. The backreference requires a closing tag with the same name,
        /// and the content may not contain '&lt;', so an element that has child elements is never
        /// itself taken as a field.
        /// </summary>
        private static readonly Regex FieldPattern = new Regex(@"<([^<>/]+)>([^<]*)</\1>", RegexOptions.Compiled);
        /// <summary>فایل روزانه دستگاه: فقط نام تاریخ شمسی، مثل 14041226.xml.</summary>
        private static readonly Regex DailyNamePattern = new Regex(@"^\d{8}\.xml$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// These fields describe the sample rather than a test; ToMessage turns every other field
        /// into a result. The set ignores case, like the field dictionaries it is checked against.
        /// </summary>
        private static readonly HashSet<string> MetaFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "O", "No.", "Barcode", "AdmitNo", "Name.", "Age", "Sex", "Attachment"
        };

        /// <summary>
        /// Names come from two places: the Machine attribute near the start of each eight-digit
        /// daily wrapper, and the middle of each AutoSave file name. The case-insensitive sorted
        /// set merges duplicates found in different subfolders. If enumeration fails partway, the
        /// names collected so far are still returned.
        /// </summary>
        public IList<string> DetectMachines(string folder)
        {
            SortedSet<string> list = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return list.ToList();
            }

            try
            {
                foreach (string xml in Directory.EnumerateFiles(folder, "*.xml", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(xml) ?? "";
                    string machine = null;
                    if (DailyNamePattern.IsMatch(name))
                    {
                        machine = WrapperMachine(xml);
                    }
                    else if (name.StartsWith("AutoSave_", StringComparison.OrdinalIgnoreCase))
                    {
                        machine = MachineFromAutoSaveName(xml);
                    }

                    if (string.IsNullOrWhiteSpace(machine))
                    {
                        continue;
                    }

                    list.Add(machine.Trim());
                }
            }
            catch
            {
            }

            return list.ToList();
        }

        public IList<LabMessage> Read(string folder, DateTime fromDate, DateTime toDate, string machine, Action<string> log)
        {
            List<LabMessage> result = new List<LabMessage>();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                Log(log, "پوشه ژورنال پیدا نشد: " + folder);
                return result;
            }

            string expectedMachine = (machine ?? "").Trim();
            // Days run from fromDate to toDate inclusive, one at a time. A failure on one day is
            // logged and the loop goes on to the next day, keeping any messages already added for
            // the failed day.
            for (DateTime day = fromDate.Date; day <= toDate.Date; day = day.AddDays(1))
            {
                string stamp = ShamsiStamp(day);
                // Marks where this day's messages start, so the finally block warns only those
                // messages.
                int countBefore = result.Count;
                try
                {
                    bool any = false;
                    HashSet<string> usedMachines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string txt in FindAll(folder, stamp + ".txt"))
                    {
                        string wrapper = Path.ChangeExtension(txt, ".xml");
                        string fileMachine = File.Exists(wrapper) ? WrapperMachine(wrapper) : null;
                        if (!AcceptMachine(expectedMachine, fileMachine, txt, log))
                        {
                            continue;
                        }

                        // Files whose machine cannot be read all share the empty key, so only one
                        // of them is read per day. FindAll lists the top-level file first, so it
                        // wins over same-named files in subfolders.
                        if (!usedMachines.Add(fileMachine ?? ""))
                        {
                            // دو فایل با پوشش پدر/پسر برای یک دستگاه — فقط یکی
                            continue;
                        }

                        IList<LabMessage> dayMessages = ReadDailyLog(txt, day, fileMachine, expectedMachine);
                        result.AddRange(dayMessages);
                        any = true;
                        Log(log, Path.GetFileName(txt) + " (" + (fileMachine ?? "دستگاه نامشخص") + "): " + dayMessages.Count + " نمونه");
                    }

                    // The AutoSave fallback is used only when no daily text file was accepted for
                    // this day.
                    if (any)
                    {
                        continue;
                    }

                    string preview = FindLatestAutoSave(folder, stamp, expectedMachine);
                    if (preview != null)
                    {
                        IList<LabMessage> dayMessages = ReadAutoSave(preview, day);
                        result.AddRange(dayMessages);
                        Log(log, Path.GetFileName(preview) + " (AutoSave): " + dayMessages.Count + " نمونه");
                    }
                }
                catch (Exception ex)
                {
                    Log(log, "خواندن ژورنال روز " + stamp + " ناموفق بود: " + ex.Message);
                }
                finally
                {
                    // هشدار تاریخ آینده به همه پیام‌های تولیدشده همین روز اضافه می‌شود
                    if (day > DateTime.Today)
                    {
                        // The finally block also runs after the continue above and after a caught
                        // failure, so any messages added for a future day still get this warning.
                        // Inserting at index 0 puts it ahead of the file warnings.
                        string warning = "تاریخ نام فایل ژورنال (" + QcLisBatchBuilder.ToShamsi(day) + ") بعد از تاریخ امروز سیستم است.";
                        for (int i = countBefore; i < result.Count; i++)
                        {
                            result[i].Warnings.Insert(0, warning);
                        }
                    }
                }
            }

            // Comparing days needs every day's messages, so this runs once after the loop.
            FlagCopiedResults(result);
            return result;
        }

        /// <summary>
        /// جدیدترین روزی که فایل ژورنال (.txt با نام yyyyMMdd) در پوشه پیدا می‌شود؛ برای پیش‌فرض «تا تاریخ» در محاوره.
        /// </summary>
        public DateTime? LatestDay(string folder, string machine)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return null;
            }

            string expectedMachine = (machine ?? "").Trim();
            try
            {
                // Daily files are ranked by last write time, not by the date in their name. The
                // result is therefore the named day of the most recently written accepted file
                // whose name converts. No log is passed, so files rejected here are silent.
                Regex dailyName = new Regex(@"^(\d{8})\.txt$", RegexOptions.IgnoreCase);
                // اول فایل‌های روزانه (خوانده می‌شوند)، بعد AutoSave (فقط برای تاریخ)
                foreach (string txt in Directory.EnumerateFiles(folder, "*.txt", SearchOption.AllDirectories)
                    .Where(f => dailyName.IsMatch(Path.GetFileName(f) ?? ""))
                    .OrderByDescending(File.GetLastWriteTime))
                {
                    string wrapper = Path.ChangeExtension(txt, ".xml");
                    string fileMachine = File.Exists(wrapper) ? WrapperMachine(wrapper) : null;
                    if (!AcceptMachine(expectedMachine, fileMachine, txt, null))
                    {
                        continue;
                    }

                    DateTime? day = DayFromStamp(dailyName.Match(Path.GetFileName(txt)).Groups[1].Value);
                    if (day.HasValue)
                    {
                        return day;
                    }
                }

                foreach (string xml in Directory.EnumerateFiles(folder, "AutoSave_*.xml", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTime))
                {
                    string fileMachine = MachineFromAutoSaveName(xml);
                    if (!AcceptMachine(expectedMachine, fileMachine, xml, null))
                    {
                        continue;
                    }

                    // Example: "AutoSave_Cobas_c311_14041226_3" splits into five parts, and the
                    // second-to-last part, "14041226", is taken as the date.
                    string[] parts = Path.GetFileNameWithoutExtension(xml).Split('_');
                    if (parts.Length >= 4)
                    {
                        DateTime? day = DayFromStamp(parts[parts.Length - 2]);
                        if (day.HasValue)
                        {
                            return day;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static DateTime? DayFromStamp(string stamp)
        {
            // Example: "14041226" is rebuilt as "1404/12/26" for QcLisBatchBuilder.FromShamsi. Any
            // string that is not exactly eight characters gives null.
            if (string.IsNullOrEmpty(stamp) || stamp.Length != 8)
            {
                return null;
            }

            return QcLisBatchBuilder.FromShamsi(stamp.Substring(0, 4) + "/" + stamp.Substring(4, 2) + "/" + stamp.Substring(6, 2));
        }

        /// <summary>
        /// تشخیص می‌دهد که فایل ژورنال مربوط به همین دستگاه باشد یا نه. اگر دستگاهی انتخاب نشده یا دستگاهِ فایل
        /// قابل تشخیص نباشد، فایل پذیرفته می‌شود.
        /// </summary>
        private static bool AcceptMachine(string expected, string fileMachine, string path, Action<string> log)
        {
            // Callers pass expected already trimmed. A file with an unreadable machine is let
            // through here, and ReadDailyLog then warns that its machine is unknown.
            if (string.IsNullOrEmpty(expected) || string.IsNullOrWhiteSpace(fileMachine))
            {
                return true;
            }

            if (string.Equals(expected, fileMachine.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            Log(log, Path.GetFileName(path) + " مربوط به دستگاه «" + fileMachine + "» است؛ نادیده گرفته شد.");
            return false;
        }

        private IList<LabMessage> ReadDailyLog(string path, DateTime day, string fileMachine, string expected)
        {
            // Records are merged by sample key across all transfers of the file. A sample's output
            // position and time come from its first transfer, while its fields and raw text are
            // replaced at each later sighting, so the last transfer's values are reported.
            string text = File.ReadAllText(path, Encoding.UTF8);
            List<string> warnings = new List<string>();
            // These file-level warnings are gathered once and copied onto every message from this
            // file.
            AddFileTimeWarnings(warnings, path, day);

            string wrapper = Path.ChangeExtension(path, ".xml");
            if (File.Exists(wrapper))
            {
                DateTime written = File.GetLastWriteTime(wrapper);
                if (written.Date != day)
                {
                    warnings.Add("فایل پوشش ژورنال در تاریخ " + QcLisBatchBuilder.ToShamsi(written) + " ساخته شده، ولی نام فایل " + QcLisBatchBuilder.ToShamsi(day) + " است.");
                }
            }

            List<string> order = new List<string>();
            Dictionary<string, SampleEntry> samples = new Dictionary<string, SampleEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (Match transfer in TransferPattern.Matches(text))
            {
                string attrs = transfer.Groups[1].Value;
                // A single TransferInfo is shared by every record in this transfer, which lets the
                // First/Last comparison below work by reference. A missing Time gives noon, and a
                // missing LogID gives no clock date.
                TransferInfo info = new TransferInfo
                {
                    Time = ParseTime(TimeAttrPattern.Match(attrs).Groups[1].Value),
                    ClockDate = ClockDateFromLogId(LogIdAttrPattern.Match(attrs).Groups[1].Value, day)
                };

                foreach (Match record in RecordPattern.Matches(transfer.Groups[2].Value))
                {
                    Dictionary<string, string> fields = ParseFields(record.Groups[1].Value);
                    string key = SampleKey(fields);
                    if (key == null)
                    {
                        continue;
                    }

                    SampleEntry entry;
                    if (!samples.TryGetValue(key, out entry))
                    {
                        entry = new SampleEntry { First = info };
                        samples[key] = entry;
                        order.Add(key);
                    }

                    entry.Last = info;
                    entry.Fields = fields;
                    entry.RawText = record.Value;
                }
            }

            if (string.IsNullOrWhiteSpace(fileMachine))
            {
                warnings.Add(string.IsNullOrEmpty(expected)
                    ? "دستگاه این فایل ژورنال مشخص نیست (فایل پوشش .xml پیدا نشد)."
                    : "دستگاه این فایل ژورنال مشخص نیست؛ معلوم نیست مربوط به «" + expected + "» باشد.");
            }

            List<LabMessage> list = new List<LabMessage>();
            foreach (string key in order)
            {
                SampleEntry entry = samples[key];
                // زمان نمونه: روز کاری فایل به‌علاوه ساعت اولین ارسال
                LabMessage msg = ToMessage(entry.Fields, day.Add(entry.First.Time), fileMachine, path, entry.RawText);
                msg.Warnings.AddRange(warnings);
                AddClockWarning(msg, entry.First, day);
                // If a sample appeared in only one transfer, First and Last are the same object
                // and the clock is checked once. Otherwise each transfer may add its own warning,
                // and identical texts are dropped.
                if (!ReferenceEquals(entry.Last, entry.First))
                {
                    AddClockWarning(msg, entry.Last, day);
                }

                list.Add(msg);
            }

            return list;
        }

        private static void AddFileTimeWarnings(List<string> warnings, string path, DateTime day)
        {
            // Any failure while reading the timestamps is swallowed, keeping whatever warnings
            // were already added.
            try
            {
                DateTime written = File.GetLastWriteTime(path);
                DateTime created = File.GetCreationTime(path);
                if (written.Date != day)
                {
                    warnings.Add("آخرین نوشتن روی فایل ژورنال در تاریخ " + QcLisBatchBuilder.ToShamsi(written) + " (ساعت "
                        + written.ToString("HH:mm", CultureInfo.InvariantCulture) + ") بوده، ولی نام فایل " + QcLisBatchBuilder.ToShamsi(day)
                        + " است؛ ممکن است داده مربوط به روز دیگری باشد یا تاریخ سیستم عوض شده باشد.");
                }

                // The creation date is checked only when creation is at most one minute after the
                // last write. A creation time later than that, such as created 10:05 and written
                // 09:00, is not compared.
                if (created <= written.AddMinutes(1) && created.Date != day)
                {
                    warnings.Add("فایل ژورنال در تاریخ " + QcLisBatchBuilder.ToShamsi(created) + " ساخته شده، ولی نام فایل " + QcLisBatchBuilder.ToShamsi(day) + " است.");
                }
            }
            catch
            {
            }
        }

        private static void AddClockWarning(LabMessage msg, TransferInfo t, DateTime day)
        {
            // day comes from Read's loop as a midnight date, so this compares whole dates. No
            // clock date means no warning.
            if (t == null || !t.ClockDate.HasValue || t.ClockDate.Value == day)
            {
                return;
            }

            string warning = "ساعت سیستم هنگام ارسال نتیجه (ساعت " + FormatTime(t.Time) + ") روی تاریخ " + QcLisBatchBuilder.ToShamsi(t.ClockDate.Value)
                + " بوده، ولی تاریخ کاری ژورنال " + QcLisBatchBuilder.ToShamsi(day) + " است.";
            if (!msg.Warnings.Contains(warning))
            {
                msg.Warnings.Add(warning);
            }
        }

        /// <summary>
        /// Each row of TBL_TESTSelection becomes its own message, with no merging by sample as in
        /// ReadDailyLog. A file without that table yields an empty list.
        /// </summary>
        private IList<LabMessage> ReadAutoSave(string path, DateTime day)
        {
            List<LabMessage> result = new List<LabMessage>();
            using (DataSet ds = new DataSet())
            {
                string schema = Path.ChangeExtension(path, ".xms");
                if (File.Exists(schema))
                {
                    ds.ReadXmlSchema(schema);
                }

                // When a .xms schema sits beside the file, it is loaded first and the XML is read
                // against it while ignoring inline schema. Otherwise the structure is inferred
                // from the data.
                ds.ReadXml(path, File.Exists(schema) ? XmlReadMode.IgnoreSchema : XmlReadMode.InferSchema);
                if (!ds.Tables.Contains("TBL_TESTSelection"))
                {
                    return result;
                }

                DateTime written = File.GetLastWriteTime(path);
                // Example: if the file was last written at 14:20 on the day being read, that
                // moment is the sample time. If it was written on another date, noon of the day is
                // used and a date warning is attached.
                DateTime ts = written.Date == day ? written : day.AddHours(12);
                string dateWarning = written.Date == day ? null : "فایل AutoSave در تاریخ " + QcLisBatchBuilder.ToShamsi(written) + " نوشته شده، ولی نام فایل " + QcLisBatchBuilder.ToShamsi(day) + " است.";
                string machine = MachineFromAutoSaveName(path);
                foreach (DataRow row in ds.Tables["TBL_TESTSelection"].Rows)
                {
                    Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataColumn col in row.Table.Columns)
                    {
                        // Every column becomes a field, with DBNull turned into an empty string.
                        // This feeds the same ToMessage path used for the text journal.
                        fields[col.ColumnName] = row[col] == DBNull.Value ? "" : Convert.ToString(row[col], CultureInfo.InvariantCulture);
                    }

                    if (SampleKey(fields) == null)
                    {
                        continue;
                    }

                    LabMessage msg = ToMessage(fields, ts, machine, path, null);
                    if (dateWarning != null)
                    {
                        msg.Warnings.Add(dateWarning);
                    }

                    result.Add(msg);
                }
            }

            return result;
        }

        /// <summary>
        /// وقتی همان نتایج یک نمونه عیناً در ژورنال روز دیگری هم آمده باشد، هشداری به پیام اضافه می‌شود.
        /// </summary>
        private static void FlagCopiedResults(List<LabMessage> list)
        {
            // Messages without a barcode, including those keyed only by admit number, are left
            // out. Grouping ignores case.
            foreach (IGrouping<string, LabMessage> g in list.Where(m => !string.IsNullOrEmpty(m.SpecimenId)).GroupBy(m => m.SpecimenId, StringComparer.OrdinalIgnoreCase))
            {
                List<LabMessage> same = g.ToList();
                if (same.Count < 2)
                {
                    continue;
                }

                for (int i = 0; i < same.Count; i++)
                {
                    for (int j = 0; j < same.Count; j++)
                    {
                        // Only pairs on different calendar dates are compared. Both orders are
                        // visited, so each of two matching messages is warned and names the
                        // other's day.
                        if (i == j || same[i].SampleTime.Date == same[j].SampleTime.Date)
                        {
                            continue;
                        }

                        if (ResultSignature(same[i]) != ResultSignature(same[j]))
                        {
                            continue;
                        }

                        string warning = "نتایج همین نمونه عیناً در ژورنال روز " + QcLisBatchBuilder.ToShamsi(same[j].SampleTime) + " هم آمده است.";
                        if (!same[i].Warnings.Contains(warning))
                        {
                            same[i].Warnings.Add(warning);
                        }
                    }
                }
            }
        }

        private static string ResultSignature(LabMessage m)
        {
            // Example: reportable results GLU=95 and ALT=30 give "ALT=30;GLU=95". Sorting by code
            // makes the signature independent of field order.
            return string.Join(";", m.Results.Where(r => r.IsReportable)
                .OrderBy(r => r.TestCode, StringComparer.OrdinalIgnoreCase)
                .Select(r => r.TestCode + "=" + r.Value));
        }

        private static LabMessage ToMessage(Dictionary<string, string> fields, DateTime when, string machine, string path, string raw)
        {
            // Barcode becomes SpecimenId and AdmitNo becomes PatientId; the other meta fields are
            // used as shown or skipped.
            LabMessage msg = new LabMessage
            {
                DeviceId = "parsic",
                DeviceName = string.IsNullOrWhiteSpace(machine) ? "" : machine.Trim(),
                Protocol = "Parsic journal",
                ReceivedAt = when,
                PatientId = Get(fields, "AdmitNo"),
                SpecimenId = Get(fields, "Barcode"),
                PatientName = Get(fields, "Name."),
                Sex = Get(fields, "Sex"),
                SourceFile = path,
                RawText = raw ?? "",
                SpecimenMayBeLot = false
            };
            // Every field not in MetaFields becomes a Clinical result, including fields with empty
            // values. The field name serves as both code and name, and the result time equals the
            // message time.
            foreach (KeyValuePair<string, string> pair in fields)
            {
                if (MetaFields.Contains(pair.Key))
                {
                    continue;
                }

                msg.Results.Add(new LabResult
                {
                    TestCode = pair.Key,
                    TestName = pair.Key,
                    Value = pair.Value,
                    CompletedAt = when,
                    Category = ResultCategory.Clinical
                });
            }

            return msg;
        }

        private static Dictionary<string, string> ParseFields(string recordBody)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match field in FieldPattern.Matches(recordBody))
            {
                // Names are trimmed and values HTML-decoded, then trimmed. If a tag name repeats
                // within one record, the later value overwrites the earlier one.
                result[field.Groups[1].Value.Trim()] = WebUtility.HtmlDecode(field.Groups[2].Value).Trim();
            }

            return result;
        }

        private static string SampleKey(Dictionary<string, string> fields)
        {
            // A barcode is preferred over an admit number. The prefixes keep the two kinds of key
            // apart, so a barcode equal to another sample's admit number does not merge them. A
            // record with neither is skipped.
            string barcode = Get(fields, "Barcode");
            if (!string.IsNullOrEmpty(barcode))
            {
                return "B:" + barcode;
            }

            string admit = Get(fields, "AdmitNo");
            if (!string.IsNullOrEmpty(admit))
            {
                return "A:" + admit;
            }

            return null;
        }

        private static string Get(Dictionary<string, string> fields, string key)
        {
            string value;
            // A missing key gives an empty string rather than null, so callers can test with
            // IsNullOrEmpty.
            return fields.TryGetValue(key, out value) ? (value ?? "").Trim() : "";
        }

        private static TimeSpan ParseTime(string value)
        {
            TimeSpan t;
            // Example: "08:15:30" parses to that time of day, while "1.02:00" parses to 26 hours
            // and is rejected. Empty or unparsable values fall back to noon.
            if (!string.IsNullOrWhiteSpace(value) && TimeSpan.TryParse(value.Trim(), CultureInfo.InvariantCulture, out t) && t.TotalHours < 24)
            {
                return t;
            }

            return TimeSpan.FromHours(12);
        }

        /// <summary>
        /// attribute LogID به‌صورت میلی‌ثانیه از ابتدای سال خوانده می‌شود و تاریخ ساعت سیستم هنگام ارسال،
        /// در سالی از سال کاری و سال‌های قبل و بعد آن که به روز کاری نزدیک‌تر است، به دست می‌آید.
        /// </summary>
        private static DateTime? ClockDateFromLogId(string value, DateTime workDay)
        {
            double ms;
            if (string.IsNullOrWhiteSpace(value) || !double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out ms) || ms < 0)
            {
                return null;
            }

            // Example: 5,184,000,000 ms is 60 whole days. A count over 365 is rejected as beyond
            // any year.
            int days = (int)Math.Floor(ms / 86400000.0);
            if (days > 365)
            {
                return null;
            }

            DateTime clock = DateTime.MinValue;
            double closest = double.MaxValue;
            // سال کاری و سال‌های قبل و بعد آن
            for (int year = workDay.Year - 1; year <= workDay.Year + 1; year++)
            {
                // Example: 60 days from 1 January gives 2 March 2025, 1 March 2024 and 2 March
                // 2026. For a work day of 17 March 2025, 2 March 2025 is nearest. The strict
                // comparison keeps the earlier year when two candidates are equally near.
                DateTime candidate = new DateTime(year, 1, 1).AddDays(days);
                double diff = Math.Abs((candidate - workDay).TotalDays);
                if (diff < closest)
                {
                    closest = diff;
                    clock = candidate;
                }
            }

            return clock;
        }

        private static string FormatTime(TimeSpan t)
        {
            // Hours come from TotalHours and are zero-padded, so 8:05 prints as "08:05".
            return ((int)t.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" + t.Minutes.ToString("00", CultureInfo.InvariantCulture);
        }

        private static string WrapperMachine(string wrapperPath)
        {
            try
            {
                // فقط ابتدای فایل پوشش خوانده می‌شود
                string head;
                // Only the first 2048 characters are searched, so the Machine attribute must
                // appear near the start of the wrapper. A byte order mark, if present, decides the
                // encoding. Any read failure returns null, which is treated as an unknown machine.
                using (StreamReader reader = new StreamReader(wrapperPath, Encoding.UTF8, true))
                {
                    char[] buf = new char[2048];
                    int n = reader.Read(buf, 0, buf.Length);
                    head = new string(buf, 0, n);
                }

                Match m = MachineAttrPattern.Match(head);
                return m.Success && !string.IsNullOrWhiteSpace(m.Groups[1].Value) ? m.Groups[1].Value.Trim() : null;
            }
            catch
            {
                return null;
            }
        }

        private static string MachineFromAutoSaveName(string path)
        {
            // Example: "AutoSave_Cobas_c311_14041226_3" gives "Cobas_c311": the first part and the
            // last two parts are dropped. Machine names may therefore contain underscores. Fewer
            // than four parts gives null.
            string[] parts = (Path.GetFileNameWithoutExtension(path) ?? "").Split('_');
            if (parts.Length < 4)
            {
                return null;
            }

            return string.Join("_", parts, 1, parts.Length - 3).Trim();
        }

        private static IEnumerable<string> FindAll(string folder, string fileName)
        {
            // The top-level file is added first. The recursive search lists it again, so paths
            // already present are skipped case-insensitively. A failure keeps what was found so
            // far.
            List<string> found = new List<string>();
            try
            {
                string top = Path.Combine(folder, fileName);
                if (File.Exists(top))
                {
                    found.Add(top);
                }

                foreach (string p in Directory.EnumerateFiles(folder, fileName, SearchOption.AllDirectories))
                {
                    if (!found.Contains(p, StringComparer.OrdinalIgnoreCase))
                    {
                        found.Add(p);
                    }
                }
            }
            catch
            {
            }

            return found;
        }

        private static string FindLatestAutoSave(string folder, string stamp, string expected)
        {
            try
            {
                // Unlike AcceptMachine, when a machine is requested, a file whose name yields no
                // machine is excluded. Among the matches, the most recently written file is
                // chosen; none gives null.
                return Directory.EnumerateFiles(folder, "AutoSave_*_" + stamp + "_*.xml", SearchOption.AllDirectories)
                    .Where(f => string.IsNullOrEmpty(expected) || string.Equals(MachineFromAutoSaveName(f), expected, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(File.GetLastWriteTime)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        private static string ShamsiStamp(DateTime day)
        {
            // Example: Shamsi year 1404, month 12, day 26 gives "14041226". The four-digit year
            // and two-digit month and day match the daily file names.
            PersianCalendar cal = new PersianCalendar();
            return cal.GetYear(day).ToString("0000", CultureInfo.InvariantCulture)
                + cal.GetMonth(day).ToString("00", CultureInfo.InvariantCulture)
                + cal.GetDayOfMonth(day).ToString("00", CultureInfo.InvariantCulture);
        }

        private static void Log(Action<string> log, string text)
        {
            // A null callback is ignored, and exceptions thrown by the callback are swallowed, so
            // logging never interrupts reading.
            try
            {
                if (log != null)
                {
                    log(text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Holds what one Transfered element contributes to each record inside it: the send time of
        /// day and the clock date decoded from LogID.
        /// </summary>
        private sealed class TransferInfo
        {
            public TimeSpan Time;
            public DateTime? ClockDate;
        }

        /// <summary>
        /// Tracks one sample within a daily file. First stays fixed from the first sighting, while
        /// Last, Fields and RawText are overwritten at every later one.
        /// </summary>
        private sealed class SampleEntry
        {
            public TransferInfo First;
            public TransferInfo Last;
            public Dictionary<string, string> Fields;
            public string RawText;
        }
    }
}

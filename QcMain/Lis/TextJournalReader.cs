/*
 * Reads plain-text protocol journals from a folder into lab messages for a date range. The base
 * class walks every file under the folder, skips files last written before the start date, splits
 * each file into message texts with the subclass's SplitMessages, parses each one with
 * ParseMessage, and keeps messages that have results and a sample time inside the range. The two
 * subclasses differ only in the record marker and the parser they use, and the HL7 one turns line
 * breaks back into carriage returns. The machine argument is ignored and DetectMachines returns an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QcMain.Lis
{
    // Base for protocol journals that are plain text files: each file holds one or more messages and every message is
    // preceded by a record marker (H| for ASTM, MSH| for HL7). These readers only split the journal into messages and
    // hand each one over to the protocol parser.
    public abstract class TextJournalReaderBase : IQcLisJournalReader
    {
        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public abstract string Notes { get; }
        public bool SupportsMachineFilter { get { return false; } }

        protected abstract IEnumerable<string> SplitMessages(string text);
        protected abstract LabMessage ParseMessage(string text);

        public IList<string> DetectMachines(string folder) { return new List<string>(); }

        /// <summary>
        /// Returns the newest last-write date of any file under the folder, or null when the folder
        /// is missing, holds no files or cannot be listed.
        /// </summary>
        public DateTime? LatestDay(string folder, string machine)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            try
            {
                string newest = null;
                DateTime newestDay = DateTime.MinValue;
                foreach (string file in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories))
                {
                    DateTime day = File.GetLastWriteTime(file).Date;
                    if (newest == null || day > newestDay) { newest = file; newestDay = day; }
                }
                return newest == null ? (DateTime?)null : File.GetLastWriteTime(newest).Date;
            }
            catch { return null; }
        }

        public IList<LabMessage> Read(string folder, DateTime fromDate, DateTime toDate, string machine, Action<string> log)
        {
            var messages = new List<LabMessage>();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) { Log(log, "پوشه ژورنال پیدا نشد: " + folder); return messages; }

            // The end is exclusive at the midnight after toDate, so a one-day range keeps samples
            // from 00:00 up to, but not including, the next midnight.
            DateTime from = fromDate.Date, to = toDate.Date.AddDays(1);
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories); }
            catch (Exception ex) { Log(log, "خواندن پوشه ژورنال ناموفق بود: " + ex.Message); return messages; }

            foreach (string file in files)
            {
                DateTime written;
                try { written = File.GetLastWriteTime(file); } catch { continue; }
                // Only the lower bound filters files, since a file written after the range can
                // still hold samples taken inside it.
                if (written < from) continue;
                string text;
                try { text = File.ReadAllText(file, Encoding.UTF8); }
                catch (Exception ex) { Log(log, "فایل خوانده نشد: " + Path.GetFileName(file) + " — " + ex.Message); continue; }

                int count = 0;
                foreach (string part in SplitMessages(text))
                {
                    LabMessage message;
                    // A message the parser throws on is skipped without logging.
                    try { message = ParseMessage(part); } catch { continue; }
                    if (message == null || message.Results.Count == 0) continue;
                    // Every message from one file gets the file's write time as its received time.
                    message.ReceivedAt = written;
                    message.SourceFile = file;
                    DateTime sample = message.SampleTime;
                    // The sample time, not the file time, makes the final range decision.
                    if (sample < from || sample >= to) continue;
                    messages.Add(message);
                    count++;
                }
                // The per-file count is logged only when at least one message was kept.
                if (count > 0) Log(log, Path.GetFileName(file) + ": " + count + " پیام");
            }
            return messages;
        }

        // Splits a journal into messages. A record marker has to start a line, optionally preceded by a frame sequence
        // number (a digit followed by the marker letter).
        protected static IEnumerable<string> SplitOnRecord(string text, string recordPrefix)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            // Line endings are unified so CRLF and CR-only files split the same way.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var current = new StringBuilder();
            foreach (string raw in normalized.Split('\n'))
            {
                // Trimming means indentation cannot hide a marker.
                string line = StripFrameNumber(raw.Trim());
                bool starts = line.StartsWith(recordPrefix, StringComparison.Ordinal);
                // A marker closes the message being built. Lines before the first marker are
                // yielded as a message of their own.
                if (starts && current.Length > 0) { yield return current.ToString(); current.Clear(); }
                // Blank lines are dropped from the message text.
                if (line.Length > 0) current.Append(line).Append('\n');
            }
            if (current.Length > 0) yield return current.ToString();
        }

        private static string StripFrameNumber(string line)
        {
            // '1H|...' becomes 'H|...'. Any line starting with a digit and then a letter is
            // stripped this way. A line starting with two digits is left alone.
            if (line.Length > 1 && char.IsDigit(line[0]) && char.IsLetter(line[1])) return line.Substring(1);
            return line;
        }

        /// <summary>
        /// An exception thrown by the callback does not stop reading.
        /// </summary>
        private static void Log(Action<string> log, string text) { try { if (log != null) log(text); } catch { } }
    }

    public sealed class AstmTextJournalReader : TextJournalReaderBase
    {
        public override string Id { get { return "astm-text"; } }
        public override string DisplayName { get { return "متن ASTM (رکوردهای H/P/O/R)"; } }
        public override string Notes { get { return "فایل‌های متنی که هر پیام با رکورد H شروع می‌شود."; } }
        protected override IEnumerable<string> SplitMessages(string text) { return SplitOnRecord(text, "H|"); }
        protected override LabMessage ParseMessage(string text) { return AstmMessageParser.Parse(text, null); }
    }

    public sealed class Hl7TextJournalReader : TextJournalReaderBase
    {
        public override string Id { get { return "hl7-text"; } }
        public override string DisplayName { get { return "متن HL7 (MSH/PID/OBX)"; } }
        public override string Notes { get { return "فایل‌های متنی که هر پیام با سگمنت MSH شروع می‌شود."; } }
        protected override IEnumerable<string> SplitMessages(string text)
        {
            // HL7 segments are separated by carriage returns, so the split lines are joined back with those.
            foreach (string part in SplitOnRecord(text, "MSH|")) yield return part.Replace('\n', '\r');
        }
        protected override LabMessage ParseMessage(string text) { return Hl7MessageParser.Parse(text, null); }
    }
}

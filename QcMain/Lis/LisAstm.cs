/*
 * Turns raw ASTM E1394 byte traffic into LabMessage objects in two stages. AstmSessionEngine
 * accepts bytes in any chunking, answers ENQ and each finished frame with ACK, collects frame
 * bodies into one text buffer, and on EOT hands that text to AstmMessageParser.Parse. Parse walks
 * the text line by line and fills patient, specimen and result data. WriteControl must be set
 * before bytes arrive for acknowledgements to reach the device, and MessageReceived must be
 * subscribed to receive parsed messages. All engine state sits behind one lock, so ProcessBytes
 * and Reset may be called from different threads.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using QcMain.Models;
using QcMain.Services;

namespace QcMain.Lis
{
    /// <summary>
    /// پارسر پیام ASTM E1394 / LIS2-A2. فیلدهای نتیجه (اندیس صفرمبنا): 2 شناسه آزمون، 3 مقدار،
    /// 4 واحد، 5 محدوده، 6 نشانگر، 8 وضعیت، 12 زمان تکمیل. رکورد O حاوی نمونه،
    /// رکورد P حاوی بیمار است.
    /// </summary>
    public static class AstmMessageParser
    {
        public static LabMessage Parse(string messageText, QcLisDeviceProfile profile)
        {
            // The message is built before the empty check, so blank input still returns a
            // LabMessage with device fields and an empty result list. A null profile gives
            // placeholder device fields.
            var msg = new LabMessage
            {
                DeviceId = profile != null ? profile.Id : "unknown",
                DeviceName = profile != null ? profile.DisplayName : "ASTM",
                Protocol = "ASTM E1394",
                RawText = messageText ?? string.Empty
            };

            if (string.IsNullOrWhiteSpace(messageText)) return msg;

            // CRLF and lone CR are both reduced to LF, so records split the same way whichever
            // terminator the device uses; empty pieces are dropped.
            foreach (var line in messageText.Replace("\r\n", "\n").Replace('\r', '\n')
                                            .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;

                // شماره فریم ابتدای ردیف حذف می‌شود
                if (char.IsDigit(trimmed[0]) && trimmed.Length > 1) trimmed = trimmed.Substring(1);

                // After a leading frame digit is stripped ('1R|1|...' becomes 'R|1|...'), the
                // record splits on '|' so that index 0 is the record type.
                var fields = trimmed.Split('|');
                if (fields.Length == 0) continue;

                // Only P, O and R records change the message; header, terminator and other record
                // types fall through and are ignored. Records apply in arrival order, so a later P
                // or O record can overwrite earlier values, while each R record adds a result.
                switch (fields[0])
                {
                    case "P":
                        ApplyPatient(msg, fields);
                        break;
                    case "O":
                        ApplyOrder(msg, fields);
                        break;
                    case "R":
                        ApplyResult(msg, fields);
                        break;
                }
            }

            return msg;
        }

        private static void ApplyPatient(LabMessage msg, string[] f)
        {
            // Field has already trimmed the value or turned a blank into null, so the fallback to
            // field 3 fires for both missing and blank IDs.
            msg.PatientId = Field(f, 2);
            if (string.IsNullOrEmpty(msg.PatientId)) msg.PatientId = Field(f, 3);

            var name = Field(f, 5);
            if (!string.IsNullOrEmpty(name))
            {
                // Components are read as last then first, so 'LAST^FIRST^M' gives 'LAST FIRST'. A
                // one-component name leaves no trailing space because of the Trim.
                var parts = name.Split('^');
                var last = parts.ElementAtOrDefault(0) ?? "";
                var first = parts.ElementAtOrDefault(1) ?? "";
                msg.PatientName = (last + " " + first).Trim();
            }
            msg.Sex = Field(f, 8);
        }

        private static void ApplyOrder(LabMessage msg, string[] f)
        {
            var specimen = Field(f, 2);
            if (!string.IsNullOrEmpty(specimen))
            {
                // Example: '12^SPEC7' yields 'SPEC7', while 'SPEC7' and 'SPEC7^' both yield
                // 'SPEC7' through parts[0].
                var parts = specimen.Split('^');
                // شماره نمونه در مؤلفه دوم است؛ اگر خالی بود مؤلفه اول گرفته می‌شود.
                msg.SpecimenId = parts.Length > 1 && !string.IsNullOrEmpty(parts[1]) ? parts[1] : parts[0];
            }
        }

        private static void ApplyResult(LabMessage msg, string[] f)
        {
            // شناسه آزمون: مؤلفه چهارم در صورت وجود، وگرنه اولین مؤلفه غیرخالی.
            var raw = Field(f, 2);
            var testCode = raw;
            string displayName = null;
            if (!string.IsNullOrEmpty(raw))
            {
                // Example: '^^^GLU^Glucose' gives code 'GLU' from component 3 and the name
                // 'Glucose' from component 4. 'GLU^Glucose' gives code 'GLU' as the first
                // non-blank component and the name 'Glucose' because it differs from component 0.
                // A second component equal to the first leaves the name null.
                var parts = raw.Split('^');
                testCode = parts.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? raw;
                if (parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[3])) testCode = parts[3];
                if (parts.Length >= 5 && !string.IsNullOrWhiteSpace(parts[4]))
                    displayName = parts[4];
                else if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]) && parts[0] != parts[1])
                    displayName = parts[1];
            }
            var resultValue = Field(f, 3);
            var resultUnit = Field(f, 4);
            var resultRange = Field(f, 5);
            var resultFlag = Field(f, 6);
            var resultStatus = Field(f, 8);
            // فیلد ۱۲ = Completed Date & Time.
            msg.Results.Add(new LabResult
            {
                TestCode = testCode,
                TestName = displayName,
                Value = resultValue,
                Unit = resultUnit,
                ReferenceRange = resultRange,
                Flag = resultFlag,
                Status = resultStatus,
                CompletedAt = TryParseAstmDate(Field(f, 12))
            });
        }

        /// <summary>
        /// Returns the trimmed field, or null when the index is outside the array or the field is
        /// blank, so null always means absent.
        /// </summary>
        private static string Field(string[] fields, int index)
        {
            if (index < 0 || index >= fields.Length) return null;
            var v = fields[index];
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }

        internal static DateTime? TryParseAstmDate(string value)
        {
            // Formats are tried longest first on a prefix of matching length. A 12-character value
            // skips the 14-character format and parses as yyyyMMddHHmm, and trailing characters
            // beyond the format length are ignored. Values shorter than 8 characters, or values no
            // format accepts, give null. The result has Kind Unspecified. The HL7 parser reuses
            // this method for OBX-14.
            if (string.IsNullOrWhiteSpace(value) || value.Length < 8) return null;
            DateTime d;
            foreach (var fmt in new[] { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd" })
                if (value.Length >= fmt.Length && DateTime.TryParseExact(value.Substring(0, fmt.Length),
                        fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                    return d;
            return null;
        }
    }

    /// <summary>
    /// موتور جلسه ASTM LIS2-A2: فریم‌های STX…ETX/ETB را کنار هم می‌چسباند،
    /// ACK هر فریم را ارسال می‌کند و بعد از EOT پیام کامل را تحویل میدهد.
    /// </summary>
    public sealed class AstmSessionEngine
    {
        /// <summary>
        /// Passed to the parser for every finished message; may be null, in which case the parser
        /// fills placeholder device fields.
        /// </summary>
        private readonly QcLisDeviceProfile _profile;
        /// <summary>
        /// Guards both buffers and both flags. ProcessBytes and Reset take it, so all byte handling
        /// and the events raised from it run under this lock.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Collects frame bodies until EOT; _frame holds the body of the frame still in progress.
        /// </summary>
        private readonly StringBuilder _message = new StringBuilder();
        private readonly StringBuilder _frame = new StringBuilder();
        /// <summary>
        /// True between STX and ETX/ETB. _afterEtb records that the last frame ended with ETB,
        /// meaning the next frame continues the same record.
        /// </summary>
        private bool _inFrame;
        private bool _afterEtb;

        public event Action<string> Trace;
        public event Action<string> Error;
        public event Action<LabMessage> MessageReceived;

        /// <summary>ارسال یک بایت کنترلی به دستگاه (ENQ/ACK/NAK/EOT)</summary>
        public Action<byte> WriteControl { get; set; }

        public AstmSessionEngine(QcLisDeviceProfile profile)
        {
            _profile = profile;
        }

        /// <summary>
        /// Drops any partial frame and message. AstmSerialHost calls it on Start and Stop so bytes
        /// from an earlier session are never joined to new ones.
        /// </summary>
        public void Reset()
        {
            lock (_sync)
            {
                _message.Clear();
                _frame.Clear();
                _inFrame = false;
                _afterEtb = false;
            }
        }

        public void ProcessBytes(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0) return;
            lock (_sync)
            {
                // Bytes go through the state machine one at a time, so frames split across reads
                // are reassembled regardless of chunk boundaries.
                for (int i = 0; i < buffer.Length; i++)
                    ProcessByte(buffer[i]);
            }
        }

        private void ProcessByte(byte b)
        {
            switch (b)
            {
                // ENQ opens a transfer; answering ACK lets the device start sending frames.
                case AstmProtocol.ENQ:
                    SendControl(AstmProtocol.ACK);
                    break;

                case AstmProtocol.STX:
                    _inFrame = true;
                    _frame.Clear();
                    break;

                case AstmProtocol.ETX:
                case AstmProtocol.ETB:
                    // The ACK goes out before the body is handled. Checksum and CR LF bytes after
                    // ETX or ETB arrive with _inFrame false, so the default branch drops them.
                    _inFrame = false;
                    SendControl(AstmProtocol.ACK);
                    var body = _frame.ToString();
                    _frame.Clear();
                    // A frame after ETB starts with its frame number, which is stripped so the
                    // split record rejoins. Example: bodies '2R|1|^^^GL' and then '3U|95' become
                    // '2R|1|^^^GLU|95'; Parse later removes the leading '2'.
                    if (_afterEtb && body.Length > 0 && char.IsDigit(body[0])) body = body.Substring(1);
                    _afterEtb = b == AstmProtocol.ETB;
                    if (body.Length > 0)
                    {
                        _message.Append(body);
                        // An ETB body gets no line break, so the next frame continues the same
                        // line. An ETX body gets '\n' unless it already ends in CR or LF, which
                        // keeps one record per line for the parser.
                        if (!_afterEtb && !body.EndsWith("\n") && !body.EndsWith("\r")) _message.Append('\n');
                    }
                    break;

                case AstmProtocol.EOT:
                    // Clearing the flag keeps the first frame of the next transfer from losing its
                    // leading character.
                    _afterEtb = false;
                    FinalizeMessage();
                    break;

                case AstmProtocol.ACK:
                case AstmProtocol.NAK:
                    break; // پاسخ‌های تصادفی نادیده

                default:
                    // داخل فریم فقط کاراکترهای قابل چاپ، TAB و CR/LF نگه داشته می‌شوند.
                    if (_inFrame)
                    {
                        // Bytes are cast straight to char, so values above 0x7F become the
                        // matching Latin-1 code points. Other control bytes, and every byte
                        // outside a frame, are discarded.
                        if (b == AstmProtocol.LF) _frame.Append('\n');
                        else if (b == AstmProtocol.CR) _frame.Append('\r');
                        else if (b >= 0x20 || b == 0x09) _frame.Append((char)b);
                    }
                    break;
            }
        }

        private void FinalizeMessage()
        {
            // The buffer is cleared before parsing so that a failure cannot leave text that merges
            // into the next message. Exceptions from Parse and from MessageReceived handlers are
            // both caught and reported through Error.
            var raw = _message.ToString();
            _message.Clear();
            if (string.IsNullOrWhiteSpace(raw)) return;
            try
            {
                var msg = AstmMessageParser.Parse(raw, _profile);
                RaiseTrace("پیام ASTM کامل شد (" + msg.Results.Count + " نتیجه)");
                MessageReceived?.Invoke(msg);
            }
            catch (Exception ex)
            {
                RaiseError("خواندن پیام ASTM ناموفق بود: " + ex.Message);
            }
        }

        private void SendControl(byte control)
        {
            // With no writer the control byte is simply not sent. A writer exception becomes an
            // Error event instead of stopping byte processing.
            try { WriteControl?.Invoke(control); }
            catch (Exception ex) { RaiseError("ارسال ACK ناموفق بود: " + ex.Message); }
        }

        private void RaiseTrace(string t)
        {
            // Handler exceptions are swallowed so a faulty subscriber cannot break the session
            // engine.
            try { Trace?.Invoke(t); } catch { }
        }

        private void RaiseError(string t)
        {
            try { Error?.Invoke(t); } catch { }
        }
    }
}

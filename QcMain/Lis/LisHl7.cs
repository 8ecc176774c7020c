/*
 * Parses HL7 v2.3.1 text into a LabMessage and builds the acknowledgement returned for it. Parse
 * splits the text into segments and routes PID, OBR and OBX segments to helpers that fill patient,
 * specimen and result fields. After all segments are read, it runs a hematology normalizer for
 * profiles whose Id matches a vendor substring. BuildAck reads only the MSH control ID from the
 * incoming text, so it works on the raw message whether or not Parse succeeded.
 */
using System;
using System.Net.Sockets;
using System.Globalization;
using System.Linq;
using QcMain.Models;
using QcMain.Services;

namespace QcMain.Lis
{
    /// <summary>
    /// پارسر و تولیدکننده پیام HL7 v2.3.1 (ORU^R01)
    /// MSH.10=control ID ، OBX-2=ValueType ، OBX-3=Identifier ، OBX-5=Value ،
    /// OBX-6=Unit ، OBX-7=Range ، OBX-8=Flag ، OBX-11=Status ، OBX-14=DateTime.
    /// </summary>
    public static class Hl7MessageParser
    {
        public static LabMessage Parse(string hl7, QcLisDeviceProfile profile)
        {
            var msg = new LabMessage
            {
                DeviceId = profile != null ? profile.Id : "unknown",
                DeviceName = profile != null ? profile.DisplayName : "HL7",
                Protocol = "HL7 v2.3.1",
                RawText = hl7 ?? string.Empty
            };
            // As in the ASTM parser, blank input returns a message with device fields set and no
            // results.
            if (string.IsNullOrWhiteSpace(hl7)) return msg;

            // HL7 segments end in CR, so CRLF and lone LF are turned into CR to put each segment
            // on its own line.
            var lines = hl7.Replace("\r\n", "\r").Replace('\n', '\r')
                           .Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var f = line.Split('|');
                if (f.Length == 0) continue;
                // Segment types other than PID, OBR and OBX, including MSH, are ignored. Every OBX
                // appends one result in arrival order.
                switch (f[0])
                {
                    case "PID":
                        ApplyPid(msg, f);
                        break;
                    case "OBR":
                        ApplyObr(msg, f);
                        break;
                    case "OBX":
                        ApplyObx(msg, f);
                        break;
                }
            }

            // پیام‌های تجهیزات Mindray نرمال‌سازی ویژه هماتولوژی دارند.
            if (profile != null && profile.Id != null &&
                profile.Id.IndexOf("mindray", StringComparison.OrdinalIgnoreCase) >= 0)
                MindrayHematologyNormalizer.Apply(msg);

            return msg;
        }

        /// <summary>ACK ساده در پاسخ به پیام ورودی</summary>
        public static string BuildAck(string incomingHl7)
        {
            // Stays '1' when no MSH segment with at least ten pieces is found.
            string controlId = "1";
            if (incomingHl7 != null)
            {
                foreach (var line in incomingHl7.Replace("\r\n", "\r").Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.StartsWith("MSH|", StringComparison.Ordinal))
                    {
                        var f = line.Split('|');
                        // Splitting MSH on '|' puts 'MSH' at index 0 and the encoding characters
                        // at index 1, because the separator itself is MSH-1. Index 9 is therefore
                        // MSH-10, the control ID. Only the first MSH is read.
                        if (f.Length > 9) controlId = f[9];
                        break;
                    }
                }
            }
            var ts = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            // The reply is an MSH plus an MSA with code AA, echoing the control ID in both MSH-10
            // and MSA-2. The timestamp uses local time, and each segment ends in CR.
            return "MSH|^~\\&|RenriLor|LIS|||" + ts + "||ACK^R01|" + controlId + "|P|2.3.1\rMSA|AA|" + controlId + "\r";
        }

        private static void ApplyPid(LabMessage msg, string[] f)
        {
            // شناسه بیمار: اولین مؤلفه غیرخالی PID-3 به‌جز «MR».
            var pid3 = Field(f, 3);
            // Example: '12345^^^^MR' and 'MR^12345' both give '12345'. If every component is blank
            // or 'MR', PatientId keeps its earlier value.
            if (!string.IsNullOrEmpty(pid3))
            {
                foreach (var t in pid3.Split('^'))
                {
                    if (!string.IsNullOrWhiteSpace(t) && !string.Equals(t, "MR", StringComparison.OrdinalIgnoreCase))
                    { msg.PatientId = t; break; }
                }
            }
            // Name and sex are replaced on every PID and become null when the field is blank.
            msg.PatientName = JoinName(Field(f, 5));
            msg.Sex = Field(f, 8);
        }

        private static void ApplyObr(LabMessage msg, string[] f)
        {
            // SpecimenId comes from the first OBR that supplies one, preferring OBR-3 over OBR-2.
            // TestMode likewise comes from the second component of OBR-4 in the first OBR that has
            // it.
            if (string.IsNullOrEmpty(msg.SpecimenId))
                msg.SpecimenId = Field(f, 3) ?? Field(f, 2);
            var tests = Field(f, 4);
            if (!string.IsNullOrEmpty(tests) && string.IsNullOrEmpty(msg.TestMode))
            {
                var comps = tests.Split('^');
                if (comps.Length > 1 && !string.IsNullOrWhiteSpace(comps[1])) msg.TestMode = comps[1];
            }
        }

        private static void ApplyObx(LabMessage msg, string[] f)
        {
            var rawCode = Field(f, 3);
            var code = rawCode;
            string display = null;
            if (!string.IsNullOrEmpty(rawCode))
            {
                // Example: 'WBC^White cells' gives code 'WBC' and the name 'White cells'.
                // 'CODE^LN' gives code 'CODE' and no name, and a code with no '^' also leaves the
                // name null.
                var comps = rawCode.Split('^');
                code = comps.ElementAtOrDefault(0) ?? rawCode;
                display = comps.ElementAtOrDefault(1);
                // «LN» و «99MRC» نام سیستم کدگذاری‌اند، نه نام آزمون.
                if (string.Equals(display, "LN", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(display, "99MRC", StringComparison.OrdinalIgnoreCase))
                    display = null;
            }
            // Only the first component of OBX-6 is kept as the unit. The completion time reuses
            // the ASTM date formats on OBX-14.
            msg.Results.Add(new LabResult
            {
                TestCode = code,
                TestName = display,
                ValueType = Field(f, 2),
                Value = Field(f, 5),
                Unit = Component(Field(f, 6), 0),
                ReferenceRange = Field(f, 7),
                Flag = Field(f, 8),
                Status = Field(f, 11),
                CompletedAt = AstmMessageParser.TryParseAstmDate(Field(f, 14)),
                Category = ResultCategory.Other
            });
        }

        /// <summary>
        /// Unlike the ASTM helper, this one does not trim, so surrounding spaces stay in the
        /// values. Blank or out-of-range fields still give null.
        /// </summary>
        private static string Field(string[] f, int index)
        {
            if (index < 0 || index >= f.Length) return null;
            var v = f[index];
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }

        /// <summary>
        /// Returns the component at index, or null when the field, the index or the component is
        /// empty.
        /// </summary>
        private static string Component(string field, int index)
        {
            if (string.IsNullOrEmpty(field)) return null;
            var comps = field.Split('^');
            if (index < 0 || index >= comps.Length) return null;
            return string.IsNullOrWhiteSpace(comps[index]) ? null : comps[index];
        }

        /// <summary>
        /// Joins the last and first name components as 'LAST FIRST', and returns null rather than
        /// an empty string when both are blank.
        /// </summary>
        private static string JoinName(string field)
        {
            if (string.IsNullOrEmpty(field)) return null;
            var comps = field.Split('^');
            var last = comps.ElementAtOrDefault(0) ?? "";
            var first = comps.ElementAtOrDefault(1) ?? "";
            var full = (last + " " + first).Trim();
            return string.IsNullOrEmpty(full) ? null : full;
        }
    }
}

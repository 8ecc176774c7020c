/*
 * Turns parsed lab messages into per-day QC batches and marks which days already have control
 * records. Build drops messages with no reportable result, picks the control patient's messages by
 * the profile's patient rule, and folds messages with the same sample code on the same day,
 * arriving within five minutes, into one batch that holds its own copy of the message.
 * ApplyDateShift and MarkExistingControl then work on the returned list. Marking reads the Day and
 * ShamsiDate each batch has when it is called, so a shift made afterwards leaves HasControl and
 * Selected based on the old dates. ToShamsi and FromShamsi convert between DateTime and yyyy/MM/dd
 * Persian-calendar strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using QcMain.Models;

namespace QcMain.Lis
{
    public static class QcLisBatchBuilder
    {
        public static IList<QcLisDailyBatch> Build(IEnumerable<LabMessage> messages, QcLisProfile profile, string patientCode)
        {
            var result = new List<QcLisDailyBatch>();
            // Null input gives an empty list rather than an exception.
            if (messages == null || profile == null) return result;

            // Sorting by sample time makes the first message of each day group its earliest one.
            var source = messages.Where(m => m != null && m.Results.Any(r => r.IsReportable)).OrderBy(m => m.SampleTime).ToList();
            IEnumerable<LabMessage> candidates;
            if (profile.PatientRule == QcLisPatientRule.FirstPatientOfDay)
            {
                var firsts = new List<LabMessage>();
                foreach (var day in source.GroupBy(m => m.SampleTime.Date))
                {
                    // The day's earliest message that has a sample code fixes the control patient;
                    // if no message has a code, the earliest message stands alone.
                    var first = day.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.SampleCode)) ?? day.First();
                    string code = first.SampleCode;
                    // With a code, every message of that day for which MatchesCode(code) is true
                    // is taken, not just the first one.
                    firsts.AddRange(string.IsNullOrEmpty(code) ? (IEnumerable<LabMessage>)new[] { first } : day.Where(m => m.MatchesCode(code)));
                }
                candidates = firsts;
            }
            else
            {
                // SavedCode uses the code stored in the profile; any other rule uses the code
                // passed by the caller.
                string code = profile.PatientRule == QcLisPatientRule.SavedCode ? profile.PatientCode : patientCode;
                candidates = source.Where(m => m.MatchesCode(code));
            }

            QcLisDailyBatch current = null;
            // Messages are handled in sample-time order, so each one is compared only with the
            // batch created most recently.
            foreach (var m in candidates.OrderBy(x => x.SampleTime))
            {
                bool sameSample = current != null && current.Day == m.SampleTime.Date && string.Equals(current.SampleCode, m.SampleCode, StringComparison.OrdinalIgnoreCase);
                // The window is measured from the batch's first sample time, which is never
                // updated: messages at 08:00, 08:04 and 08:07 put the first two in one batch and
                // start a new batch at 08:07.
                if (current != null && sameSample && (m.SampleTime - current.SampleTime) <= MergeWindow)
                {
                    MergeInto(current.Message, m);
                    // A later message fills the lot only when the earlier messages gave none.
                    if (string.IsNullOrWhiteSpace(current.LotCandidate)) current.LotCandidate = LotFrom(m, profile.LotSource);
                }
                else
                {
                    // Day and FileDay start equal, and ApplyDateShift later moves only Day. The
                    // clone has its own Results and Warnings lists, so merging does not change the
                    // caller's message.
                    current = new QcLisDailyBatch { Day = m.SampleTime.Date, ShamsiDate = ToShamsi(m.SampleTime), FileDay = m.SampleTime.Date, FileShamsiDate = ToShamsi(m.SampleTime), SampleTime = m.SampleTime, SampleCode = m.SampleCode, LotCandidate = LotFrom(m, profile.LotSource), Message = Clone(m) };
                    result.Add(current);
                }
            }
            return result;
        }

        /// <summary>
        /// The shift is always counted from FileDay, so shifting by 2 and then by 3 leaves Day at
        /// FileDay plus 3, not 5. A shift of 0 still sets DateSetByUser, but DateChangedByUser
        /// stays false.
        /// </summary>
        public static void ApplyDateShift(IList<QcLisDailyBatch> batches, int days)
        {
            if (batches == null) return;
            foreach (var batch in batches)
            {
                batch.Day = batch.FileDay.AddDays(days);
                batch.ShamsiDate = ToShamsi(batch.Day);
                batch.DateSetByUser = true;
            }
        }

        public static void MarkExistingControl(IList<QcLisDailyBatch> batches, string instrumentCode, string formId)
        {
            if (batches == null) return;
            string lab = "";
            // If the lab code lookup throws, an empty lab code is used.
            try { lab = Facad.Facad.GetLabCode(); } catch { }
            // Results are cached per Persian date, so batches on the same day query only once.
            var cache = new Dictionary<string, bool>();
            foreach (var batch in batches)
            {
                bool found;
                if (!cache.TryGetValue(batch.ShamsiDate, out found))
                {
                    found = false;
                    try
                    {
                        // Queries the single day. Any row whose Instrument_Code equals the
                        // instrument code, trimmed and ignoring case, counts as an existing
                        // control. A failed query counts as not found and is cached that way.
                        DataSet ds = Facad.Facad.QCBiochemistryGetInsListInDate(lab, batch.ShamsiDate, batch.ShamsiDate, formId);
                        if (ds != null && ds.Tables.Count > 0)
                            foreach (DataRow row in ds.Tables[0].Rows)
                                if (string.Equals(Convert.ToString(row["Instrument_Code"]).Trim(), (instrumentCode ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) { found = true; break; }
                    }
                    catch { }
                    cache[batch.ShamsiDate] = found;
                }
                batch.HasControl = found;
                // A batch is preselected only when its day has no control yet, its message has no
                // warnings, and its day is not in the future.
                batch.Selected = !found && !batch.HasWarnings && batch.Day <= DateTime.Today;
            }
        }

        /// <summary>
        /// Time of day is ignored, and the digits are always written with the invariant culture.
        /// </summary>
        public static string ToShamsi(DateTime value)
        {
            PersianCalendar pc = new PersianCalendar();
            return pc.GetYear(value).ToString("0000", CultureInfo.InvariantCulture) + "/" + pc.GetMonth(value).ToString("00", CultureInfo.InvariantCulture) + "/" + pc.GetDayOfMonth(value).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns midnight for the yyyy/MM/dd form that ToShamsi writes. Unpadded parts such as
        /// 1403/1/5 also parse. A wrong part count, a non-numeric part or a date the calendar
        /// rejects gives null.
        /// </summary>
        public static DateTime? FromShamsi(string shamsi)
        {
            if (string.IsNullOrWhiteSpace(shamsi)) return null;
            string[] p = shamsi.Trim().Split('/');
            int y, m, d;
            if (p.Length != 3 || !int.TryParse(p[0], out y) || !int.TryParse(p[1], out m) || !int.TryParse(p[2], out d)) return null;
            try { return new PersianCalendar().ToDateTime(y, m, d, 0, 0, 0, 0); } catch { return null; }
        }

        /// <summary>
        /// Manual leaves the lot for the user. By default the message's lot number comes first. The
        /// specimen id is used only when the message says it may be a lot and it differs from the
        /// patient id, so a specimen id that just repeats the patient id is never taken as a lot.
        /// </summary>
        private static string LotFrom(LabMessage m, QcLisLotSource source)
        {
            switch (source)
            {
                case QcLisLotSource.SpecimenId: return Trim(m.SpecimenId);
                case QcLisLotSource.PatientId: return Trim(m.PatientId);
                case QcLisLotSource.Manual: return "";
                default:
                    if (!string.IsNullOrWhiteSpace(m.LotNumber)) return Trim(m.LotNumber);
                    if (!m.SpecimenMayBeLot) return "";
                    string specimen = Trim(m.SpecimenId);
                    return !string.IsNullOrEmpty(specimen) && !string.Equals(specimen, Trim(m.PatientId), StringComparison.OrdinalIgnoreCase) ? specimen : "";
            }
        }

        private static LabMessage Clone(LabMessage m)
        {
            LabMessage c = new LabMessage
            {
                DeviceId = m.DeviceId, DeviceName = m.DeviceName, Protocol = m.Protocol, ReceivedAt = m.ReceivedAt, PatientId = m.PatientId, PatientName = m.PatientName, SpecimenId = m.SpecimenId, LotNumber = m.LotNumber, Sex = m.Sex,
                TestMode = m.TestMode, BloodMode = m.BloodMode, TakeMode = m.TakeMode, RefGroup = m.RefGroup, RawText = m.RawText, SourceFile = m.SourceFile, SpecimenMayBeLot = m.SpecimenMayBeLot
            };
            c.Results.AddRange(m.Results);
            c.Warnings.AddRange(m.Warnings);
            return c;
        }

        /// <summary>
        /// A later result replaces an earlier one with the same test code, ignoring case, so the
        /// last repeat of a test wins. Raw texts are joined, warnings are added without duplicates,
        /// and lot and specimen are filled only when empty.
        /// </summary>
        private static void MergeInto(LabMessage target, LabMessage source)
        {
            foreach (var r in source.Results)
            {
                target.Results.RemoveAll(x => string.Equals(x.TestCode, r.TestCode, StringComparison.OrdinalIgnoreCase));
                target.Results.Add(r);
            }
            target.RawText = target.RawText + "\n" + source.RawText;
            foreach (string w in source.Warnings) if (!target.Warnings.Contains(w)) target.Warnings.Add(w);
            if (string.IsNullOrWhiteSpace(target.LotNumber)) target.LotNumber = source.LotNumber;
            if (string.IsNullOrWhiteSpace(target.SpecimenId)) target.SpecimenId = source.SpecimenId;
        }

        private static string Trim(string s) { return (s ?? "").Trim(); }
        /// <summary>
        /// Measured from a batch's first sample, not from its latest merged one.
        /// </summary>
        private static readonly TimeSpan MergeWindow = TimeSpan.FromMinutes(5);
    }

    public static class QcLisJournalReaderRegistry
    {
        public static IList<IQcLisJournalReader> All() { return Readers; }
        /// <summary>
        /// The id is trimmed and compared ignoring case. A blank or unknown id gives null.
        /// </summary>
        public static IQcLisJournalReader Find(string id) { return string.IsNullOrWhiteSpace(id) ? null : Readers.FirstOrDefault(r => string.Equals(r.Id, id.Trim(), StringComparison.OrdinalIgnoreCase)); }
        private static readonly IList<IQcLisJournalReader> Readers = new List<IQcLisJournalReader>
        {
            new ParsicDailyLogJournalReader(),
            new AstmTextJournalReader(),
            new Hl7TextJournalReader()
        };
    }
}

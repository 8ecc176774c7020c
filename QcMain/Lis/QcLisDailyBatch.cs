/*
 * Holds one day's QC batch: the day read from the file, the possibly shifted day used for import,
 * the merged message, and the flags for an existing control and for user selection.
 */
using System;
using System.Collections.Generic;

namespace QcMain.Lis
{
    public sealed class QcLisDailyBatch
    {
        public DateTime Day { get; set; }
        public string ShamsiDate { get; set; }
        public DateTime FileDay { get; set; }
        public string FileShamsiDate { get; set; }
        public bool DateSetByUser { get; set; }
        /// <summary>
        /// True only when a user set the date and it differs from the file day, so a zero shift
        /// does not count.
        /// </summary>
        public bool DateChangedByUser { get { return DateSetByUser && FileDay != Day; } }
        public DateTime SampleTime { get; set; }
        public string SampleCode { get; set; }
        public string LotCandidate { get; set; }
        public bool HasControl { get; set; }
        public LabMessage Message { get; set; }
        public bool Selected { get; set; }

        public IList<string> Warnings
        {
            // Without a message an empty array is returned, so HasWarnings is false.
            get { return Message == null ? (IList<string>)new string[0] : Message.Warnings; }
        }

        public bool HasWarnings { get { return Warnings.Count > 0; } }
    }
}

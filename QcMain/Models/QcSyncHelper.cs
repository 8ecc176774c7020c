/*
 * Holds the outcome of one sync run with a server. It carries flags describing the run, counts of
 * records received and pushed, and lists of warnings and notes. Computed properties combine these
 * into totals and a single problem flag, and ToString renders the report as text lines.
 */
using System;
using System.Collections.Generic;

namespace QcMain.Models
{
    /// <summary>
    /// گزارش همگام‌سازی با سرور.
    /// </summary>
    public class QcSyncReport
    {
        public QcSyncReport()
        {
            // Counts, Warnings and Notes start non-null so the totals and ToString can read them
            // on a fresh report.
            Counts = new SyncPersistResult();
            Warnings = new List<string>();
            Notes = new List<string>();
        }

        public bool Completed { get; set; }
        public string FatalError { get; set; }
        public bool SystemNotActivated { get; set; }
        public bool InstrumentsOnly { get; set; }
        public bool HubExchange { get; set; }
        public bool IncludeHubSection { get; set; }
        public DateTime FinishedAt { get; set; }

        public int InstrumentsFromServer { get; set; }
        public int SerumFromServer { get; set; }
        public int RolesFromServer { get; set; }
        public int UsersFromServer { get; set; }
        public int WorkersFromServer { get; set; }
        public int WorkGroupsFromServer { get; set; }
        public int WorkGroupPersonelFromServer { get; set; }
        public int IControlsFromServer { get; set; }

        public int SerumPushSent { get; set; }
        public int SerumPushSkipped { get; set; }
        public int SerumInLabPushSent { get; set; }
        public int SerumInLabTestPushSent { get; set; }
        public int IControlPushSent { get; set; }
        public int IControlPushSkipped { get; set; }
        public int IControlHeaderPushSent { get; set; }
        public int IControlProgramPushSent { get; set; }
        public int IControlProgramLevelPushSent { get; set; }
        public int ControlResultPushSent { get; set; }
        public int ControlResultPushSkipped { get; set; }
        public int ControlResultDailyPushSent { get; set; }
        public int ControlResultPrecisionPushSent { get; set; }
        public int ControlResultTTestPushSent { get; set; }
        public int ControlResultSpecialPushSent { get; set; }
        public int HubReceivedOk { get; set; }
        public int HubReceivedFailed { get; set; }
        public int HubReceivedQueued { get; set; }

        public SyncPersistResult Counts { get; set; }
        public List<string> Warnings { get; private set; }
        public List<string> Notes { get; private set; }

        /// <summary>
        /// Sums only the serum, IControl and control-result push counts; the other push counters,
        /// such as header, program, level, daily, precision, t-test, special and in-lab, are not
        /// added.
        /// </summary>
        public int TotalPushSent
        {
            get { return SerumPushSent + IControlPushSent + ControlResultPushSent; }
        }

        public int TotalFailed
        {
            get
            {
                // Adds the seven per-entity failure counts held in Counts.
                return Counts.InstrumentsFailed + Counts.SerumFailed + Counts.RolesFailed +
                    Counts.UsersFailed + Counts.WorkersFailed + Counts.WorkGroupsFailed + Counts.WorkGroupPersonelFailed;
            }
        }

        public bool HasProblems
        {
            get
            {
                // Example: with Completed true, no warnings and no failures, a SerumPushSkipped of
                // 2 still makes this true. ControlResultPushSkipped, HubReceivedQueued and Notes
                // do not affect the result.
                return !Completed || Warnings.Count > 0 || TotalFailed > 0 ||
                    SerumPushSkipped > 0 || IControlPushSkipped > 0 ||
                    HubReceivedFailed > 0;
            }
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            // Output order is the fatal error, the Counts text, then each warning and each note,
            // each on its own line.
            if (!string.IsNullOrEmpty(FatalError))
                sb.AppendLine(FatalError);
            sb.AppendLine(Counts.ToString());
            foreach (string w in Warnings)
                sb.AppendLine(w);
            foreach (string n in Notes)
                sb.AppendLine(n);
            return sb.ToString();
        }
    }
}

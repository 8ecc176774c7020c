/*
 * Contract for a reader that lists machines in a journal folder, returns the LabMessage records
 * for a date range, optionally for one machine, logs through a callback, and reports the latest
 * day as a nullable date.
 */
using System;
using System.Collections.Generic;

namespace QcMain.Lis
{
    public interface IQcLisJournalReader
    {
        string Id { get; }
        string DisplayName { get; }
        string Notes { get; }
        bool SupportsMachineFilter { get; }
        IList<string> DetectMachines(string folder);
        IList<LabMessage> Read(
            string folder,
            DateTime fromDate,
            DateTime toDate,
            string machine,
            Action<string> log);
        DateTime? LatestDay(string folder, string machine);
    }
}

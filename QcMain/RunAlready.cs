/*
 * Reports another running instance of a named process, giving its start time and working-set
 * memory as text.
 */
using System;
using System.Diagnostics;


namespace QcMain
{
    public class RunAlready
    {      
        public string processIsRunning(string process)
        {
            String text = "";
            try
            {
                foreach (Process p in Process.GetProcessesByName(process))
                {
                    if (p.Id != Process.GetCurrentProcess().Id)
                    {
                        // Reassigned for each match, so with several other instances only the last
                        // one found is described; no match, or any exception, yields an empty
                        // string.
                        text = "Application Run At time:" + p.StartTime.ToString() + Environment.NewLine;
                        text = text + "Current physical memory : " + p.WorkingSet64.ToString() + Environment.NewLine;
                    }
                }
            }
            catch { }

            return text;

        }
    }
}

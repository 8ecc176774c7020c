/*
 * Tracks which CILA test rows from QCCILATest a lab uses over time, as QCCILATestInLab rows that
 * each hold a start date and an end date that is either open (null or blank) or set. Activate
 * looks up the chosen test's TestCode and closes every open row of that lab whose test shares that
 * TestCode, setting the end date to the new start date. It then opens the chosen row and adds
 * Event and EventLog audit rows, sending all four commands to DLSQLC.ExecuteSql as one array. The
 * three readers return every test with its status for the lab, only the open rows, or the single
 * row in effect on a given date.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLQCBiochemistry
{
    /// <summary>
    /// آزمایش‌های CILA فعال در آزمایشگاه با تاریخ شروع/پایان اعتبار.
    /// </summary>
    public class QCCILATestInLab
    {
        /// <summary>
        /// Built fresh by Activate and handed to ExecuteSql. The next field holds the audit text
        /// for the Event row.
        /// </summary>
        private SqlCommand[] command;
        private string eventname = "";

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, and turns
        /// null into an empty string; for example O'Neil becomes O''Neil.
        /// </summary>
        private static string Esc(string s)
        {
            return (s == null ? "" : s).Replace("'", "''");
        }

        /// <summary>
        /// فعال‌سازی از تاریخ StartDate و بستن ردیف‌های فعال همین LabCode با همان «تست مرجع» (TestCode)
        /// با EndDate برابر همین تاریخ شروع.
        /// </summary>
        public bool Activate(string OnlineUser, string LabCode, string QCTestId, string StartDate)
        {
            try
            {
                LabCode = Esc(LabCode);
                QCTestId = Esc(QCTestId);
                // Trimmed before escaping, so a null or whitespace-only start date returns false
                // before any database call.
                StartDate = Esc((StartDate ?? "").Trim());
                if (StartDate.Length == 0) return false;
                // The TestCode of the chosen test decides which other rows get closed; a missing
                // test row or an empty TestCode stops with false.
                DataSet qd = DLSQLC.DLSQLC.sqlselect("SELECT QCTest_Id, QCTest_TestCode FROM QCCILATest WHERE QCTest_Id='" + QCTestId + "'");
                if (qd == null || qd.Tables.Count == 0 || qd.Tables[0].Rows.Count == 0) return false;
                string tc = Convert.ToString(qd.Tables[0].Rows[0]["QCTest_TestCode"]) ?? "";
                if (tc.Length == 0) return false;
                tc = Esc(tc);
                eventname = "فعال‌سازی TEa Id:" + QCTestId + " از " + StartDate;
                command = new SqlCommand[4];
                // Runs before the insert and also matches the chosen test itself when it is open.
                // Example: if the same lab, test and start date is already open, this step sets
                // its end date to that start date, and the next command's ELSE branch sets it back
                // to NULL, leaving it open.
                command[0] = new SqlCommand("UPDATE QCCILATestInLab SET QCCILATestInLab_EndDate=N'" + StartDate + "' WHERE QCCILATestInLab_LabCode='" + LabCode +
                    "' AND (QCCILATestInLab_EndDate IS NULL OR LTRIM(RTRIM(QCCILATestInLab_EndDate))=N'')" +
                    " AND QCCILATestInLab_QCTestId IN (SELECT QCTest_Id FROM QCCILATest WHERE QCTest_TestCode='" + tc + "')");
                // Adds an open row keyed by lab, test and start date, or, if that exact row exists
                // (open or closed), clears its end date to reopen it.
                command[1] = new SqlCommand("IF NOT EXISTS (SELECT 1 FROM QCCILATestInLab WHERE QCCILATestInLab_LabCode='" + LabCode + "' AND QCCILATestInLab_QCTestId='" + QCTestId + "' AND QCCILATestInLab_StartDate=N'" + StartDate + "') INSERT INTO QCCILATestInLab (QCCILATestInLab_LabCode,QCCILATestInLab_QCTestId,QCCILATestInLab_StartDate,QCCILATestInLab_EndDate) VALUES ('" + LabCode + "','" + QCTestId + "',N'" + StartDate + "',NULL) ELSE UPDATE QCCILATestInLab SET QCCILATestInLab_EndDate=NULL WHERE QCCILATestInLab_LabCode='" + LabCode + "' AND QCCILATestInLab_QCTestId='" + QCTestId + "' AND QCCILATestInLab_StartDate=N'" + StartDate + "'");
                // Date and time are written as current-culture short strings of the local clock.
                command[2] = new SqlCommand("INSERT INTO Event (EventName, EventUser, EventDate, EventTime) VALUES (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // Quotes are doubled inside the literal, so the stored key text reads Where
                // (QCCILATestInLab_LabCode='...' ...) with single quotes; 'i' is the command
                // letter recorded.
                command[3] = new SqlCommand("INSERT INTO EventLog (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES (0,0,'QCCILATestInLab',' Where (QCCILATestInLab_LabCode=''" + LabCode + "'' and QCCILATestInLab_QCTestId=''" + QCTestId + "'' and QCCILATestInLab_StartDate=N''" + StartDate + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                // An exception while building the commands, or one thrown by the data layer, is
                // reported only as false.
                return false;
            }
        }

        /// <summary>
        /// تمام ردیف‌های TEa با وضعیت و بازه‌ها.
        /// InLabStatus: 0 = درج نشده، 1 = فعال (بدون تاریخ پایان)، 2 = غیرفعال/تاریخ‌دار
        /// </summary>
        public DataSet GetAllForLab(string LabCode)
        {
            try
            {
                LabCode = Esc(LabCode);
                // The LEFT JOIN keeps every test. InLabStatus is 0 when the test has no row for
                // this lab, 1 when the row is open, and 2 when the row has an end date. A test
                // with several rows for the lab appears once per row, ordered by start date within
                // analyte and standard.
                return DLSQLC.DLSQLC.sqlselect(
                    "SELECT q.*, i.QCCILATestInLab_StartDate, i.QCCILATestInLab_EndDate, " +
                    "CASE WHEN i.QCCILATestInLab_QCTestId IS NULL THEN 0 " +
                    "WHEN i.QCCILATestInLab_EndDate IS NULL OR LTRIM(RTRIM(i.QCCILATestInLab_EndDate))=N'' THEN 1 ELSE 2 END AS InLabStatus " +
                    "FROM QCCILATest q " +
                    "LEFT JOIN QCCILATestInLab i ON i.QCCILATestInLab_QCTestId = q.QCTest_Id AND i.QCCILATestInLab_LabCode='" + LabCode + "' " +
                    "ORDER BY q.QCTest_Analyte, q.QCTest_Standard, i.QCCILATestInLab_StartDate");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// فقط ردیف‌های فعال (بدون تاریخ پایان) همین آزمایشگاه.
        /// </summary>
        public DataSet GetCurrentForLab(string LabCode)
        {
            try
            {
                LabCode = Esc(LabCode);
                // The inner join returns only tests that have an open row for this lab; closed
                // rows and unused tests are left out.
                return DLSQLC.DLSQLC.sqlselect(
                    "SELECT q.*, i.QCCILATestInLab_StartDate, i.QCCILATestInLab_EndDate " +
                    "FROM QCCILATestInLab i INNER JOIN QCCILATest q ON q.QCTest_Id = i.QCCILATestInLab_QCTestId " +
                    "WHERE i.QCCILATestInLab_LabCode='" + LabCode + "' " +
                    "AND (i.QCCILATestInLab_EndDate IS NULL OR LTRIM(RTRIM(i.QCCILATestInLab_EndDate))=N'') " +
                    "ORDER BY q.QCTest_Analyte, q.QCTest_Standard");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// ردیف TEa آزمایش TestCode را که در AsOfDate فعال است (شروع &lt;= تاریخ و پایان خالی یا &gt; تاریخ).
        /// </summary>
        public DataSet GetForLabAsOf(string LabCode, string TestCode, string AsOfDate)
        {
            try
            {
                LabCode = Esc(LabCode);
                TestCode = Esc(TestCode);
                AsOfDate = Esc((AsOfDate ?? "").Trim());
                // An empty date falls back to today as a current-culture short date string, which
                // is then compared with the stored start and end values.
                if (AsOfDate.Length == 0) AsOfDate = Esc(DateTime.Now.ToShortDateString());
                // Among this lab's rows for the TestCode that started on or before the date and
                // have not ended after it, the latest start wins. An end date equal to AsOfDate
                // counts as ended. Example: after Activate on day D, the closed row has an end
                // date of D and is skipped for D, while the new row starting on D is returned.
                return DLSQLC.DLSQLC.sqlselect(
                    "SELECT TOP 1 q.* FROM QCCILATestInLab i INNER JOIN QCCILATest q ON q.QCTest_Id = i.QCCILATestInLab_QCTestId " +
                    "WHERE i.QCCILATestInLab_LabCode='" + LabCode + "' AND q.QCTest_TestCode='" + TestCode + "' " +
                    "AND i.QCCILATestInLab_StartDate <= N'" + AsOfDate + "' AND (" +
                    "  i.QCCILATestInLab_EndDate IS NULL OR LTRIM(RTRIM(i.QCCILATestInLab_EndDate))=N'' " +
                    "  OR i.QCCILATestInLab_EndDate > N'" + AsOfDate + "') " +
                    "ORDER BY i.QCCILATestInLab_StartDate DESC");
            }
            catch
            {
                // A failed query gives null rather than an empty DataSet, so callers must check
                // for null.
                return null;
            }
        }
    }
}

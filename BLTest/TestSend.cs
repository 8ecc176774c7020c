/*
 * Keeps records of tests sent from one laboratory to another: a TSend header row keyed by TID,
 * LabratoryCode and ToLabratoryCode, and TSendTest rows that add a test code to that key. Every
 * write builds three SQL statements in the shared command array and runs them through
 * DLSQLC.DLSQLC.ExecuteSql: the change itself, an Event row with the user and the current date and
 * time, and an EventLog row holding the quoted Where clause and a kind letter. Insert, Update and
 * Delete call BeginTransaction, write the header, then clear and rewrite the child test rows
 * through DeleteTest and InsertTest, and finish with EndTransaction. Read methods return sqlselect
 * DataSets, and exceptions become false or null.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;

namespace BLTest
{
    public class TestSend
    {
        /// <summary>
        /// Array of three commands rebuilt by each write method. InsertTest and DeleteTest reassign
        /// it, so a caller such as Insert must run its own ExecuteSql before calling them.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// EventName text for the next Event row; each write call overwrites it, including the
        /// nested child calls.
        /// </summary>
        private string eventname = "";
        public TestSend()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles each single quote so a value stays inside its quoted literal, for example a'b
        /// becomes a''b; null is returned as null and ends up as an empty literal.
        /// </summary>
        private static string SafeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// TestList holds the test codes to attach, and each one becomes a TSendTest row under the
        /// new key. A null TID throws at ToString and a null TestList throws at Length; in both
        /// cases the catch returns false.
        /// </summary>
        public bool Insert(string OnlineUser, string TID, string LabratoryCode, string[] TestList,
              string ToLabratoryCode, string LabratoryName, string Date, string Percent
            , string Tariff)
        {
            try
            {

                eventname = "اضافه شدن  به کد :" + TID.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                // The writes happen only when BeginTransaction reports true; the method then
                // returns EndTransaction's result.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO TSend (TSend_TID,TSend_LabratoryCode,TSend_ToLabratoryCode,TSend_LabratoryName,TSend_Date,TSend_Percent,TSend_Tariff) VALUES ('" + SafeSql(TID) + "',N'" + SafeSql(LabratoryCode) + "',N'" + SafeSql(ToLabratoryCode) + "',N'" + SafeSql(LabratoryName) + "',N'" + SafeSql(Date) + "',N'" + SafeSql(Percent) + "',N'" + SafeSql(Tariff) + "')");
                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The three key parts are escaped twice because this Where clause is saved as
                    // a string literal: a'b becomes a''''b here and is stored as a''b.
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSend',' Where (TSend_TID=''" + SafeSql(SafeSql(TID)) + "'' and TSend_LabratoryCode=N''" + SafeSql(SafeSql(LabratoryCode)) + "'' and TSend_ToLabratoryCode=N''" + SafeSql(SafeSql(ToLabratoryCode)) + "'')','i')");
                    // Must run before DeleteTest, which replaces the command array with its own
                    // statements.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }

                    // Clears any test rows already under this key, so that after the loop the key
                    // holds exactly the codes in TestList; a code listed twice is inserted twice.
                    if (!DeleteTest(OnlineUser, LabratoryCode, TID, ToLabratoryCode))
                    {

                        return false;
                    }
                    // Each code adds its own Event and EventLog rows, so an insert with three
                    // codes writes five Event rows: one for the header, one from DeleteTest and
                    // three from InsertTest. The loop stops at the first failed InsertTest and
                    // returns false.
                    for (int i = 0; i < TestList.Length; i++)
                    {
                        if (!InsertTest(OnlineUser, TID, LabratoryCode, TestList[i], ToLabratoryCode))
                        {
                            return false;
                        }

                    }

                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The parameters ending in 2 name the existing header, and the others are its new values.
        /// Child rows are removed under the old key and rebuilt under the new one, so even an
        /// unchanged TestList gets fresh TSendTest rows.
        /// </summary>
        public bool Update(string OnlineUser, string TID, string LabratoryCode, string[] TestList
           , string ToLabratoryCode, string LabratoryName, string Date, string Percent
            , string Tariff, string TID2, string LabratoryCode2, string ToLabratoryCode2)
        {
            try
            {

                eventname = "ویرایش  به کد:" + TID.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // Only the header row changes here; this statement does not touch the
                    // TSendTest rows.
                    command[0] = new System.Data.SqlClient.SqlCommand("UPDATE TSend SET TSend_TID='" + SafeSql(TID) + "',TSend_LabratoryCode=N'" + SafeSql(LabratoryCode) + "',TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode) + "',TSend_LabratoryName=N'" + SafeSql(LabratoryName) + "',TSend_Date=N'" + SafeSql(Date) + "',TSend_Percent=N'" + SafeSql(Percent) + "',TSend_Tariff=N'" + SafeSql(Tariff) + "' Where (TSend_TID='" + SafeSql(TID2) + "' and TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "')");
                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSend',' Where (TSend_TID=''" + SafeSql(SafeSql(TID2)) + "'' and TSend_LabratoryCode=N''" + SafeSql(SafeSql(LabratoryCode2)) + "'' and TSend_ToLabratoryCode=N''" + SafeSql(SafeSql(ToLabratoryCode2)) + "'')','u')");

                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Children are deleted under the old key because their key columns still hold
                    // the old values.
                    if (!DeleteTest(OnlineUser, LabratoryCode2, TID2, ToLabratoryCode2))
                    {

                        return false;
                    }
                    // Reinserts under the new key so the children follow the header.
                    for (int i = 0; i < TestList.Length; i++)
                    {
                        if (!InsertTest(OnlineUser, TID, LabratoryCode, TestList[i], ToLabratoryCode))
                        {
                            return false;
                        }

                    }

                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Keeps the TSend row and only writes DeleteDescribtion text naming OnlineUser; TSendTest
        /// rows stay, and the EventLog kind is 'u' because the row is updated rather than removed.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string TID2, string LabratoryCode2, string TestCode2,string ToLabratoryCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + TID2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // Overwrites any earlier DeleteDescribtion; a quote in the user name is
                    // doubled by SafeSql.
                    command[0] = new System.Data.SqlClient.SqlCommand("UPDATE TSend SET DeleteDescribtion = N'حذف شده توسط " + SafeSql(OnlineUser) + "' Where (TSend_TID='" + SafeSql(TID2) + "' and TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "')");
                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSend',' Where (TSend_TID=''" + SafeSql(SafeSql(TID2)) + "'' and TSend_LabratoryCode=N''" + SafeSql(SafeSql(LabratoryCode2)) + "'' and TSend_ToLabratoryCode=N''" + SafeSql(SafeSql(ToLabratoryCode2)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes the header and then every TSendTest row under the same three-part key; the child
        /// delete runs only after the header commands have executed successfully.
        /// </summary>
        public bool Delete(string OnlineUser, string TID2, string LabratoryCode2, string TestCode2, string ToLabratoryCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + TID2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM TSend Where (TSend_TID='" + SafeSql(TID2) + "' and TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "')");
                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSend',' Where (TSend_TID=''" + SafeSql(SafeSql(TID2)) + "'' and TSend_LabratoryCode=N''" + SafeSql(SafeSql(LabratoryCode2)) + "'' and TSend_ToLabratoryCode=N''" + SafeSql(SafeSql(ToLabratoryCode2)) + "'')','d')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    if (!DeleteTest(OnlineUser, LabratoryCode2, TID2, ToLabratoryCode2))
                    {

                        return false;
                    }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Writes one TSendTest row plus its own Event and EventLog rows; the logged Where clause
        /// includes the test code, so each child row is logged on its own.
        /// </summary>
        public bool InsertTest(string OnlineUser, string TID, string LabratoryCode, string TestCode, string ToLabratoryCode)
        {
            try
            {

                eventname = "اضافه شدن  به کد :" + TID.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                // TSend_TID and TSend_TestCode use plain '' literals while the two lab codes use
                // N''.
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO TSendTest (TSend_TID,TSend_LabratoryCode,TSend_TestCode,TSend_ToLabratoryCode) VALUES ('" + SafeSql(TID) + "',N'" + SafeSql(LabratoryCode) + "','" + SafeSql(TestCode) + "',N'" + SafeSql(ToLabratoryCode) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSendTest',' Where (TSend_TID=''" + SafeSql(SafeSql(TID)) + "'' and TSend_TestCode=''" + SafeSql(SafeSql(TestCode)) + "''  and TSend_LabratoryCode=N''" + SafeSql(SafeSql(LabratoryCode)) + "'' and TSend_ToLabratoryCode=N''" + SafeSql(SafeSql(ToLabratoryCode)) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the one child row chosen by the four values ending in 2 to new values in all four
        /// key columns; the log records the old key.
        /// </summary>
        public bool UpdateTest(string OnlineUser, string TID, string LabratoryCode, string TestCode
           , string ToLabratoryCode, string LabratoryCode2, string TestCode2, string TID2, string ToLabratoryCode2)
        {
            try
            {

                eventname = "ویرایش  به کد:" + TID.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE TSendTest SET TSend_TID='" + SafeSql(TID) + "',TSend_LabratoryCode=N'" + SafeSql(LabratoryCode) + "',TSend_TestCode='" + SafeSql(TestCode) + "',TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode) + "' Where (TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_TestCode='" + SafeSql(TestCode2) + "' and TSend_TID='" + SafeSql(TID2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSendTest',' Where (TSend_TID=''" + SafeSql(SafeSql(TID2)) + "'' and TSend_TestCode=''" + SafeSql(SafeSql(TestCode2)) + "''  and TSend_LabratoryCode=N''" + SafeSql(SafeSql(LabratoryCode2)) + "'' and TSend_ToLabratoryCode=N''" + SafeSql(SafeSql(ToLabratoryCode2)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes only the child row matching all four values; the parameter order is
        /// LabratoryCode2, TestCode2, TID2, ToLabratoryCode2.
        /// </summary>
        public bool DeleteTest(string OnlineUser, string LabratoryCode2, string TestCode2, string TID2, string ToLabratoryCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + TID2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM TSendTest Where (TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_TestCode='" + SafeSql(TestCode2) + "' and TSend_TID='" + SafeSql(TID2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSendTest',' Where (TSend_TID=''" + SafeSql(SafeSql(TID2)) + "'' and TSend_TestCode=''" + SafeSql(SafeSql(TestCode2)) + "''  and TSend_LabratoryCode=N''" + SafeSql(SafeSql(LabratoryCode2)) + "'' and TSend_ToLabratoryCode=N''" + SafeSql(SafeSql(ToLabratoryCode2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes every test row of one header key, whatever its test code; Insert, Update and
        /// Delete call this overload, with the lab code before the TID.
        /// </summary>
        public bool DeleteTest(string OnlineUser, string LabratoryCode2, string TID2, string ToLabratoryCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + TID2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM TSendTest Where (TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_TID='" + SafeSql(TID2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSendTest',' Where (TSend_TID=''" + SafeSql(SafeSql(TID2)) + "'' and TSend_LabratoryCode=N''" + SafeSql(SafeSql(LabratoryCode2)) + "'' and TSend_ToLabratoryCode=N''" + SafeSql(SafeSql(ToLabratoryCode2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns all TSend rows, or null on error.
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser)
        {

            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TSend  ");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private form, called here only by GetNextCode.
        /// </summary>
        private System.Data.DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TSend");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns TActiveR rows that have a TActive_LocalCode and whose Test_Code was sent for
        /// this lab pair under any TID.
        /// </summary>
        public System.Data.DataSet GetTestSended(string LabratoryCode2, string ToLabratoryCode2)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TActiveR Where  (TActive_LocalCode  IS NOT NULL) and Test_Code in(SELECT TSend_TestCode FROM TsendTest Where ( TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "'  ))");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The counterpart of GetTestSended among rows with a TActive_LocalCode: tests not found in
        /// TSendTest for this lab pair under any TID.
        /// </summary>
        public System.Data.DataSet GetTestNotSended(string LabratoryCode2, string ToLabratoryCode2)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TActiveR Where  (TActive_LocalCode  IS NOT NULL) and Test_Code not in(SELECT TSend_TestCode FROM TsendTest Where ( TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "' ))");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// All TSendTest rows of one header key.
        /// </summary>
        public System.Data.DataSet GetTestList(string TID2, string LabratoryCode2, string ToLabratoryCode2)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TsendTest Where (TSend_TID='" + SafeSql(TID2) + "' and TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "' )");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The TSendTest row for one full four-part key; the four-argument IsTSend checks it.
        /// </summary>
        public System.Data.DataSet GetKhastList(string TID2, string LabratoryCode2, string TestCode2, string ToLabratoryCode2)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TsendTest Where (TSend_TID='" + SafeSql(TID2) + "' and TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_TestCode='" + SafeSql(TestCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "' )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// The TSend header row for one key; the three-argument IsTSend uses it.
        /// </summary>
        public System.Data.DataSet GetKhastList(string TID2, string LabratoryCode2, string ToLabratoryCode2)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TSend Where (TSend_TID='" + SafeSql(TID2) + "' and TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// TSendTest rows for one test code from one source lab, across all TIDs and destinations.
        /// </summary>
        public System.Data.DataSet GetKhastListbyTest(string testCode, string LabratoryCode2)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TsendTest Where (TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_TestCode=N'" + SafeSql(testCode) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// All header rows between two labs, for any TID.
        /// </summary>
        public System.Data.DataSet GetKhastList(string LabratoryCode2, string ToLabratoryCode2)
        {
            

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TSend Where (TSend_LabratoryCode=N'" + SafeSql(LabratoryCode2) + "' and TSend_ToLabratoryCode=N'" + SafeSql(ToLabratoryCode2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One more than the largest first-column value of TSend, or "0" when the table is empty;
        /// values 2 and 9 give "10". There is no try, so a parse error or a null DataSet throws to
        /// the caller.
        /// </summary>
        public string GetNextCode()
        {
            System.Data.DataSet DS = GetAllList();
            long code = 0;
            for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
            {
                if (System.Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) >= code)
                {
                    code = System.Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) + 1;
                }

            }
            return code.ToString();
        }

        /// <summary>
        /// True only when exactly one TSendTest row matches all four values; errors give false.
        /// </summary>
        public bool IsTSend(string TID2, string LabratoryCode2, string TestCode2, string ToLabratoryCode2)
        {

            try
            {
                if (GetKhastList(TID2, LabratoryCode2, TestCode2, ToLabratoryCode2).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// True when the source lab has sent this test at least once, to any destination.
        /// </summary>
        public bool IsTSend(string testCode, string LabratoryCode2)
        {

            try
            {
                if (GetKhastListbyTest(testCode, LabratoryCode2).Tables[0].Rows.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// True only when exactly one header row matches the key.
        /// </summary>
        public bool IsTSend(string TID2, string LabratoryCode2, string ToLabratoryCode2)
        {

            try
            {
                if (GetKhastList(TID2, LabratoryCode2, ToLabratoryCode2).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}

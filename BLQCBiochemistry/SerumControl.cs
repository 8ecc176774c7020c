/*
 * Persists serum control headers and their per-test target values to SQL Server through static
 * DLSQLC.DLSQLC helpers. It builds SQL text whose literals are quote-escaped by SqlN and runs it
 * as three-command batches. The first command changes the data, the second logs an Event with
 * label, user, date and time, and the third adds an EventLog row with a stored WHERE fragment and
 * 'i', 'u' or 'd'. Insert, Update and Delete bracket the header change, a wipe of the code's tests
 * and their deduplicated reinsertion with BeginTransaction and EndTransaction.
 */
using DLSQLC;
using System;
using System.Data.SqlClient;
using System.Data;
using System.IO;

namespace BLQCBiochemistry
{

    public class SerumControl
    {
        /// <summary>
        /// Three-slot batch rebuilt by each write method: the change, the Event insert and the
        /// EventLog insert, passed to ExecuteSql as one array.
        /// </summary>
        SqlCommand[] command;
        public SerumControl()
        {
            eventname = "";
        }
        /// <summary>
        /// Text for the Event row, set by every write method to a fixed prefix plus the affected
        /// code. Nested test calls replace the value their caller set.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Adds one header and its test list inside a transaction. Returns false if any step fails
        /// or throws, else whatever EndTransaction returns.
        /// </summary>
        public bool Insert(string OnlineUser, string Serial, string LabCode, string Level, string Name, string Company, string Type, string StartDate, string EndDate, string sd, string Defualt, string[] TestList, string Form, string des)
        {
            try
            {
                // A null Serial throws here, and the catch at the end yields false.
                eventname = "اضافه شدن  به کد :" + Serial.ToString();
                command = new SqlCommand[3];
                // If BeginTransaction returns false, the body is skipped and only EndTransaction's
                // result is returned.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // Resets the sqlcommand.txt trace so it shows only this call's SQL. File
                    // errors are ignored.
                    try { File.WriteAllText("sqlcommand.txt", ""); } catch { }
                    #region code
                    // SqlN doubles each quote in the values, so a'b inside N'...' is sent as a''b
                    // and stays one literal.
                    command[0] = new SqlCommand("INSERT INTO SerumControl (SerumControl_Serial," +
                        "SerumControl_LabCode," +
                        "SerumControl_Level," +
                        "SerumControl_Name," +
                        "SerumControl_Company," +
                        "SerumControl_Type," +
                        "SerumControl_SD," +
                        "SerumControl_Form,"
                        + "SerumControl_Description) VALUES (N'" +
                        SqlN(Serial) + "','" +
                        SqlN(LabCode) + "','" +
                        SqlN(Level) + "',N'" +
                        SqlN(Name) + "',N'" +
                        SqlN(Company) + "',N'" +
                        SqlN(Type) + "','" +
                        SqlN(sd) + "',N'" +
                        SqlN(Form) + "',N'" +
                        SqlN(des) + 
                        "')");
                    // The header statement opens the trace, and each InsertTest call adds its own
                    // statement after it.
                    try { File.AppendAllText("sqlcommand.txt", "\n\r" + command[0].CommandText); } catch { }

                    // Date and time are written as culture-formatted text from ToShortDateString
                    // and ToShortTimeString.
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +
                            SqlN(eventname) + "', N'" +
                            SqlN(OnlineUser) + "', N'" +
                            DateTime.Now.ToShortDateString() + "','" +
                            DateTime.Now.ToShortTimeString() +
                            "')");

                    // The key column holds a WHERE fragment as a string literal, so quotes are
                    // doubled twice: ''X'' here is stored as 'X'.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumControl',' Where (SerumControl_Serial=''" + SqlN(Serial) + "'' and SerumControl_Company=N''" + SqlN(Company) + "'')','i')");

                    // All three statements run as one call. A false result stops the method before
                    // tests are touched.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    #endregion
                    // Clears this lab and serial's existing tests so the new list replaces them.
                    if (!DeleteTest(OnlineUser, LabCode, Serial))
                    { return false; }
                    // Duplicates by test and method are removed first; otherwise InsertTest's
                    // upsert would let a later duplicate overwrite the earlier values.
                    foreach (var test in DeduplicateTestList(TestList))
                    {
                        var tes = test.Split('|');
                        // Items shorter than 11 pipe fields are skipped. Order: test, method,
                        // unit, target, min, max, SD, cv, bias, active, order. For
                        // A|M|u|10|8|12|1|2|3|True|5, tes[10] gives order 5 and tes[9] gives
                        // active True.
                        if (tes.Length >= 11 && !InsertTest(OnlineUser,Serial, LabCode,
                            tes[0],
                            tes[1],
                            Company,
                            tes[2],
                            tes[3],
                            tes[4],
                            tes[5],
                            tes[6],
                            tes[10],
                            tes[7],
                            tes[8],
                            tes[9]))
                            return false;
                    }
                }
                // Commit result from DLSQLC is returned as the method's result.
                return DLSQLC.DLSQLC.EndTransaction();

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Updates a header located by its old key (LabCode2, Serial2, Company). It then replaces
        /// its tests under the new Serial and LabCode and removes the row keyed by the old serial
        /// if the serial changed. False on a failed step or an exception.
        /// </summary>
        public bool Update(string OnlineUser, string Serial, string LabCode, string Level, string Name, string Company, string Type, string StartDate, string EndDate, string sd, string Defualt, string Form, string Des, string LabCode2, string Serial2, string[] TestList)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Serial.ToString();
                command = new SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {

                    // The match uses the old lab code and serial plus Company, and that same
                    // Company is written back in the SET list.
                    command[0] = new SqlCommand("UPDATE SerumControl SET SerumControl_Serial=N'" + SqlN(Serial) + "',SerumControl_LabCode=N'" + SqlN(LabCode) + "',SerumControl_Level=N'" + SqlN(Level) + "',SerumControl_Name=N'" +
                        SqlN(Name) + "',SerumControl_Company=N'" + SqlN(Company) + "',SerumControl_Type=N'" + SqlN(Type) + "',SerumControl_Description=N'" + SqlN(Des) + "',SerumControl_sd=N'"
                        + SqlN(sd) + "',SerumControl_Form=N'" + SqlN(Form) + "' Where (SerumControl_LabCode=N'" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControl_Company=N'" + SqlN(Company) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +
                            SqlN(eventname) + "', N'" +
                            SqlN(OnlineUser) + "', N'" +
                            DateTime.Now.ToShortDateString() + "','" +
                            DateTime.Now.ToShortTimeString() +
                            "')");
                    // The log entry names the old serial, the value before this update.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumControl',' Where (SerumControl_Serial=N''" + SqlN(Serial2) + "'' and SerumControl_Company=N''" + SqlN(Company) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Tests keyed by the old lab code and serial are removed before the new list
                    // is written.
                    if (!DeleteTest(OnlineUser, LabCode2,  Serial2))
                    { return false; }
                    foreach (var test in DeduplicateTestList(TestList))
                    {
                        var tes = test.Split('|');
                        // Same field mapping as Insert, written under the new Serial and LabCode
                        // with Company taken from the header.
                        if (tes.Length >= 11 && !InsertTest(OnlineUser,Serial, LabCode, tes[0], tes[1], Company, tes[2], tes[3], tes[4], tes[5], tes[6],tes[10], tes[7], tes[8], tes[9]))
                            return false;
                    }
                    // Only when the serial changed, Delete runs for the new LabCode and old
                    // Serial2 with its own transaction calls. Its result is not part of the return
                    // value.
                    if (Serial != Serial2)
                    {
                        Delete(OnlineUser, LabCode, Serial2, Level, Company);
                    }

                }
                // Reached with or without a serial change; commits the work above.
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch { return false; }
        }
        /// <summary>
        /// Flags a header as removed by filling DeleteDescribtion rather than deleting it, and
        /// leaves its tests in place. The row match uses lab code, serial and Level, while the log
        /// entry names serial and Company with operation 'u'.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string LabCode2, string Serial2, string Level,string Company)
        {
            try
            {
                eventname = "حذف  به کد:" + Serial2.ToString();
                command = new SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // The stored text is a fixed label followed by the escaped user name.
                    command[0] = new SqlCommand("UPDATE SerumControl SET DeleteDescribtion = N'حذف شده توسط " + SqlN(OnlineUser) + "' Where (SerumControl_LabCode='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "'  and SerumControl_Level='" + SqlN(Level) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +
                            SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" +
                            DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumControl',' Where (SerumControl_Serial=''" + SqlN(Serial2) + "'' and  SerumControl_Company=N''" + SqlN(Company) + "'')','u')");

                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch { return false; }
        }
        /// <summary>
        /// Deletes the header matched by lab code, serial and company and logs operation 'd'. It
        /// then removes all tests for that lab and serial before EndTransaction.
        /// </summary>
        public bool Delete(string OnlineUser, string LabCode2, string Serial2, string Level,string Company)
        {
            try
            {
                eventname = "حذف  به کد:" + Serial2.ToString();
                command = new SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                   // The header row is selected by lab code, serial and company together.
                   command[0] = new SqlCommand("DELETE  FROM SerumControl Where (SerumControl_LabCode='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) +
                        "'  and SerumControl_Company='" + SqlN(Company) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +
                            SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" +
                            DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumControl',' Where (SerumControl_Serial=''" + SqlN(Serial2) + "''  and SerumControl_Company=N''" + SqlN(Company) + "'')','d')");

                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Tests are removed by lab code and serial alone, without Company.
                    if (!DeleteTest(OnlineUser, LabCode2,  Serial2))
                    { return false; }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch { return false; }
        }
        public bool UpdateDefualt(string OnlineUser, string Serial, string LabCode, string Defualt, string Level, string Form, string Company)
        {
            try
            {
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the input items minus later repeats of the same test-and-method pair, compared
        /// trimmed and without case. Kept items stay unchanged and in order. Null or empty input
        /// yields an empty array, and blank items or blank first fields are skipped.
        /// </summary>
        private static string[] DeduplicateTestList(string[] testList)
        {
            if (testList == null || testList.Length == 0)
            {
                return Array.Empty<string>();
            }

            // Ordinal comparison ignoring case makes GLU|GOD equal glu|god without culture rules.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new System.Collections.Generic.List<string>(testList.Length);
            for (int i = 0; i < testList.Length; i++)
            {
                var item = testList[i];
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }
                var parts = item.Split('|');
                if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0]))
                {
                    continue;
                }
                var test = parts[0].Trim();
                // With no second field the method is empty, so same-named tests without a method
                // collide.
                var metude = parts.Length > 1 ? (parts[1] ?? "").Trim() : "";
                // The U+001F separator stops test AB with method C from matching test A with
                // method BC.
                var key = test + "\u001F" + metude;
                // Add is false for a repeated key, so only the first item per key is kept.
                if (seen.Add(key))
                {
                    result.Add(item);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Prepares text for a single-quoted SQL literal: null becomes empty and every quote is
        /// doubled, so it's becomes it''s.
        /// </summary>
        private static string SqlN(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        #region TestValue
        /// <summary>
        /// Upserts one test row keyed by SCCode, LabCode, TestCode and Metude and logs it. It has
        /// no transaction of its own, so under Insert or Update it joins theirs. Returns the
        /// ExecuteSql result, or false on an exception.
        /// </summary>
        public bool InsertTest(string OnlineUser, string SCCode, string LabCode, string TestName, string Metude, string Company, string Unit, string Target, string Min, string Max, string SD, string order, string cv, string bias, string Active)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + SCCode.ToString();
                command = new SqlCommand[3];

                // Escaped once and shared by the IF EXISTS, UPDATE and INSERT parts so they agree
                // on the key text.
                var scCodeSql = SqlN(SCCode);
                var labCodeSql = SqlN(LabCode);
                var testNameSql = SqlN(TestName);
                var metudeSql = SqlN(Metude);
                var companySql = SqlN(Company);
                var unitSql = SqlN(Unit);
                var targetSql = SqlN(Target);
                var minSql = SqlN(Min);
                var maxSql = SqlN(Max);
                var sdSql = SqlN(SD);
                var cvSql = SqlN(cv);
                var biasSql = SqlN(bias);
                var activeSql = SqlN(Active);
                var orderSql = SqlN(order);

                // If a row with the four keys exists its other columns are overwritten, otherwise
                // a new row is inserted. A repeated key therefore leaves one row with the latest
                // values.
                command[0] = new SqlCommand("IF EXISTS (SELECT 1 FROM SerumControlTest WHERE SerumControlTest_SCCode=N'" + scCodeSql + "' AND SerumControlTest_LabCode=N'" + labCodeSql + "' AND SerumControlTest_TestCode=N'" + testNameSql + "' AND SerumControlTest_Metude=N'" + metudeSql + "') " +
                    "UPDATE SerumControlTest SET SerumControlTest_Company=N'" + companySql + "',SerumControlTest_Unit=N'" + unitSql + "',SerumControlTest_Target=N'" + targetSql + "',SerumControlTest_Min=N'" + minSql + "',SerumControlTest_Max=N'" + maxSql + "',SerumControlTest_2SD=N'" + sdSql + "',SerumControlTest_CV=N'" + cvSql + "',SerumControlTest_Bias=N'" + biasSql + "',SerumControlTest_Active=N'" + activeSql + "',SerumControlTest_Order=N'" + orderSql + "' " +
                    "WHERE SerumControlTest_SCCode=N'" + scCodeSql + "' AND SerumControlTest_LabCode=N'" + labCodeSql + "' AND SerumControlTest_TestCode=N'" + testNameSql + "' AND SerumControlTest_Metude=N'" + metudeSql + "' " +
                    "ELSE INSERT INTO SerumControlTest (SerumControlTest_SCCode,SerumControlTest_LabCode,SerumControlTest_TestCode,SerumControlTest_Metude,SerumControlTest_Company,SerumControlTest_Unit,SerumControlTest_Target,SerumControlTest_Min,SerumControlTest_Max,SerumControlTest_2SD,SerumControlTest_CV,SerumControlTest_Bias,SerumControlTest_Active,SerumControlTest_Order) " +
                    "VALUES (N'" + scCodeSql + "',N'" + labCodeSql + "',N'" + testNameSql + "',N'" + metudeSql + "',N'" + companySql + "',N'" + unitSql + "',N'" + targetSql + "',N'" + minSql + "',N'" + maxSql + "',N'" + sdSql + "',N'" + cvSql + "',N'" + biasSql + "',N'" + activeSql + "',N'" + orderSql + "')");
                // Trace append to sqlcommand.txt; write failures are ignored.
                try
                {
                    File.AppendAllText("sqlcommand.txt", "\n\r" + command[0].CommandText);
                }
                catch
                {

                }

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +
                        SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" +
                        DateTime.Now.ToShortTimeString() + "')");
                // Logged key is SCCode, test code and method, without LabCode.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumControlTest',' Where (SerumControlTest_SCCode=''" + scCodeSql + "''  and SerumControlTest_TestCode=''" + testNameSql + "'' and SerumControlTest_Metude=''" + metudeSql + "'' )','i')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }
        string SerumTestGetNextCode()
        {
            var dsend = SerumControlTestGetAllListNext();
            Int64 iend = 0;
            for (int i = 0; i < dsend.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(dsend.Tables[0].Rows[i][0].ToString()) >= iend)
                {
                    iend = Convert.ToInt64(dsend.Tables[0].Rows[i][0].ToString()) + 1;
                }

            }
            return iend.ToString();
        }
        DataSet SerumControlTestGetAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* " +
                    "FROM            SerumControlTest order by SerumControlTest_id desc");
            }
            catch { return null; }
        }
        /// <summary>
        /// Rewrites one test row, key columns included, located by old lab code, old SCCode and
        /// TestName2 in SerumControlTest_TestName. Min, max, cv, bias, active and order are
        /// untouched. Returns the ExecuteSql result, or false on an exception.
        /// </summary>
        public bool UpdateTest2(string OnlineUser, string SCCode, string LabCode, string TestName, string Metude, string Company, string Unit, string Target, string Min, string Max, string SD, string LabCode2, string SCCode2, string TestName2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + SCCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE SerumControlTest SET SerumControlTest_SCCode=N'" + SqlN(SCCode) + "',SerumControlTest_LabCode='" + SqlN(LabCode) + "',SerumControlTest_TestCode=N'" + SqlN(TestName) + "',SerumControlTest_Metude=N'" + SqlN(Metude) + "',SerumControlTest_Company=N'" +
                    SqlN(Company) + "',SerumControlTest_Unit=N'" + SqlN(Unit) + "',SerumControlTest_Target='" + SqlN(Target) + "',SerumControlTest_2SD='" + SqlN(SD) + "'" +
                    " Where (SerumControlTest_LabCode='" + SqlN(LabCode2) + "' and SerumControlTest_SCCode=N'" + SqlN(SCCode2) + "' and SerumControlTest_TestName=N'" + SqlN(TestName2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +
                        SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" +
                        DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumControlTest',' Where (SerumControlTest_SCCode=''" + SqlN(SCCode) + "''  and SerumControlTest_TestCode=''" + SqlN(TestName) + "'' and SerumControlTest_Metude=''" + SqlN(Metude) + "'' )','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }
        /// <summary>
        /// Deletes tests for one lab, code and test name with a 'd' log entry. It has no
        /// transaction of its own.
        /// </summary>
        public bool DeleteTest(string OnlineUser, string LabCode2, string SCCode2, string TestName2)
        {
            try
            {
                eventname = "حذف  به کد:" + SCCode2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM SerumControlTest Where (SerumControlTest_LabCode='" + SqlN(LabCode2) + "' and SerumControlTest_SCCode=N'" + SqlN(SCCode2) + "' and SerumControlTest_TestName=N'" + SqlN(TestName2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +
                        SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" +
                        DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumControlTest',' Where (SerumControlTest_SCCode=''" + SqlN(SCCode2) + "'' and SerumControlTest_TestName=''" + SqlN(TestName2) + "'')','d')");



                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }
        /// <summary>
        /// Deletes all tests of one lab and code. Insert and Update call it before rewriting the
        /// list, and Delete calls it after removing the header.
        /// </summary>
        public bool DeleteTest(string OnlineUser, string LabCode2,  string SCCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + SCCode2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM SerumControlTest Where (SerumControlTest_LabCode='" + SqlN(LabCode2) + "' and SerumControlTest_SCCode=N'" + SqlN(SCCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +
                        SqlN(eventname) + "', N'" + SqlN(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" +
                        DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'SerumControlTest',' Where (SerumControlTest_SCCode=''" + SqlN(SCCode2) + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }
        #endregion

        #region GetNext
        /// <summary>
        /// Reads VSerumControl by form prefix plus an optional caller-built filter. Where is
        /// inserted as given, not escaped, and null is returned if the query throws.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string Where, string Form)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                // Empty input becomes the Where keyword. Otherwise the caller's text must start
                // with Where, as only "and" is appended. Where Level='1' with Form F ends in Where
                // Level='1' and SerumControl_Form like N'F%'.
                if (Where == "")
                {
                    Where = "Where ";
                }
                else
                    Where += " and ";
                // The % after Form makes it a prefix match; an empty Form matches all forms.
                return DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM VSerumControl " + Where + " SerumControl_Form like N'" + SqlN(Form) + "%' "); 
            }
            catch { return null; }
        }
        DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM SerumControl");
            }
            catch { return null; }
        }
        /// <summary>
        /// View rows for one lab, serial, company and form; null on a failed query.
        /// </summary>
        public DataSet GetKhastList(string LabCode2,  string Serial2, string company,string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM VSerumControl Where (Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControl_company=N'" + SqlN(company) + "' and SerumControl_Form=N'" + SqlN(Form) + "' )");
            }
            catch { return null; }
        }
        /// <summary>
        /// Base-table lookup by serial, lab code and form, counted by IsSerumControlByLabCode.
        /// </summary>
        public DataSet GetKhastListByLabcode( string Serial2,string Labcode,string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM SerumControl Where (SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControl_LabCode=N'" + SqlN(Labcode) + "' and SerumControl_Form=N'" + SqlN(Form) + "' )");
            }
            catch { return null; }
        }
        /// <summary>
        /// Base-table lookup by serial, company and form, counted by IsSerumControlByCompany.
        /// </summary>
        public DataSet GetKhastListByCompany(string Serial2,  string company, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM SerumControl Where (SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControl_company=N'" + SqlN(company) + "' and SerumControl_Form=N'" + SqlN(Form) + "' )");
            }
            catch { return null; }
        }
        /// <summary>
        /// Builds serial|company from the first default row for a lab, level and form. With no
        /// matching row Rows[0] throws and an empty string is returned.
        /// </summary>
        public string GetDefualtSerumControl(string OnlineUser, string LabCode, string Level, string Form)
        {
            try
            {
                var ds = DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM VSerumControl Where (Laboratory_Code='" + SqlN(LabCode) + "' and SerumControl_Defualt=N'True' and SerumControl_Level=N'" + SqlN(Level) + "' and SerumControl_Form=N'" + SqlN(Form) + "' )").Tables[0];
                return ds.Rows[0]["SerumControl_Serial"].ToString() + "|" + ds.Rows[0]["SerumControl_Company"].ToString();
            }
            catch { return ""; }
        }
        /// <summary>
        /// Serial, name, company and default flag for one lab, level and form, ordered by the
        /// default flag column.
        /// </summary>
        public DataSet GetSerumControlByLevel(string OnlineUser, string LabCode, string Level, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT SerumControl_Serial,SerumControl_Name,SerumControl_Company,SerumControl_Defualt " +
                    "FROM VSerumControl Where (Laboratory_Code='" + SqlN(LabCode) + "' and SerumControl_Level=N'" + SqlN(Level) + "' and SerumControl_Form=N'" + SqlN(Form) + "' ) order by SerumControl_Defualt");
            }
            catch { return null; }
        }
        /// <summary>
        /// Every test row for a serial and company, whatever the lab or form.
        /// </summary>
        public DataSet GetKhastListByTest(string OnlineUser, string Serial2, string company)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM VSerumControlTest Where (SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControl_Company=N'" + SqlN(company) + "' )");
            }
            catch { return null; }
        }
        /// <summary>
        /// Active becomes the text True or False, which is compared with the Active column. Rows
        /// are sorted by SerumControlTest_Order.
        /// </summary>
        public DataSet GetKhastListByTest(string OnlineUser, string LabCode2, string Serial2, string Form, bool Active)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM VSerumControlTest Where (Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControl_Form=N'" + SqlN(Form) + "' and SerumControlTest_Active=N'" + Active.ToString() + "' ) order by SerumControlTest_Order");
            }
            catch { return null; }
        }
        /// <summary>
        /// Restricts the test view to one test code, with the same ordering.
        /// </summary>
        public DataSet GetKhastListByTest(string OnlineUser, string LabCode2, string Serial2, string Test, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * " +
                    "FROM VSerumControlTest Where (Laboratory_Code='" + SqlN(LabCode2) + "' and SerumControl_Serial=N'" + SqlN(Serial2) + "' and SerumControlTest_TestCode=N'" + SqlN(Test) + "' and SerumControl_Form=N'" + SqlN(Form) + "' ) order by SerumControlTest_Order");
            }
            catch { return null; }
        }

        /// <summary>
        /// Single SerumControl row with the highest serial by the ORDER BY; its first column feeds
        /// GetNextCode.
        /// </summary>
        DataSet GetAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* " +
                    "FROM            SerumControl order by SerumControl_Serial desc");
            }
            catch { return null; }
        }

        /// <summary>
        /// Next code is the first column of that row plus one, or 0 when the table is empty; 41
        /// gives 42. Without a catch, a null DataSet or a non-numeric value throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            var ds = GetAllListNext();
            Int64 next = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= next)
                {
                    next = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return next.ToString();
        }
        /// <summary>
        /// True only for exactly one matching row. No rows, several rows or a failed query give
        /// false.
        /// </summary>
        public bool IsSerumControlByLabCode(string Serial2, string labcode, string Form)
        {
            try
            {
                if (GetKhastListByLabcode(Serial2, labcode, Form).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                else
                    return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Company-keyed twin of IsSerumControlByLabCode, with the same exactly-one rule.
        /// </summary>
        public bool IsSerumControlByCompany(string Serial2, string company, string Form)
        {
            try
            {
                if (GetKhastListByCompany(Serial2, company, Form).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                else
                    return false;
            }
            catch { return false; }
        }
        #endregion
    }
}

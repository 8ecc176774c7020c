/*
 * Writes and reads records in the tbrittin table and its two child tables, tbrittinValue and
 * TBRStatus, through the static DLSQLC data layer. Each write method builds three commands in the
 * shared command field and passes them to ExecuteSql in one call. The first is the data change,
 * the second an Event row stamped with eventname, the user and the local date and time, and the
 * third an EventLog row that stores the affected key as WHERE-clause text plus an 'i', 'u' or 'd'
 * marker. Insert and Update write the parent row inside a transaction, then replace all child rows
 * by calling DeleteValue, InsertValue, DeleteStatus and InsertStatus in that order. Read methods
 * return a DataSet from sqlselect, or null when an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;
using static BLTBrittin.TbrittinSetting;

namespace BLTBrittin
{
    public class TBrittin
    {
        /// <summary>
        /// Every write method replaces this array, so it holds only the commands of the latest
        /// call, including calls made from inside Insert and Update. Two writes on one instance at
        /// the same time would overwrite each other's commands.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// Label written into the Event row. Each write method sets it before building commands,
        /// and nested helper calls replace it with their own label.
        /// </summary>
        private string eventname = "";

        public TBrittin()
        {
            eventname = "";
        }
        /// <summary>
        /// Fills the four parameters of an Event insert: the current eventname, the user, and
        /// today's date and time as short strings from DateTime.Now, formatted by the current
        /// culture.
        /// </summary>
        private void AddEventParams(SqlCommand cmd, string OnlineUser)
        {
            AddParam(cmd, "@EventName", eventname);
            AddParam(cmd, "@EventUser", OnlineUser);
            AddParam(cmd, "@EventDate", DateTime.Now.ToShortDateString());
            AddParam(cmd, "@EventTime", DateTime.Now.ToShortTimeString());
        }

        /// <summary>
        /// Adds one parent record and rebuilds its child rows inside one transaction. Each tvalue
        /// entry is one row index: it is split on '|' into cells, and each cell is split on '`'
        /// into Pcode, Test, Value1 and Value2, stored with that index as order. For example,
        /// tvalue[1] = "A`WBC`5`6|A`RBC`4`5" gives two InsertValue calls with order "1". Each
        /// svalue entry is split on '`' into Test, Value, Status, Reason and Result.
        /// </summary>
        public bool Insert(string OnlineUser, string Code, string LabCode, string insCode, string Date, string Value, string Status, string[] tvalue, string[] svalue)
        {
            // Records whether a transaction was opened, so the catch block ends one only when it
            // exists.
            bool began = false;
            try
            {
                // A null Code makes Code.ToString() throw before any transaction starts; the catch
                // then returns false.
                eventname = "اضافه شدن  به کد :" + Code.ToString();
                command = new SqlCommand[3];

                // If the transaction cannot be started, none of the writes below run, and the
                // method still returns whatever EndTransaction reports.
                if (DLSQLC.DLSQLC.BeginTransaction() == true)
                {
                    began = true;
                    command[0] = new SqlCommand("INSERT INTO tbrittin (TBrittin_Code,TBrittin_LabCode,TBrittin_insCode,TBrittin_Date,TBrittin_Value,TBrittin_Status) " +
                                            "VALUES (@Code,@LabCode,@insCode,@Date,@Value,@Status)");
                    AddParam(command[0], "@Code", Code);
                    AddParam(command[0], "@LabCode", LabCode);
                    AddParam(command[0], "@insCode", insCode);
                    AddParam(command[0], "@Date", Date);
                    AddParam(command[0], "@Value", Value);
                    AddParam(command[0], "@Status", Status);
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                                "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                    AddEventParams(command[1], OnlineUser);

                    // Quote is applied twice because the key sits as a literal inside another
                    // literal. A code of O'K becomes O''''K in this statement, the stored where
                    // text then reads TBrittin_Code='O''K', and that text is itself a correctly
                    // quoted SQL condition.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                                "VALUES        (0,0,'tbrittin',' Where (TBrittin_Code=''" + Quote(Quote(Code)) + "'' and TBrittin_LabCode=''" + Quote(Quote(LabCode)) + "'')','i')");

                    // The parent row, Event row and EventLog row are sent together, and the child
                    // steps run only after they succeed.
                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                        return false;
                    //for Rel
                    if (!DeleteValue(OnlineUser, Code, LabCode))
                        return false;
                    // Child values are replaced rather than merged: DeleteValue above removes
                    // every tbrittinValue row for this Code and LabCode before these inserts. Each
                    // helper call overwrites command and eventname, which is why the parent
                    // commands are executed first.
                    for (int i = 0; i < tvalue.Length; i++)
                    {
                        foreach (string t in tvalue[i].Split('|'))
                        {
                            // A cell with fewer than four '`'-separated fields makes a[3] throw,
                            // which the catch turns into false. An empty row string still yields
                            // one empty cell, so it fails the same way. Extra fields are ignored.
                            string[] a = t.Split('`');
                            if (!InsertValue(OnlineUser, LabCode, Code, a[0], a[1], a[2], a[3], i.ToString()))
                                return false;
                        }
                    }
                    //for Rel 2
                    if (!DeleteStatus(OnlineUser, Code, LabCode))
                        return false;
                    // Status rows are likewise cleared first by DeleteStatus, so an empty svalue
                    // array leaves the record with no status rows.
                    for (int i = 0; i < svalue.Length; i++)
                    {
                        // Each entry needs at least five '`'-separated fields; fewer makes a[4]
                        // throw, and the catch returns false.
                        string[] a = svalue[i].Split('`');
                        if (!InsertStatus(OnlineUser, LabCode, Code,a[0], a[1], a[2],a[3],a[4]))
                            return false;
                    }
                    
                }
                // Ends the transaction opened above, and its return value becomes the method's
                // result.
                return DLSQLC.DLSQLC.EndTransaction();

            }
            catch
            {
                // Exceptions thrown by BeginTransaction itself leave began false, so
                // EndTransaction(false) is called only after a successful start.
                if (began)
                    DLSQLC.DLSQLC.EndTransaction(false);
                return false;
            }
        }
        /// <summary>
        /// Follows the same flow as Insert, but finds the parent row by Code2 and LabCode and may
        /// give it a new Code. LabCode is both the match and the new value, so it cannot change
        /// here. The EventLog key records the old Code2.
        /// </summary>
        public bool Update(string OnlineUser, string Code, string LabCode, string insCode, string Date, string Value, string Status, string[] tvalue, string[] svalue, string Code2)
        {
            bool began = false;
            try
            {
                eventname = "ویرایش  به کد:" + Code.ToString();
                command = new SqlCommand[3];

                if (DLSQLC.DLSQLC.BeginTransaction() == true)
                {
                    began = true;
                    command[0] = new SqlCommand("UPDATE tbrittin SET TBrittin_Code=@Code,TBrittin_LabCode=@LabCode,TBrittin_insCode=@insCode,TBrittin_Date=@Date,TBrittin_Value=@Value,TBrittin_Status=@Status Where (TBrittin_Code=@Code2 and TBrittin_LabCode=@LabCode)");
                    AddParam(command[0], "@Code", Code);
                    AddParam(command[0], "@LabCode", LabCode);
                    AddParam(command[0], "@insCode", insCode);
                    AddParam(command[0], "@Date", Date);
                    AddParam(command[0], "@Value", Value);
                    AddParam(command[0], "@Status", Status);
                    AddParam(command[0], "@Code2", Code2);
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                                "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                    AddEventParams(command[1], OnlineUser);

                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                                "VALUES        (0,0,'tbrittin',' Where (TBrittin_Code=''" + Quote(Quote(Code2)) + "'' and TBrittin_LabCode=''" + Quote(Quote(LabCode)) + "'')','u')");

                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                        return false;
                    //for Rel
                    if (!DeleteValue(OnlineUser, Code, LabCode))
                        return false;
                    // Child rows are cleared and rewritten under the new Code. Rows keyed by Code2
                    // are left as they are when the code changes.
                    for (int i = 0; i < tvalue.Length; i++)
                    {
                        foreach (string t in tvalue[i].Split('|'))
                        {
                            string[] a = t.Split('`');

                            if (!InsertValue(OnlineUser, LabCode, Code, a[0], a[1], a[2], a[3], i.ToString()))
                                return false;
                        }
                    }
                    //for Rel 2
                    if (!DeleteStatus(OnlineUser, Code, LabCode))
                        return false;
                    for (int i = 0; i < svalue.Length; i++)
                    {
                        string[] a = svalue[i].Split('`');
                        if (!InsertStatus(OnlineUser, LabCode, Code, a[0], a[1], a[2], a[3], a[4]))
                            return false;
                    }
                    
                }
                // Ends the transaction as Insert does, returning its result.
                return DLSQLC.DLSQLC.EndTransaction();

            }
            catch
            {
                if (began)
                    DLSQLC.DLSQLC.EndTransaction(false);
                return false;
            }

        }
        /// <summary>
        /// Marks a record as deleted without removing it: DeleteDescribtion gets a text naming the
        /// user. The EventLog marker is 'u' because the row is updated. Runs without the explicit
        /// transaction used by Insert and Update.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string Code, string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + Code.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE tbrittin SET DeleteDescribtion = @Desc Where (TBrittin_Code=@Code and TBrittin_LabCode=@LabCode)");
                AddParam(command[0], "@Desc", "حذف شده توسط " + OnlineUser);
                AddParam(command[0], "@Code", Code);
                AddParam(command[0], "@LabCode", LabCode);

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddEventParams(command[1], OnlineUser);

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittin',' Where (TBrittin_Code=''" + Quote(Quote(Code)) + "'' and TBrittin_LabCode=''" + Quote(Quote(LabCode)) + "'')','u')");

                // Sends all three commands to ExecuteSql in one call and returns its result.
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes only the parent row, logging it with marker 'd'. Its tbrittinValue and TBRStatus
        /// rows are not touched by this method.
        /// </summary>
        public bool Delete(string OnlineUser, string Code, string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + Code.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM tbrittin Where (TBrittin_Code=@Code and TBrittin_LabCode=@LabCode)");
                AddParam(command[0], "@Code", Code);
                AddParam(command[0], "@LabCode", LabCode);

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddEventParams(command[1], OnlineUser);

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittin',' Where (TBrittin_Code=''" + Quote(Quote(Code)) + "'' and TBrittin_LabCode=''" + Quote(Quote(LabCode)) + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts one tbrittinValue cell along with its Event and EventLog rows. Insert and Update
        /// call it once per cell, so each cell produces its own Event row. order carries the
        /// caller's row index as text.
        /// </summary>
        public bool InsertValue(string OnlineUser, string LabCode, string TBCode, string Pcode, string Test, string Value1, string Value2, string order)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + TBCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO tbrittinValue (TBrittinValue_LabCode,TBrittinValue_TBCode,TBrittinValue_Pcode" +
                    ",TBrittinValue_Test,TBrittinValue_Value1,TBrittinValue_Value2,TBrittinValue_Order) " +
                    "VALUES (@LabCode,@TBCode,@Pcode,@Test,@Value1,@Value2,@order)");
                AddParam(command[0], "@LabCode", LabCode);
                AddParam(command[0], "@TBCode", TBCode);
                AddParam(command[0], "@Pcode", Pcode);
                AddParam(command[0], "@Test", Test);
                AddParam(command[0], "@Value1", Value1);
                AddParam(command[0], "@Value2", Value2);
                AddParam(command[0], "@order", order);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddEventParams(command[1], OnlineUser);

                // The EventLog key combines TBCode, LabCode, Pcode and Test, which together
                // identify one cell.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittinValue','where TBrittinValue_TBCode=''" + Quote(Quote(TBCode)) + "'' and TBrittinValue_LabCode=N''" + Quote(Quote(LabCode)) + "'' and TBrittinValue_Pcode=N''" + Quote(Quote(Pcode)) + "'' and TBrittinValue_Test=N''" + Quote(Quote(Test)) + "''','i')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Updates the cell matched by TBCode, LabCode, Pcode and Test. The same parameters supply
        /// both the match and the new values, so only Value1 and Value2 can actually change.
        /// </summary>
        public bool UpdateValue(string OnlineUser, string LabCode, string TBCode, string Pcode, string Test, string Value1, string Value2, string Id2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + TBCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE tbrittinValue SET TBrittinValue_LabCode=@LabCode,TBrittinValue_TBCode=@TBCode" +
                    ",TBrittinValue_Pcode=@Pcode,TBrittinValue_Test=@Test,TBrittinValue_Value1=@Value1,TBrittinValue_Value2=@Value2 " +
                    "where (TBrittinValue_TBCode=@TBCode and TBrittinValue_LabCode=@LabCode and TBrittinValue_Pcode=@Pcode and TBrittinValue_Test=@Test)");
                AddParam(command[0], "@LabCode", LabCode);
                AddParam(command[0], "@TBCode", TBCode);
                AddParam(command[0], "@Pcode", Pcode);
                AddParam(command[0], "@Test", Test);
                AddParam(command[0], "@Value1", Value1);
                AddParam(command[0], "@Value2", Value2);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddEventParams(command[1], OnlineUser);

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittinValue','where TBrittinValue_TBCode=''" + Quote(Quote(TBCode)) + "'' and TBrittinValue_LabCode=N''" + Quote(Quote(LabCode)) + "'' and TBrittinValue_Pcode=N''" + Quote(Quote(Pcode)) + "'' and TBrittinValue_Test=N''" + Quote(Quote(Test)) + "''','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes every value cell of one parent record. The Event and EventLog rows are built
        /// even when no cells match.
        /// </summary>
        public bool DeleteValue(string OnlineUser, string tbcode, string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + tbcode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM tbrittinValue Where (TBrittinValue_TBCode=@tbcode and TBrittinValue_LabCode=@LabCode)");
                AddParam(command[0], "@tbcode", tbcode);
                AddParam(command[0], "@LabCode", LabCode);

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddEventParams(command[1], OnlineUser);

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittinValue','where TBrittinValue_TBCode=''" + Quote(Quote(tbcode)) + "'' and TBrittinValue_LabCode=N''" + Quote(Quote(LabCode)) + "''','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts one TBRStatus row for one test of a parent record. Insert and Update call it
        /// once per svalue entry.
        /// </summary>
        public bool InsertStatus(string OnlineUser, string LabCode, string TBRCode, string Test, string Value, string Status, string Reason, string Result)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + TBRCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO TBRStatus (TBRStatus_LabCode,TBRStatus_TBRCode,TBRStatus_Test,TBRStatus_Value,TBRStatus_Status,TBRStatus_Reason,TBRStatus_Result) " +
                    "VALUES (@LabCode,@TBRCode,@Test,@Value,@Status,@Reason,@Result)");
                AddParam(command[0], "@LabCode", LabCode);
                AddParam(command[0], "@TBRCode", TBRCode);
                AddParam(command[0], "@Test", Test);
                AddParam(command[0], "@Value", Value);
                AddParam(command[0], "@Status", Status);
                AddParam(command[0], "@Reason", Reason);
                AddParam(command[0], "@Result", Result);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddEventParams(command[1], OnlineUser);

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'TBRStatus','where TBRStatus_TBRCode=''" + Quote(Quote(TBRCode)) + "'' and TBRStatus_LabCode=N''" + Quote(Quote(LabCode)) + "'' and TBRStatus_Test=N''" + Quote(Quote(Test)) + "''','i')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Finds the row by Code2, LabCode2 and Test and may move it to a new TBRCode and LabCode.
        /// Test is used both to match and as the new value. The EventLog key is built from the new
        /// codes.
        /// </summary>
        public bool UpdateStatus(string OnlineUser, string LabCode, string TBRCode, string Test, string Value, string Status, string Reason, string Result, string Code2, string LabCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + TBRCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE TBRStatus SET TBRStatus_LabCode=@LabCode,TBRStatus_TBRCode=@TBRCode,TBRStatus_Test=@Test,TBRStatus_Value=@Value,TBRStatus_Status=" +
                    "@Status,TBRStatus_Reason=@Reason,TBRStatus_Result=@Result Where (TBRStatus_TBRCode=@Code2 and TBRStatus_LabCode=@LabCode2 and TBRStatus_Test=@Test)");
                AddParam(command[0], "@LabCode", LabCode);
                AddParam(command[0], "@TBRCode", TBRCode);
                AddParam(command[0], "@Test", Test);
                AddParam(command[0], "@Value", Value);
                AddParam(command[0], "@Status", Status);
                AddParam(command[0], "@Reason", Reason);
                AddParam(command[0], "@Result", Result);
                AddParam(command[0], "@Code2", Code2);
                AddParam(command[0], "@LabCode2", LabCode2);

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddEventParams(command[1], OnlineUser);

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'TBRStatus','where TBRStatus_TBRCode=''" + Quote(Quote(TBRCode)) + "'' and TBRStatus_LabCode=N''" + Quote(Quote(LabCode)) + "'' and TBRStatus_Test=N''" + Quote(Quote(Test)) + "''','u')");
               
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes every TBRStatus row of a parent record, whatever its Test.
        /// </summary>
        public bool DeleteStatus(string OnlineUser, string Code2, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Code2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM TBRStatus Where (TBRStatus_TBRCode=@Code2 and TBRStatus_LabCode=@LabCode2)");
                AddParam(command[0], "@Code2", Code2);
                AddParam(command[0], "@LabCode2", LabCode2);

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddEventParams(command[1], OnlineUser);

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'TBRStatus','where TBRStatus_TBRCode=''" + Quote(Quote(Code2)) + "'' and TBRStatus_LabCode=N''" + Quote(Quote(LabCode2)) + "''','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the status rows for one parent record and test. A null argument is sent as an
        /// empty string, so it matches only empty stored values.
        /// </summary>
        public DataSet GetTBRStatus(string TBRcode, string LabCode, string Test)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TBRStatus where TBRStatus_TBRCode=@TBRcode and TBRStatus_LabCode=@LabCode and TBRStatus_Test=@Test ",
                    new List<SqlParameter> { new SqlParameter("@TBRcode", TBRcode ?? ""), new SqlParameter("@LabCode", LabCode ?? ""), new SqlParameter("@Test", Test ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lists records from the Vtbrittin view, newest date first. Where is SQL text placed
        /// directly into the query, and the appended filter starts with 'and', so Where must
        /// already contain a WHERE clause with at least one condition. Any value other than "",
        /// including null, selects rows whose TBrittin_Value is 'duplicate' or 'checktest'. An
        /// empty value selects rows whose TBrittin_Value is empty.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string value, string Where)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                if(value != "")
                    value = " and (TBrittin_Value = 'duplicate' or TBrittin_Value = 'checktest')";
                else
                    value = " and TBrittin_Value = ''";	
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Vtbrittin " + Where + value + "  order by TBrittin_Date desc");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the date, Pcode, Test and Value1 of one record's cells on one date from
        /// VtbrittinValue, with no ORDER BY, comparing the lab with the view's Laboratory_Code.
        /// </summary>
        public DataSet GetAllListValue1(string OnlineUser, string TBRcode, string LabCode, string Date)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT TBrittin_Date,TBrittinValue_Pcode,TBrittinValue_Test,TBrittinValue_Value1 FROM VtbrittinValue where TBrittin_Code=@TBRcode and Laboratory_Code=@LabCode and TBrittin_Date=@Date ",
                    new List<SqlParameter> { new SqlParameter("@TBRcode", TBRcode ?? ""), new SqlParameter("@LabCode", LabCode ?? ""), new SqlParameter("@Date", Date ?? "") });
            }
            catch
            {
                return null;
            }
        }
       /// <summary>
       /// Returns every column of one record's cells on one date, sorted by TBrittinValue_Order so
       /// rows come back in the index order Insert stored.
       /// </summary>
       public DataSet GetAllListValue(string OnlineUser, string TBRcode, string LabCode, string Date)
       {
           try
           {
               eventname = "گزارش گیری کل از :";
               return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VtbrittinValue where TBrittin_Code=@TBRcode and Laboratory_Code=@LabCode and TBrittin_Date=@Date  order by TBrittinValue_Order",
                   new List<SqlParameter> { new SqlParameter("@TBRcode", TBRcode ?? ""), new SqlParameter("@LabCode", LabCode ?? ""), new SqlParameter("@Date", Date ?? "") });
           }
           catch
           {
               return null;
           }
       }

       /// <summary>
       /// Returns the whole VtbrittinValue view with no filter.
       /// </summary>
       public DataSet GetAllListValue(string OnlineUser)
       {
           try
           {
               eventname = "گزارش گیری کل از :";
               return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VtbrittinValue");
           }
           catch
           {
               return null;
           }
       }
       /// <summary>
       /// Matches GetAllListValue1 but returns Value2 in place of Value1.
       /// </summary>
       public DataSet GetAllListValue2(string OnlineUser, string TBRcode, string LabCode, string Date)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT TBrittin_Date,TBrittinValue_Pcode,TBrittinValue_Test,TBrittinValue_Value2 FROM VtbrittinValue where TBrittin_Code=@TBRcode and Laboratory_Code=@LabCode and TBrittin_Date=@Date",
                    new List<SqlParameter> { new SqlParameter("@TBRcode", TBRcode ?? ""), new SqlParameter("@LabCode", LabCode ?? ""), new SqlParameter("@Date", Date ?? "") });
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Fetches at most one row for GetNextCode: the lab's record with the highest TBrittin_Code
        /// in the database's ordering.
        /// </summary>
        private DataSet GetAllListNext(string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT top(1)*  FROM tbrittin  where TBrittin_LabCode=@LabCode order by TBrittin_Code desc",
                    new List<SqlParameter> { new SqlParameter("@LabCode", LabCode ?? "") });
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns Vtbrittin rows matching code, value and lab, where the lab is compared with the
        /// view's Laboratory_Code column.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string Code2, string LabCode,string Value)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Vtbrittin Where (TBrittin_Code=@Code2 and TBrittin_Value=@Value and Laboratory_Code=@LabCode )",
                    new List<SqlParameter> { new SqlParameter("@Code2", Code2 ?? ""), new SqlParameter("@Value", Value ?? ""), new SqlParameter("@LabCode", LabCode ?? "") });
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Runs the same match against the base tbrittin table using TBrittin_LabCode. Istbrittin
        /// counts its rows.
        /// </summary>
        private DataSet GetKhastList(string Code2, string LabCode, string Value)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM tbrittin Where (TBrittin_Code=@Code2 and TBrittin_Value=@Value and TBrittin_LabCode=@LabCode)",
                    new List<SqlParameter> { new SqlParameter("@Code2", Code2 ?? ""), new SqlParameter("@Value", Value ?? ""), new SqlParameter("@LabCode", LabCode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Derives the next code as one more than the first column of the lab's top row, or "0"
        /// when the lab has no rows. For example, a first column of 41 gives "42". The loop handles
        /// any row count, though the query returns at most one. A non-numeric value makes
        /// Convert.ToInt64 throw, and this method does not catch it.
        /// </summary>
        public string GetNextCode(string LabCode)
        {
            DataSet data = GetAllListNext(LabCode);
            Int64 Next = 0;
            for (int i = 0; i < data.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(data.Tables[0].Rows[i][0].ToString()) >= Next)
                    Next = Convert.ToInt64(data.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return Next.ToString();
        }
        /// <summary>
        /// Returns true only when exactly one tbrittin row matches. Zero rows, several rows or an
        /// exception give false.
        /// </summary>
        public bool Istbrittin(string Code2, string LabCode, string Value)
        {
            try
            {
                if (GetKhastList(Code2, LabCode, Value).Tables[0].Rows.Count == 1)
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}

/*
 * Writes and reads tbrittin records and their child rows in tbrittinValue and TBRStatus, and sends
 * every database call through the static DLSQLC helper. Each change method builds a batch of three
 * commands and hands it to ExecuteSql. The batch holds the row change itself, an Event row with
 * the event text, the user and the current date and time, and an EventLog row with the table name,
 * a where-clause string and a letter i, u or d. Insert and Update wrap the parent change, and the
 * delete-and-reinsert of both child sets, between BeginTransaction and EndTransaction. The command
 * and eventname fields are reassigned by every call, so nested calls overwrite them as they go.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;

namespace BLTBrittin
{
    public class TBrittin
    {
        /// <summary>
        /// Batch for the current call; every change method assigns a fresh array before filling it,
        /// so earlier contents never leak into a new batch.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// Event text for the Event row; each method sets it before building that command, because
        /// the string is copied into the SQL text at that moment.
        /// </summary>
        private string eventname = "";

        public TBrittin()
        {
            eventname = "";
        }

        /// <summary>
        /// tvalue entries are '|'-separated groups of '`'-separated fields Pcode, Test, Value1,
        /// Value2; svalue entries are single '`'-separated records Test, Value, Status, Reason,
        /// Result. Returns false on any failed step or exception, otherwise the EndTransaction
        /// result.
        /// </summary>
        public bool Insert(string OnlineUser, string Code, string LabCode, string insCode, string Date, string Value, string Status, string[] tvalue, string[] svalue)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Code.ToString();
                command = new SqlCommand[3];

                // When BeginTransaction reports false the whole block is skipped and the method
                // returns whatever EndTransaction returns.
                if (DLSQLC.DLSQLC.BeginTransaction() == true)
                {
                    command[0] = new SqlCommand("INSERT INTO tbrittin (TBrittin_Code,TBrittin_LabCode,TBrittin_insCode,TBrittin_Date,TBrittin_Value,TBrittin_Status) " +
                                            "VALUES ('" + Code + "',N'" + LabCode + "',N'" + insCode + "',N'" + Date + "','" + Value + "',N'" + Status +"')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                                "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                    // The key column stores a where clause whose quotes are doubled to survive the
                    // outer literal; for Code 12 and LabCode 3 the stored text is " Where
                    // (TBrittin_Code='12' and TBrittin_LabCode='3')".
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                                "VALUES        (0,0,'tbrittin',' Where (TBrittin_Code=''" + Code + "'' and TBrittin_LabCode=''" + LabCode + "'')','i')");

                    // The parent batch must run before DeleteValue and the insert helpers, because
                    // those helpers reassign the shared command field.
                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                        return false;
                    //for Rel
                    if (!DeleteValue(OnlineUser, Code, LabCode))
                        return false;
                    // All value rows for Code and LabCode were just deleted, so saving again
                    // replaces them rather than duplicating them. The outer index becomes
                    // TBrittinValue_Order, so every piece of one entry shares it:
                    // {"P1`WBC`5`6|P1`RBC`4`5", "P2`Hb`12`13"} makes three InsertValue calls with
                    // orders "0", "0" and "1".
                    for (int i = 0; i < tvalue.Length; i++)
                    {
                        foreach (string t in tvalue[i].Split('|'))
                        {
                            // A piece with fewer than four fields, including the single empty
                            // piece from an empty entry, throws IndexOutOfRangeException, which
                            // the catch turns into false; fields after the fourth are ignored.
                            string[] a = t.Split('`');
                            if (!InsertValue(OnlineUser, LabCode, Code, a[0], a[1], a[2], a[3], i.ToString()))
                                return false;
                        }
                    }
                    //for Rel 2
                    if (!DeleteStatus(OnlineUser, Code, LabCode))
                        return false;
                    // Each svalue entry needs at least five fields; the array index isn't stored,
                    // unlike the value rows.
                    for (int i = 0; i < svalue.Length; i++)
                    {
                        string[] a = svalue[i].Split('`');
                        // Every InsertStatus call adds its own Event and EventLog rows, so one
                        // save logs one event per status record.
                        if (!InsertStatus(OnlineUser, LabCode, Code,a[0], a[1], a[2],a[3],a[4]))
                            return false;
                    }
                    
                }
                // Reached only when every step inside the block succeeded or the block was
                // skipped.
                return DLSQLC.DLSQLC.EndTransaction();

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Code2 is the existing key and Code the new one: the parent row found by Code2 and
        /// LabCode is rewritten. LabCode appears in both SET and WHERE, so it can't change here.
        /// </summary>
        public bool Update(string OnlineUser, string Code, string LabCode, string insCode, string Date, string Value, string Status, string[] tvalue, string[] svalue, string Code2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Code.ToString();
                command = new SqlCommand[3];

                if (DLSQLC.DLSQLC.BeginTransaction() == true)
                {
                    // Date and Status get the N prefix; the other values are written as plain
                    // literals.
                    command[0] = new SqlCommand("UPDATE tbrittin SET TBrittin_Code='" + Code + "',TBrittin_LabCode='" + LabCode + "',TBrittin_insCode='" + insCode + "',TBrittin_Date=N'" + Date + "',TBrittin_Value='" + Value + "',TBrittin_Status=N'" + Status + "' Where (TBrittin_Code='" + Code2 + "' and TBrittin_LabCode='" + LabCode + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                                "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                    // The log key records the old code Code2, not the new one.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                                "VALUES        (0,0,'tbrittin',' Where (TBrittin_Code=''" + Code2 + "'' and TBrittin_LabCode=''" + LabCode + "'')','u')");

                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                        return false;
                    //for Rel
                    if (!DeleteValue(OnlineUser, Code, LabCode))
                        return false;
                    // Child rows are deleted and reinserted under the new Code, with the same
                    // splitting rules and order numbering as Insert.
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
                    // Same five-field rule as Insert applies to each svalue entry.
                    for (int i = 0; i < svalue.Length; i++)
                    {
                        string[] a = svalue[i].Split('`');
                        if (!InsertStatus(OnlineUser, LabCode, Code, a[0], a[1], a[2], a[3], a[4]))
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
        /// Keeps the parent row and writes a DeleteDescribtion naming OnlineUser. It is logged as
        /// 'u' because the row is updated, not removed. It runs outside any explicit transaction.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string Code, string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + Code.ToString();
                command = new SqlCommand[3];
                // Child value and status rows are left untouched.
                command[0] = new SqlCommand("UPDATE tbrittin SET DeleteDescribtion = N'حذف شده توسط " + OnlineUser + "' Where (TBrittin_Code='" + Code + "' and TBrittin_LabCode='" + LabCode + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittin',' Where (TBrittin_Code=''" + Code + "'' and TBrittin_LabCode=''" + LabCode + "'')','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes only the parent row matching both keys; this method doesn't touch the rows in
        /// tbrittinValue or TBRStatus.
        /// </summary>
        public bool Delete(string OnlineUser, string Code, string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + Code.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM tbrittin Where (TBrittin_Code='" + Code + "' and TBrittin_LabCode='" + LabCode + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittin',' Where (TBrittin_Code=''" + Code + "'' and TBrittin_LabCode=''" + LabCode + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds one tbrittinValue row plus its own Event and EventLog rows; order is stored exactly
        /// as the caller passes it, which Insert and Update derive from the tvalue index.
        /// </summary>
        public bool InsertValue(string OnlineUser, string LabCode, string TBCode, string Pcode, string Test, string Value1, string Value2, string order)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + TBCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO tbrittinValue (TBrittinValue_LabCode,TBrittinValue_TBCode,TBrittinValue_Pcode" +
                    ",TBrittinValue_Test,TBrittinValue_Value1,TBrittinValue_Value2,TBrittinValue_Order) " +
                    "VALUES ('" + LabCode + "','" + TBCode + "',N'" + Pcode + "',N'" + Test + "','" + Value1 + "','" + Value2 + "','" + order + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                // The log key identifies the row by parent code, lab, Pcode and Test, with each
                // quote doubled inside the outer literal.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittinValue','where TBrittinValue_TBCode=''" + TBCode + "'' and TBrittinValue_LabCode=N''" + LabCode + "'' and TBrittinValue_Pcode=N''" + Pcode + "'' and TBrittinValue_Test=N''"+Test+"''','i')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The WHERE clause uses the new Pcode and Test, so this can change only Value1 and Value2
        /// of a row that already has those keys.
        /// </summary>
        public bool UpdateValue(string OnlineUser, string LabCode, string TBCode, string Pcode, string Test, string Value1, string Value2, string Id2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + TBCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE tbrittinValue SET TBrittinValue_LabCode='" + LabCode + "',TBrittinValue_TBCode='" + TBCode + "'" +
                    ",TBrittinValue_Pcode=N'" + Pcode + "',TBrittinValue_Test=N'" + Test + "',TBrittinValue_Value1='" + Value1 + "',TBrittinValue_Value2='" + Value2 + "' " +
                    "where (TBrittinValue_TBCode='" + TBCode + "' and TBrittinValue_LabCode=N'" + LabCode + "' and TBrittinValue_Pcode=N'" + Pcode + "' and TBrittinValue_Test=N'" + Test + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittinValue','where TBrittinValue_TBCode=''" + TBCode + "'' and TBrittinValue_LabCode=N''" + LabCode + "'' and TBrittinValue_Pcode=N''" + Pcode + "'' and TBrittinValue_Test=N''"+Test+"''','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes every value row of one parent within one lab; Insert and Update call it before
        /// reinserting children.
        /// </summary>
        public bool DeleteValue(string OnlineUser, string tbcode, string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + tbcode.ToString();
                command = new SqlCommand[3];
                // Only TBrittinValue_LabCode gets the N prefix in the match.
                command[0] = new SqlCommand("DELETE  FROM tbrittinValue Where (TBrittinValue_TBCode='" + tbcode + "' and TBrittinValue_LabCode=N'" + LabCode + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittinValue','where TBrittinValue_TBCode=''" + tbcode + "'' and TBrittinValue_LabCode=N''" + LabCode + "''','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds one TBRStatus row; every value is sent with the N prefix.
        /// </summary>
        public bool InsertStatus(string OnlineUser, string LabCode, string TBRCode, string Test, string Value, string Status, string Reason, string Result)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + TBRCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO TBRStatus (TBRStatus_LabCode,TBRStatus_TBRCode,TBRStatus_Test,TBRStatus_Value,TBRStatus_Status,TBRStatus_Reason,TBRStatus_Result) " +
                    "VALUES (N'" + LabCode + "',N'" + TBRCode + "',N'" + Test + "',N'" + Value + "',N'" + Status + "',N'" + Reason + "',N'" + Result + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'TBRStatus','where TBRStatus_TBRCode=''" + TBRCode + "'' and TBRStatus_LabCode=N''" + LabCode + "'' and TBRStatus_Test=N''" + Test + "''','i')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Finds the row by the old code Code2 and old lab LabCode2 but the new Test, so Test can't
        /// be changed through this method. The log key uses the new code and lab so that it points
        /// at the row as it stands after the update.
        /// </summary>
        public bool UpdateStatus(string OnlineUser, string LabCode, string TBRCode, string Test, string Value, string Status, string Reason, string Result, string Code2, string LabCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + TBRCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE TBRStatus SET TBRStatus_LabCode=N'" + LabCode + "',TBRStatus_TBRCode=N'" + TBRCode + "',TBRStatus_Test=N'" + Test + "',TBRStatus_Value=N'" + Value + "',TBRStatus_Status=N'" + 
                    Status + "',TBRStatus_Reason=N'" + Reason + "',TBRStatus_Result=N'" + Result + "' Where (TBRStatus_TBRCode='" + Code2 + "' and TBRStatus_LabCode=N'" + LabCode2 + "' and TBRStatus_Test=N'" + Test + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'TBRStatus','where TBRStatus_TBRCode=''" + TBRCode + "'' and TBRStatus_LabCode=N''" + LabCode + "'' and TBRStatus_Test=N''" + Test + "''','u')");
               
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes every status row of one parent within one lab, ahead of the status reinsert in
        /// Insert and Update.
        /// </summary>
        public bool DeleteStatus(string OnlineUser, string Code2, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Code2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM TBRStatus Where (TBRStatus_TBRCode=N'" + Code2 + "' and TBRStatus_LabCode=N'" + LabCode2 + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");

                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'TBRStatus','where TBRStatus_TBRCode=''" + Code2 + "'' and TBRStatus_LabCode=N''" + LabCode2 + "''','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Rows for one test of one parent; null on any exception.
        /// </summary>
        public DataSet GetTBRStatus(string TBRcode, string LabCode, string Test)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TBRStatus where TBRStatus_TBRCode='" + TBRcode + "' and TBRStatus_LabCode=N'" + LabCode + "' and TBRStatus_Test=N'" + Test + "' ");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Where must already hold a WHERE clause because a condition starting with " and" is
        /// appended; for example "where Laboratory_Code=N'1'" gives "... where Laboratory_Code=N'1'
        /// and TBrittin_Value = ''". Newest dates come first.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string value, string Where)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                // Any non-empty value picks the 'duplicate' and 'checktest' rows; the text passed
                // in never reaches the query.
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
        /// Date, Pcode, Test and Value1 for one parent on one date, with no ORDER BY.
        /// </summary>
        public DataSet GetAllListValue1(string OnlineUser, string TBRcode, string LabCode, string Date)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT TBrittin_Date,TBrittinValue_Pcode,TBrittinValue_Test,TBrittinValue_Value1 FROM VtbrittinValue where TBrittin_Code='"+ TBRcode + "' and Laboratory_Code=N'"+ LabCode + "' and TBrittin_Date=N'"+ Date + "' ");
            }
            catch
            {
                return null;
            }
        }
       /// <summary>
       /// Full view rows for one parent on one date, sorted by TBrittinValue_Order so the value
       /// groups come back in tvalue order.
       /// </summary>
       public DataSet GetAllListValue(string OnlineUser, string TBRcode, string LabCode, string Date)
       {
           try
           {
               eventname = "گزارش گیری کل از :";
               return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VtbrittinValue where TBrittin_Code='" + TBRcode + "' and Laboratory_Code=N'" + LabCode + "' and TBrittin_Date=N'" + Date + "'  order by TBrittinValue_Order");
           }
           catch
           {
               return null;
           }
       }

       /// <summary>
       /// Every row of the view, unfiltered.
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
       /// Same filter as GetAllListValue1 but returns Value2.
       /// </summary>
       public DataSet GetAllListValue2(string OnlineUser, string TBRcode, string LabCode, string Date)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT TBrittin_Date,TBrittinValue_Pcode,TBrittinValue_Test,TBrittinValue_Value2 FROM VtbrittinValue where TBrittin_Code='" + TBRcode + "' and Laboratory_Code=N'" + LabCode + "' and TBrittin_Date=N'" + Date + "'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// At most one row: the lab's tbrittin row with the highest TBrittin_Code.
        /// </summary>
        private DataSet GetAllListNext(string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT top(1)*  FROM tbrittin  where TBrittin_LabCode='" + LabCode + "' order by TBrittin_Code desc");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads the view and matches the lab on Laboratory_Code.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string Code2, string LabCode,string Value)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Vtbrittin Where (TBrittin_Code='" + Code2 + "' and TBrittin_Value='"+Value+"' and Laboratory_Code='" + LabCode +"' )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads the base table instead and matches on TBrittin_LabCode; used by Istbrittin.
        /// </summary>
        private DataSet GetKhastList(string Code2, string LabCode, string Value)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM tbrittin Where (TBrittin_Code='" + Code2 + "' and TBrittin_Value='" + Value + "' and TBrittin_LabCode='" + LabCode + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one past the first column of the row from GetAllListNext: a value of 41 gives
        /// "42", and a lab with no rows gives "0". A null DataSet or a non-numeric value throws to
        /// the caller, since nothing here catches.
        /// </summary>
        public string GetNextCode(string LabCode)
        {
            DataSet data = GetAllListNext(LabCode);
            Int64 Next = 0;
            for (int i = 0; i < data.Tables[0].Rows.Count; i++)
            {
                // The >= test guards against a lower value on a later row, though GetAllListNext
                // returns at most one row.
                if (Convert.ToInt64(data.Tables[0].Rows[i][0].ToString()) >= Next)
                    Next = Convert.ToInt64(data.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return Next.ToString();
        }
        /// <summary>
        /// True only when exactly one row matches; zero rows, several rows, or a null DataSet
        /// (caught) all give false.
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

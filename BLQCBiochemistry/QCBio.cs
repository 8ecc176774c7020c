/*
 * Stores and queries biochemistry quality-control records for a laboratory: a header row in
 * QCBiochemistry plus QCBioTest rows for each measured test, with every write also adding an Event
 * row and an EventLog row. Each write method fills the shared command field with three SqlCommand
 * objects and passes them to DLSQLC.ExecuteSql. Insert, Update and Delete run their own writes and
 * the per-test helpers between DLSQLC.BeginTransaction and EndTransaction, and roll back on the
 * first false result or exception. Most read methods filter the VQCBio and VQBioTest views by lab,
 * form, dates or test keys, and return null on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using DLSQLC;
using System.Security.Cryptography;
using System.Data;
using System.IO;

namespace BLQCBiochemistry
{
    /// <summary>
    /// Each write method reports success as a bool instead of throwing. Several methods overwrite
    /// the shared command and eventname fields, so one instance must not run two writes at the same
    /// time.
    /// </summary>
    public class QCBio
    {
        /// <summary>
        /// Holds the batch for the current write: index 0 is the data change, 1 the Event row and 2
        /// the EventLog row. Nested helpers such as InsertTest replace this array, so a caller must
        /// execute its own batch before it calls one of them.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// Label written to the Event table. Each write method rebuilds it as a fixed prefix
        /// followed by the key it is acting on.
        /// </summary>
        private String eventname = "";
        public QCBio()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles every single quote so that a value can sit inside a '...' SQL literal. For
        /// example, O'Neil becomes O''Neil. A null input gives null, and C# concatenation turns
        /// that null into an empty string, so the literal becomes ''.
        /// </summary>
        private static string SqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Each Test entry must have the form value|test|method, because dd[0], dd[1] and dd[2] are
        /// read with no length check. The header row is inserted only when IsQCBiochemistry finds
        /// no matching Id, LabCode and Form. The test rows are always replaced, so calling this on
        /// an existing record rewrites its tests.
        /// </summary>
        public bool Insert(string OnlineUser, string OnlineUserName, string Id, string LabCode, string InsSerial, string Date, string[] Test, string Serum, string serumCompany, string KitCode, string Run,string Form)
        {

            // Records whether a transaction is open, so the catch block rolls back only a
            // transaction that was actually started.
            bool began = false;
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                // When BeginTransaction returns false, the whole block is skipped and the method
                // falls through to EndTransaction(), returning whatever that reports.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;

                    // The existence check runs inside the open transaction, before any test rows
                    // are touched.
                    if (!IsQCBiochemistry(Id, LabCode,Form))
                    {
                        string UpDes = "ثبت شده توسط " + OnlineUserName;
                        command[0] = new SqlCommand("INSERT INTO QCBiochemistry (QCBio_Id,QCBio_LabCode,QCBio_InsSerial,QCBio_Date,QCBio_Serum,QCBio_SerumCompany,QCBio_Run,QCBio_KitCode,QCBio_Form,UpdateDescribtion) VALUES (N'" + SqlValue(Id) + "','" + SqlValue(LabCode) + "','" + SqlValue(InsSerial) +"',N'" + SqlValue(Date) + "',N'" + SqlValue(Serum) + "',N'" + SqlValue(serumCompany)  + "',N'" + SqlValue(Run) + "',N'" +SqlValue(KitCode) +"',N'"+SqlValue(Form)+"',N'" + SqlValue(UpDes) + "')");
                        command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                        // EventColumnKey stores a WHERE clause as text inside a SQL literal, so
                        // values are escaped twice. For example, Id a'b becomes a''b for the
                        // stored clause and then a''''b in the outer literal. The row therefore
                        // holds a''b, which matches a'b when the clause is used.
                        command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBiochemistry',' Where (QCBio_Id=''" + SqlValue(SqlValue(Id)) + "'' and QCBio_LabCode=''" + SqlValue(SqlValue(LabCode)) + "'')','i')");
                        // The header batch must run here, before DeleteTest and InsertTest replace
                        // the shared command array.
                        if (!DLSQLC.DLSQLC.ExecuteSql(command))
                        {
                            DLSQLC.DLSQLC.EndTransaction(false);
                            return false;
                        }
                    }
                    // The three-argument overload removes every test row whose QCID equals this Id
                    // for the lab. This clears old rows before the loop inserts the new ones.
                    if (!DeleteTest(OnlineUser, LabCode, Id))
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }
                    // The loop index becomes the row id of each test. For example, three entries
                    // produce QCBioTest_Id values 0, 1 and 2 under QCID Id.
                    for (int i = 0; i < Test.Length; i++)
                    {
                        // For an entry such as 5.2|GLU|M1, dd[0] "5.2" becomes the value, dd[1]
                        // "GLU" the test and dd[2] "M1" the method.
                        string[] dd = Test[i].Split('|');
                        
                        if (!InsertTest(OnlineUser,i.ToString(), LabCode, Id, dd[1], dd[2], dd[0]))
                        {
                            DLSQLC.DLSQLC.EndTransaction(false);
                            return false;
                        }
                    }

                }
                // Clearing began first means an exception thrown by the commit itself does not
                // trigger a second EndTransaction in the catch block.
                began = false;
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                if (began)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                }
                return false;
            }
        }

        /// <summary>
        /// Rewrites the header row found by Id2 and LabCode2. Its key can change to Id and LabCode.
        /// Entries in Test have the form value|test|method|oldValue|reason. Only entries with at
        /// least five parts whose new value differs from the old one are updated, and each of those
        /// also gets a QCBioTestLog row.
        /// </summary>
        public bool Update(string OnlineUser, string OnlineUserName, string Id, string LabCode, string InsSerial, string Date, string CurrentDate, string[] Test, string Serum, string serumCompany, string KitCode, string Run,string Form, string Id2, string LabCode2)
        {
            bool began = false;
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                    string UpDes = "ویرایش شده توسط " + OnlineUserName;
                    // The SET list writes the new key while the WHERE clause matches the old key,
                    // so one statement can rename the record.
                    command[0] = new SqlCommand("UPDATE QCBiochemistry SET QCBio_Id=N'" + SqlValue(Id) + "',QCBio_LabCode='" + SqlValue(LabCode) + "',QCBio_InsSerial='" + SqlValue(InsSerial) + "',QCBio_Date=N'" + SqlValue(Date) + "',QCBio_Serum=N'" + SqlValue(Serum) + "',QCBio_SerumCompany=N'" + SqlValue(serumCompany)  + "',QCBio_Run=N'" + SqlValue(Run)+ "',QCBio_KitCode=N'" + SqlValue(KitCode) + "',QCBio_Form=N'" + SqlValue(Form) + "',UpdateDescribtion=N'" + SqlValue(UpDes) + "' Where (QCBio_Id=N'" + SqlValue(Id2) + "' and QCBio_LabCode='" + SqlValue(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The logged key is the new Id and LabCode, because that is how the row is
                    // found after this update runs.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBiochemistry',' Where (QCBio_Id=''" + SqlValue(SqlValue(Id)) + "'' and QCBio_LabCode=''" + SqlValue(SqlValue(LabCode)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }
                    // Log ids are allocated once here and then counted up. For example, if the
                    // newest QCBioTestLog id is 17 and two tests changed, their log rows get ids
                    // 18 and 19. A non-numeric id throws here, and the catch block rolls the
                    // transaction back.
                    long LogCount = Convert.ToInt64(GetLogNextCode());
                    for (int i = 0; i < Test.Length; i++)
                    {
                        string[] dd = Test[i].Split('|');
                        // Entries with fewer than five parts, or with an unchanged value, are
                        // skipped. They produce no QCBioTest update and no log row.
                        if ((dd.Length >= 5) && (dd[0] != dd[3]))
                        {
                            // The loop index is passed as the id, but UpdateTest matches rows by
                            // lab, test, method and QCID, so the index only appears in the event
                            // label.
                            if (!UpdateTest(OnlineUser,i.ToString(), LabCode, Id, dd[1], dd[2], dd[0]))
                            {
                                DLSQLC.DLSQLC.EndTransaction(false);
                                return false;
                            }
                            
                            string reason = dd[4] ??  "";
                            // The log text records the old value dd[3], the new value dd[0] and
                            // the reason dd[4]. CurrentDate becomes the date of the log row.
                            if (!InsertLogTest(OnlineUserName, LogCount.ToString(), LabCode, Id, dd[1], dd[2], "تغییر از : " + dd[3] + " به : " + dd[0] + " - به علت :" + reason, CurrentDate))
                            {
                                DLSQLC.DLSQLC.EndTransaction(false);
                                return false;
                            }
                            LogCount++;
                        }
                    }

                }
                began = false;
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                if (began)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                }
                return false;
            }
        }

        /// <summary>
        /// Marks the record as deleted by writing DeleteDescribtion instead of removing it. The
        /// test rows are left in place.
        /// </summary>
        public bool DeleteLogical(string OnlineUser,string Id2, string LabCode2)
        {

            bool began = false;
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                    command[0] = new SqlCommand("UPDATE QCBiochemistry SET DeleteDescribtion = N'حذف شده توسط " + SqlValue(OnlineUser) + "' Where (QCBio_Id=N'" + SqlValue(Id2) + "' and QCBio_LabCode='" + SqlValue(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The EventLog type is 'u' because this change is an update of the header row.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBiochemistry',' Where (QCBio_Id=''" + SqlValue(SqlValue(Id2)) + "'' and QCBio_LabCode=''" + SqlValue(SqlValue(LabCode2)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }

                }
                began = false;
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                if (began)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the header row first and then all its test rows, inside one transaction. If
        /// either step fails, both are rolled back.
        /// </summary>
        public bool Delete(string OnlineUser,string Id2, string LabCode2)
        {

            bool began = false;
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                    command[0] = new SqlCommand("DELETE  FROM QCBiochemistry Where (QCBio_Id=N'" + SqlValue(Id2) + "' and QCBio_LabCode='" + SqlValue(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The header delete is logged with type 'd'. The test delete that follows adds
                    // its own Event and EventLog rows.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBiochemistry',' Where (QCBio_Id=''" + SqlValue(SqlValue(Id2)) + "'' and QCBio_LabCode=''" + SqlValue(SqlValue(LabCode2)) + "'')','d')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }
                    // This must run after ExecuteSql, because DeleteTest replaces the shared
                    // command array.
                    if (!DeleteTest(OnlineUser, LabCode2, Id2))
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }
                }
                began = false;
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                if (began)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                }
                return false;
            }
        }

        /// <summary>
        /// Adds one test row with no transaction of its own. Callers such as Insert provide the
        /// transaction and roll it back if this returns false. The id parameter is the per-record
        /// row number, and QCId links the row to its header.
        /// </summary>
        public bool InsertTest(string OnlineUser,string id, string  LabCode, string QCId, string TestName, string TestMetude, string Value)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + id.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("INSERT INTO QCBioTest (QCBioTest_Id,QCBio_LabCode,QCBioTest_QCID,QCBio_Test,QCBio_TestMetude,QCBio_Value) VALUES (N'" + SqlValue(id) + "','" + SqlValue(LabCode) + "',N'" + SqlValue(QCId) + "',N'" + SqlValue(TestName) + "',N'" + SqlValue(TestMetude) + "',N'" + SqlValue(Value) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // The logged key uses row id, lab and QCID, which together identify one test row.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBioTest',' Where (QCBioTest_Id=''" + SqlValue(SqlValue(id)) + "'' and QCBio_LabCode=''" + SqlValue(SqlValue(LabCode)) + "'' and QCBioTest_QCID=''" + SqlValue(SqlValue(QCId)) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Adds one audit row describing a changed test value. The id must be unique among log
        /// rows, which is why Update takes it from GetLogNextCode and counts up. OnlineUser is
        /// stored both as the log user and as the event user.
        /// </summary>
        public bool InsertLogTest(string OnlineUser, string id, string LabCode, string QCId, string TestName, string TestMetude,string LogText,string Date)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + id.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("INSERT INTO QCBioTestLog (QCBioLog_Id,QCBioLog_LabCode,QCBioLog_QCID,QCBioLog_Test,QCBioLog_TestMetude,QCBioLog_LogText,QCBioLog_User,QCBioLog_Date) "+
                    "    VALUES  ('" + SqlValue(id) + "',N'" + SqlValue(LabCode) + "',N'" + SqlValue(QCId) + "',N'" + SqlValue(TestName) + "',N'" + SqlValue(TestMetude) + "',N'" + SqlValue(LogText)+ "',N'"+SqlValue(OnlineUser)+"',N'" +SqlValue(Date) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBioTestLog',' Where (QCBioLog_Id=''" + SqlValue(SqlValue(id)) + "'' and QCBioLog_LabCode=''" + SqlValue(SqlValue(LabCode)) + "'')','i')");
                
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the row by lab, test name, method and QCID rather than by row id. It rewrites
        /// those same columns with the values it matched on, changes only the value, and sets
        /// QCBio_Changed to 1.
        /// </summary>
        public bool UpdateTest(string OnlineUser,string id, string LabCode, string QCId, string TestName, string TestMetude, string Value)
        {
            try
            {
                eventname = "ویرایش  به کد:" + id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE QCBioTest SET QCBio_LabCode='" + SqlValue(LabCode) + "',QCBioTest_QCID='" + SqlValue(QCId) + "',QCBio_Test=N'" + SqlValue(TestName) + "',QCBio_TestMetude=N'" + SqlValue(TestMetude) + "',QCBio_Value=N'" + SqlValue(Value) + "',QCBio_Changed=N'1' Where (QCBio_LabCode='" + SqlValue(LabCode) + "'  and QCBio_Test=N'" + SqlValue(TestName) + "' and QCBio_TestMetude=N'" + SqlValue(TestMetude) + "'  and QCBioTest_QCID=N'" + SqlValue(QCId) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // Here the stored WHERE clause uses N'' before each doubled quote, so its string
                // literals become Unicode when the clause is run later.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBioTest',' Where (QCBio_LabCode=''" + SqlValue(SqlValue(LabCode)) + "''  and QCBio_Test=N''" + SqlValue(SqlValue(TestName)) + "'' and QCBio_TestMetude=N''" + SqlValue(SqlValue(TestMetude)) + "''  and QCBioTest_QCID=N''" + SqlValue(SqlValue(QCId)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes one test row that matches lab, row id, test name and QCID. The logged key leaves
        /// out the test name and keeps only row id, lab and QCID.
        /// </summary>
        public bool DeleteTest(string OnlineUser, string  LabCode2, string Id2, string TestName2, string QCId2)
        {

            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCBioTest Where (QCBio_LabCode='" + SqlValue(LabCode2) + "' and QCBioTest_Id=N'" + SqlValue(Id2) + "' and QCBio_Test=N'" + SqlValue(TestName2) + "' and QCBioTest_QCID=N'" + SqlValue(QCId2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBioTest',' Where (QCBioTest_Id=''" + SqlValue(SqlValue(Id2)) + "'' and QCBio_LabCode=''" + SqlValue(SqlValue(LabCode2)) + "'' and QCBioTest_QCID=''" + SqlValue(SqlValue(QCId2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes every test row of one record in a lab. Insert uses this to clear old rows, and
        /// Delete uses it to remove them.
        /// </summary>
        public bool DeleteTest(string OnlineUser, string LabCode2, string QCId)
        {

            try
            {
                eventname = "حذف  به کد:" + QCId.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCBioTest Where (QCBio_LabCode='" + SqlValue(LabCode2) + "' and QCBioTest_QCID=N'" + SqlValue(QCId) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlValue(eventname) + "', N'" + SqlValue(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBioTest',' Where (QCBio_LabCode=''" + SqlValue(SqlValue(LabCode2)) + "'' and QCBioTest_QCID=''" + SqlValue(SqlValue(QCId)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Where is inserted into the SQL text as given. An empty string becomes just the Where
        /// keyword. A non-empty one must already start with Where, because " and " is appended
        /// before the form filter. For example, "Where QCBio_Date&gt;'x'" becomes "Where
        /// QCBio_Date&gt;'x' and QCBio_Form=…". Rows are returned newest id first.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string Where, string Form)
        {
            try
            {
                if (Where == "")
                    Where = "Where ";
                else
                    Where += " and ";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQCBio " + Where + "  QCBio_Form='"+SqlValue(Form)+"'  order by QCBio_Id desc");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the instrument serial of the record with the highest QCBio_Id for this lab and
        /// form. It returns an empty string when no row exists, because Rows[0] then throws, or
        /// when any other error occurs.
        /// </summary>
        public string GetOldIns(string OnlineUser,string LabCode,string Form )
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT top(1)QCBio_InsSerial FROM VQCBio Where (Laboratory_Code='" + SqlValue(LabCode) + "' and QCBio_Form='" + SqlValue(Form) + "') order by QCBio_Id desc").Tables[0].Rows[0]["QCBio_InsSerial"].ToString();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// The level value picks a subset of records. Level 2 keeps records with Level 1 tests but
        /// no Level 2 tests. Level 3 keeps records with Level 2 tests but no Level 3 tests. Any
        /// other value applies only the Where text and the form filter. Where follows the same
        /// prefix rule as the other overload.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string Where, int level,string Form)
        {
            try
            {
                if (Where == "")
                    Where = "Where ";
                else
                    Where += " and ";
                if(level ==2)
                    return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQCBio " + Where + "  QCBio_Id in(select QCBio_Id from VQBioTest where SerumControl_Level=N'Level 1' and QCBio_Id not in(select QCBio_Id from VQBioTest where SerumControl_Level=N'Level 2'))  and QCBio_Form='" + SqlValue(Form) + "' ");
                if (level == 3)
                    return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQCBio " + Where + " QCBio_Id in(select QCBio_Id from VQBioTest where SerumControl_Level=N'Level 2' and QCBio_Id not in(select QCBio_Id from VQBioTest where SerumControl_Level=N'Level 3'))  and QCBio_Form='" + SqlValue(Form) + "' ");
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQCBio " + Where + " QCBio_Form='" + SqlValue(Form) + "' ");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the whole base table.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBiochemistry");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns at most one row, the header with the highest QCBio_Id. GetNextCode reads it.
        /// </summary>
        private DataSet GetAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* FROM QCBiochemistry order by QCBio_Id desc");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns at most one row, the log entry with the highest QCBioLog_Id. GetLogNextCode
        /// reads it.
        /// </summary>
        private DataSet GetLogAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* FROM QCBioTestLog order by QCBioLog_Id desc");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Queries the VQCBio view, which filters by Laboratory_Code, unlike the base table, which
        /// uses QCBio_LabCode. Serum company is an added filter.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser,string Id2,string LabCode2,string Form,string Company)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQCBio Where (QCBio_Id=N'" + SqlValue(Id2) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "'  and QCBio_Form='" + SqlValue(Form) + "' and SerumControl_Company='" + SqlValue(Company) + "' )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the test rows of one record that belong to one control level and serum company.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string Id2, string LabCode2,string Level,string Form, string Company)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQBioTest Where (QCBio_Id=N'" + SqlValue(Id2) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and SerumControl_Level='" + SqlValue(Level) + "' and QCBio_Form='" + SqlValue(Form) + "'  and SerumControl_Company='"+SqlValue(Company)+"')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Narrows one record's test rows to a single instrument, serum, test and method.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string Id2, string LabCode2,string serum,string ins, string test,string Metude, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQBioTest Where (QCBio_Id=N'" + SqlValue(Id2) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and QCBio_InsSerial='"+SqlValue(ins)+"' and QCBio_Serum='"+SqlValue(serum)+"' and QCBio_Test='"+SqlValue(test)+"'  and QCBio_TestMetude='"+SqlValue(Metude)+"'  and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches every filter exactly, including the date, so it returns the test rows of one run
        /// on one day for a given level, serum and instrument.
        /// </summary>
        public DataSet GetKhastListbyDate(string LabCode2, string Date1,string run, string level, string serum, string ins, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQBioTest Where (QCBio_Date=N'" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and QCBio_Run='" + SqlValue(run)+ "' and SerumControl_Level='" + SqlValue(level) + "' and QCBio_InsSerial='" + SqlValue(ins) + "' and QCBio_Serum='" + SqlValue(serum) + "'  and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Unlike the other GetKhastList overloads, this one has no record id. It returns rows from
        /// every record that share the instrument, serum, test and method.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string LabCode2, string TestCode,string InsCode,  string SerumControlcode,string Metude, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQBioTest Where (QCBio_InsSerial=N'" + SqlValue(InsCode) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and QCBio_Serum='" + SqlValue(SerumControlcode) + "'  and QCBio_Test='" + SqlValue(TestCode) + "'  and QCBio_TestMetude='" + SqlValue(Metude) + "'  and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Both dates are inclusive. The Test_Name label joins analyte, method code and method
        /// name, and the result is sorted by that label.
        /// </summary>
        public DataSet GetTestListInDate(string OnlineUser, string LabCode2, string Date1, string Date2,string Ins, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT Distinct (QCBio_Test), (QCTest_Analyte+'  #   '+QCBio_TestMetude+'_'+TestMetudeName_Name) as Test_Name FROM VQBioTest Where (QCBio_Date<=N'" + SqlValue(Date2) + "' and QCBio_Date>='" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and QCBio_InsSerial=N'"+SqlValue(Ins)+"'  and QCBio_Form='" + SqlValue(Form) + "' ) order by Test_Name");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Lists only instruments that appear in test rows within the date range. Each has a label
        /// made of instrument type and name.
        /// </summary>
        public DataSet GetInsListInDate(string OnlineUser, string LabCode2, string Date1, string Date2 , string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("select Instrument_Code,(InsType_NameFa+'/'+Instrument_Name)as InstrumentName  from VInstrument where Instrument_Code in (SELECT Distinct (QCBio_InsSerial) FROM VQBioTest Where (QCBio_Date<=N'" + SqlValue(Date2) + "' and QCBio_Date>='" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and QCBio_Form='" + SqlValue(Form) + "' )) order by InstrumentName");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns only the first table of the result, with every test row in the inclusive date
        /// range for the lab and form.
        /// </summary>
        public DataTable GetListInDateForChart(string OnlineUser, string LabCode, string Date1, string Date2, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQBioTest Where (QCBio_Date<=N'" + SqlValue(Date2) + "' and QCBio_Date>='" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode) + "' and QCBio_Form='" + SqlValue(Form) + "' )").Tables[0];
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Unlike the rest of the class, this reads the connection string from VIconnection.txt,
        /// resolved against the process's current directory, and opens its own SqlConnection. The
        /// dates are passed as parameters. A missing file, a failed connection or a failed query
        /// all return null.
        /// </summary>
        public DataTable GetListInDateForChartLevel4(string OnlineUser, string LabCode, string Date1, string Date2 , string Form)
        {
            DataTable dataTable = new DataTable();
            try
            {
                string query = @"
select * from saja_avg_with_date_NEW_AdmitDate 
WHERE 
Str_AdmitDate BETWEEN @Date1 AND @Date2
ORDER BY Str_AdmitDate";

                var parameters = new Dictionary<string, object>
                {
                    { "@Date1", Date1 },
                    { "@Date2", Date2 }
                };

                try
                {
                    string connectionString = File.ReadAllText("VIconnection.txt");

                    using (SqlConnection con = new SqlConnection(connectionString))
                    {
                        using (SqlCommand cmd = new SqlCommand(query, con))
                        {
                            // افزودن پارامترها
                            if (parameters != null)
                            {
                                foreach (var param in parameters)
                                {
                                    // A null date is sent as DBNull, and BETWEEN against NULL
                                    // matches nothing, so the result is an empty table rather than
                                    // an error.
                                    cmd.Parameters.AddWithValue(param.Key, param.Value ?? DBNull.Value);
                                }
                            }

                            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                            {
                                // Fill could open the connection itself. Opening it here inside
                                // the using blocks means it is closed when they exit.
                                con.Open();
                                da.Fill(dataTable);
                                return dataTable;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }
        public DataTable GetQcbiotestListInDate(string OnlineUser, string LabCode, string Date1, string SerumControl, string TestMetude, string Ins, string Form)
        {
            try
            {

                // SerumControl is inserted into the IN list as text. The caller must pass literals
                // already formatted and separated by commas, for example '12','15'.
                var query = @"
SELECT * FROM VQBioTest
WHERE Laboratory_Code = @LabCode
AND QCBio_Serum IN (" + SerumControl + @")
AND QCBio_TestMetude = @TestMetude
AND QCBio_Date BETWEEN @Date1 AND @Date2
AND QCBio_InsSerial = @Ins
AND QCBio_Form = @Form
ORDER BY QCBio_Date, QCBio_Run, QCBio_Serum";
                var parameters = new Dictionary<string, object>
                {
                    { "@LabCode", LabCode },
                    { "@TestMetude", TestMetude },
                    { "@Date1", Date1 },
                    { "@Date2", Date1 },
                    { "@Ins", Ins },
                    { "@Form", Form }
                };

                return DLSQLC.DLSQLC.SqlSelect(query, parameters);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same query as the single-date overload but over the inclusive range from Date1 to Date2,
        /// and limited to one test code.
        /// </summary>
        public DataTable GetQcbiotestListInDate(string OnlineUser, string LabCode, string Date1,string Date2 ,string TestCode, string SerumControl, string TestMetude, string Ins, string Form)
        {
            try
            {
                var query = @"
SELECT * FROM VQBioTest
WHERE QCBio_Test = @TestCode
AND Laboratory_Code = @LabCode
AND QCBio_Serum IN (" + SerumControl + @")
AND QCBio_TestMetude = @TestMetude
AND QCBio_Date BETWEEN @Date1 AND @Date2
AND QCBio_InsSerial = @Ins
AND QCBio_Form = @Form
ORDER BY QCBio_Date, QCBio_Run, QCBio_Serum";
                var parameters = new Dictionary<string, object>
                {
                    { "@TestCode", TestCode},
                    { "@LabCode", LabCode },
                    { "@TestMetude", TestMetude },
                    { "@Date1", Date1 },
                    { "@Date2", Date2 },
                    { "@Ins", Ins },
                    { "@Form", Form }
                };

                return DLSQLC.DLSQLC.SqlSelect(query, parameters);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// RecCount goes through Convert.ToInt64, so "20" gives top(20), which returns the first 20
        /// matching rows on or after Date1 in date, run and serum order. A non-numeric count
        /// throws, and the method returns null. SerumControl follows the same IN-list format as
        /// GetQcbiotestListInDate.
        /// </summary>
        public DataSet GetQcbiotestListForFix(string OnlineUser, string LabCode, string Date1,string RecCount, string TestCode, string SerumControl, string TestMetude,string Ins, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT top(" + Convert.ToInt64(RecCount) + ")* FROM VQBioTest WHERE     (QCBio_Test = '" + SqlValue(TestCode) + "') AND (Laboratory_Code = '" + SqlValue(LabCode) + "') AND (QCBio_Serum IN (" + SerumControl + ")) AND (QCBio_TestMetude = N'" + SqlValue(TestMetude) + "') AND (QCBio_Date >= N'" + SqlValue(Date1) + "' )  and QCBio_InsSerial=N'" + SqlValue(Ins) + "' and QCBio_Form='" + SqlValue(Form) + "'   ORDER BY QCBio_Date, QCBio_Run, QCBio_Serum");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Matches a single serum code exactly, where the other overload takes a list of them.
        /// </summary>
        public DataSet GetTestListInDate(string OnlineUser, string LabCode2, string Date1, string Date2,string TestCode, string SerumControl, string TestMetude, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQBioTest Where (QCBio_Date<=N'" + SqlValue(Date2) + "' and QCBio_Date>='" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and QCBio_Test=N'" + SqlValue(TestCode) + "' and QCBio_Serum=N'" + SqlValue(SerumControl) + "' and QCBio_TestMetude=N'" + SqlValue(TestMetude) + "'  and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// The parentheses do not limit DISTINCT to QCBio_Serum; it applies to the whole selected
        /// row.
        /// </summary>
        public DataSet GetSerumControlListInDate(string OnlineUser, string LabCode2, string Date1, string Date2, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT Distinct (QCBio_Serum), SerumControl_Name FROM VQBioTest Where (QCBio_Date<=N'" + SqlValue(Date2) + "' and QCBio_Date>='" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }
        public DataSet GetSerumControlListInDate(string OnlineUser, string LabCode2, string Date1, string Date2, string Level, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT Distinct (QCBio_Serum), SerumControl_Name FROM VQBioTest Where (QCBio_Date<=N'" + SqlValue(Date2) + "' and QCBio_Date>='" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and SerumControl_Level=N'"+SqlValue(Level)+"' and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// fullName joins serum code, name, type and company with commas. If any of those columns
        /// is NULL, SQL concatenation makes fullName NULL.
        /// </summary>
        public DataSet GetSerumControlListInDate(string OnlineUser, string LabCode2, string Date1, string Date2, string Level, string Test, string Ins, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT Distinct (QCBio_Serum), SerumControl_Name,SerumControl_Company,(QCBio_Serum+','+ SerumControl_Name+','+SerumControl_Type+','+SerumControl_Company) as fullName FROM VQBioTest Where (QCBio_Date<=N'" + SqlValue(Date2) + "' and QCBio_Date>='" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and SerumControl_Level=N'" + SqlValue(Level) + "' and QCBio_Test=N'" + SqlValue(Test) + "' and QCBio_InsSerial=N'" + SqlValue(Ins) + "' and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DISTINCT covers run, id, serum and instrument together, so the same run can appear once
        /// for each record and serum.
        /// </summary>
        public DataSet GetRunListInDate(string OnlineUser, string LabCode2, string Date1, string Date2, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT Distinct (QCBio_Run), QCBio_Id,QCBio_Serum,QCBio_InsSerial FROM VQBioTest Where (QCBio_Date<=N'" + SqlValue(Date2) + "' and QCBio_Date>='" + SqlValue(Date1) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and QCBio_Form='" + SqlValue(Form) + "' ) order by QCBio_Run desc");
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Checks the base table directly, so the lab filter is QCBio_LabCode.
        /// </summary>
        private DataSet GetKhastList(string Id2, string LabCode2, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBiochemistry Where (QCBio_Id=N'" + SqlValue(Id2) + "' and QCBio_LabCode='" + SqlValue(LabCode2) + "' and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// IsQCBiochemistry uses this to test whether a record has rows at a given control level.
        /// </summary>
        public DataSet GetKhastListByLevel(string Id2, string LabCode2,string Level, string Form)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQBioTest Where (QCBio_Id=N'" + SqlValue(Id2) + "' and Laboratory_Code='" + SqlValue(LabCode2) + "' and SerumControl_Level='"+SqlValue(Level)+"' and QCBio_Form='" + SqlValue(Form) + "' )");
            }
            catch
            {
                return null;
            }
        }
       
        /// <summary>
        /// The query returns at most one row, so next becomes the highest id plus one. For example,
        /// 41 gives "42", and an empty table gives "0".
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllListNext();
            Int64 next = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= next)
                    next = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return next.ToString();
        }
         /// <summary>
         /// Follows the same rule as GetNextCode but reads QCBioTestLog. Update takes a starting id
         /// from here and adds one for each log row it writes.
         /// </summary>
         public string GetLogNextCode()
        {
            DataSet ds = GetLogAllListNext();
            Int64 next = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= next)
                    next = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return next.ToString();
        }
        /// <summary>
        /// Any exception, including a failed query, returns false, as if no such record exists.
        /// </summary>
        public bool IsQCBiochemistry(string Id2, string LabCode2, string Level , string Form)
        {
            try
            {
                if (GetKhastListByLevel(Id2, LabCode2, Level, Form).Tables[0].Rows.Count > 0)
                { return true; } return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Insert relies on this check. When it returns false, including after an exception, Insert
        /// adds a new header row.
        /// </summary>
        public bool IsQCBiochemistry(string Id2, string LabCode2,  string Form)
        {
            try
            {
                if (GetKhastList(Id2, LabCode2,  Form).Tables[0].Rows.Count > 0)
                { return true; } return false;
            }
            catch { return false; }
        }
    }
}

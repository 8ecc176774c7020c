/*
 * Saves, changes and deletes test groups and the tests listed under each group, then reads them
 * back as DataSets. Each write builds a three-command batch: the data change, a row in Event, and
 * a row in EventLog whose key column holds the WHERE clause that selects the affected rows.
 * Insert, Update and Delete open a transaction through DLSQLC and call DeleteTest and InsertTest
 * inside it, so a group row and its test rows are committed or ended together. The command and
 * eventname fields are shared state that every write call overwrites.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace BLTest
{
    public class TestGroup
    {

        #region Variables SQL
        /// <summary>
        /// Replaced by a new three-element array on each write call and passed whole to ExecuteSql.
        /// The caller's batch is always executed before a nested DeleteTest or InsertTest call
        /// replaces it.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// Text written to Event.EventName: a fixed prefix plus the code being changed. The read
        /// methods also set it but never write it anywhere.
        /// </summary>
        private string eventname = "";
        #endregion

        #region TestGroup Methodes

        /* Constructor */
        public TestGroup()
        {
            eventname = "";
        }

        /* Insert TestGroup Info To Db */
        public bool Insert(string OnlineUser, string Code, string LabCode, string Name,string [] testlist)
        {
            // Set only once BeginTransaction succeeds, so the catch block ends a transaction only
            // if this call opened one.
            bool began = false;
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                    this.eventname = "اضافه شدن  به کد :" + Code.ToString();
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("INSERT INTO TGroup (TGroup_Code,TGroup_LabCode,TGroup_Name) VALUES " +
                                                    "(N'" + SqlText.Quote(Code) + "','" + SqlText.Quote(LabCode) + "',N'" + SqlText.Quote(Name) + "')");
                    // The date and time are stored as strings from DateTime.Now, so their format
                    // follows the current culture's short date and time patterns.
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                    "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // EventColumnKey stores a WHERE clause as text inside a SQL literal, so its
                    // quotes are doubled and its values go through QuoteNested rather than Quote.
                    // The last value, 'i', is the EventCommandIndex for this insert.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                    "        (0,0,'TGroup','  Where (TGroup_Code=N''" + SqlText.QuoteNested(Code) + "'' and TGroup_LabCode=''" + SqlText.QuoteNested(LabCode) + "'')" + "','i')");
                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }

                    // Resolves to the three-string overload, with LabCode as LabCode2 and Code as
                    // TGroupCode2. It clears any test rows already filed under this group key
                    // before the list is written.
                    if (DeleteTest(OnlineUser, LabCode, Code) == false)
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }

                    // An empty testlist leaves the group with no test rows. Any failing entry ends
                    // the transaction with false, so neither the group row nor earlier tests are
                    // kept.
                    for (int i=0;i< testlist.Length;i++)
                    {
                        // Each entry must have the form "TestCode|TestMetude". For example, "12|A"
                        // gives TestCode "12" and TestMetude "A". An entry without '|' makes
                        // tmp[1] throw, which the catch turns into a false result.
                        string [] tmp = testlist[i].Split('|');
                        // The entry's position in the list becomes the TGroupTest_Id, so a list of
                        // three entries is stored with ids "0", "1" and "2".
                        if (InsertTest(OnlineUser,i.ToString (),Code,LabCode , tmp[0] ,tmp[1] ) == false)
                        {
                            DLSQLC.DLSQLC.EndTransaction(false);
                            return false;
                        }


                    }
                    

                }
                // Reached after every step succeeds, or when BeginTransaction returned false. The
                // bool from EndTransaction() is the method's result.
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch (Exception melError)
            {
                if (began)
                    DLSQLC.DLSQLC.EndTransaction(false);
                return false;
            }
        }

        /*update TestGroup Info To Db */
        public bool Update(string OnlineUser, string Code, string LabCode, string Name, string[] testlist,string Code2, string LabCode2)
        {
            bool began = false;
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                    this.eventname = "ویرایش  به کد:" + Code.ToString();
                    command = new SqlCommand[3];
                    // The WHERE clause uses the old key (Code2, LabCode2) and the SET clause
                    // writes the new one, so this one statement can rename a group.
                    command[0] = new SqlCommand("UPDATE TGroup SET TGroup_Code=N'"
                                              + SqlText.Quote(Code) + "',TGroup_LabCode='" + SqlText.Quote(LabCode) + "'," +
                                              "TGroup_Name=N'" + SqlText.Quote(Name) +
                                              "' Where (TGroup_Code=N'" + SqlText.Quote(Code2) + "' and TGroup_LabCode='" + SqlText.Quote(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                    "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                    "        (0,0,'TGroup','  Where (TGroup_Code=N''" + SqlText.QuoteNested(Code) + "'' and TGroup_LabCode=''" + SqlText.QuoteNested(LabCode) + "'')" + "','u')");
                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }
                    // Test rows are removed under the old key and inserted again below under the
                    // new key, so they follow the renamed group.
                    if (DeleteTest(OnlineUser, LabCode2, Code2) == false)
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }


                    for (int i = 0; i < testlist.Length; i++)
                    {
                        string[] tmp = testlist[i].Split('|');
                        // Id numbering restarts at "0", which matches the delete above because
                        // every old row for the group has already been removed.
                        if (InsertTest(OnlineUser, i.ToString(), Code, LabCode, tmp[0], tmp[1]) == false)
                        {
                            DLSQLC.DLSQLC.EndTransaction(false);
                            return false;
                        }


                    }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                if (began)
                    DLSQLC.DLSQLC.EndTransaction(false);
                return false;
            }
        }

        /*delete TestGroup Info From Db */
        public bool Delete(string OnlineUser, string Code2, string LabCode2)
        {
            bool began = false;
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                    this.eventname = "حذف  به کد:" + Code2.ToString();
                    command = new SqlCommand[3];
                    // The group row and the Event and EventLog rows are written in one batch,
                    // before its tests are removed.
                    command[0] = new SqlCommand("DELETE  FROM TGroup Where (TGroup_Code=N'" + SqlText.Quote(Code2) +
                                                    "' and TGroup_LabCode='" + SqlText.Quote(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                    "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                    "        (0,0,'TGroup','  Where (TGroup_Code=N''" + SqlText.QuoteNested(Code2) + "'' and TGroup_LabCode=''" + SqlText.QuoteNested(LabCode2) + "'')" + "','d')");
                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }
                    // Removes every test row for the deleted group. If this fails, the transaction
                    // is ended with false, so the group row stays.
                    if (DeleteTest(OnlineUser,LabCode2, Code2) == false)
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }

                }
                return (DLSQLC.DLSQLC.EndTransaction());
            }
            catch
            {
                if (began)
                    DLSQLC.DLSQLC.EndTransaction(false);
                return false;
            }
        }

        /* Insert TestGroup Info To Db */
        public bool InsertTest(string OnlineUser, string Id, string TGroupCode, string LabCode, string TestCode,string TestMetude)
        {
            try
            {
                // Opens no transaction itself. When Insert or Update calls it, its batch runs
                // inside the caller's transaction.
                this.eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                // Quote is used for each value in the statement, and the N prefix marks the Id,
                // group code and method values as Unicode literals.
                command[0] = new SqlCommand("INSERT INTO TGroupTest (TGroupTest_Id,TGroupTest_TGroupCode,TGroupTest_LabCode,TGroupTest_TestCode,TGroupTest_TestMetude)"+ " VALUES " +
                                                "(N'" + SqlText.Quote(Id) + "',N'" + SqlText.Quote(TGroupCode) + "','" + SqlText.Quote(LabCode) + "','" + SqlText.Quote(TestCode) + "',N'" + SqlText.Quote(TestMetude) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                               "        (0,0,'TGroupTest',' Where (TGroupTest_Id=N''" + SqlText.QuoteNested(Id) + "'' and TGroupTest_LabCode=''" + SqlText.QuoteNested(LabCode) + "'' and TGroupTest_TGroupCode=N''" + SqlText.QuoteNested(TGroupCode) + "'')" + "','u')");


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /*update TestGroup Info To Db */
        public bool UpdateTest(string OnlineUser, string Id, string TGroupCode, string LabCode, string TestCode, string TestMetude,string Id2,string LabCode2 , string TGroupCode2)
        {
            try
            {
                this.eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                // Needs the old three-part key (Id2, LabCode2, TGroupCode2) to find the row. The
                // new key also goes into EventLog, so that entry points at the row as it is after
                // the update.
                command[0] = new SqlCommand("UPDATE TGroupTest SET TGroupTest_Id=N'"
                                            + SqlText.Quote(Id) + "',TGroupTest_TGroupCode=N'" + SqlText.Quote(TGroupCode) + "',TGroupTest_LabCode='" + SqlText.Quote(LabCode) + "'," +
                                            "TGroupTest_TestCode='" + SqlText.Quote(TestCode) + "',TGroupTest_TestMetude=N'" + SqlText.Quote(TestMetude) +
                                            "' Where (TGroupTest_Id=N'" + SqlText.Quote(Id2) + "' and TGroupTest_LabCode='" + SqlText.Quote(LabCode2) + "' and TGroupTest_TGroupCode=N'" + SqlText.Quote(TGroupCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                "        (0,0,'TGroupTest',' Where (TGroupTest_Id=N''" + SqlText.QuoteNested(Id) + "'' and TGroupTest_LabCode=''" + SqlText.QuoteNested(LabCode) + "'' and TGroupTest_TGroupCode=N''" + SqlText.QuoteNested(TGroupCode) + "'')" + "','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /*delete TestGroup Info From Db */
        public bool DeleteTest(string OnlineUser, string Id2,string LabCode2 , string TGroupCode2)
        {
            try
            {
                this.eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                // This overload deletes one test row by its full key. The three-string overload
                // below deletes every test row of a group.
                command[0] = new SqlCommand("DELETE  FROM TGroupTest Where (TGroupTest_Id=N'" + SqlText.Quote(Id2) +
                                                "' and TGroupTest_LabCode='" + SqlText.Quote(LabCode2) + "' and TGroupTest_TGroupCode=N'" + SqlText.Quote(TGroupCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                "        (0,0,'TGroupTest',' Where (TGroupTest_Id=N''" + SqlText.QuoteNested(Id2) + "'' and TGroupTest_LabCode=''" + SqlText.QuoteNested(LabCode2) + "'' and TGroupTest_TGroupCode=N''" + SqlText.QuoteNested(TGroupCode2) + "'')" + "','d')");


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /*delete TestGroup Info From Db */
        public bool DeleteTest(string OnlineUser, string LabCode2, string TGroupCode2)
        {
            try
            {
                this.eventname = "حذف  به کد:" + TGroupCode2.ToString();
                command = new SqlCommand[3];
                // Matches on lab code and group code only, so it removes all of the group's test
                // rows. When nothing matches, the statement deletes no rows and the Event and
                // EventLog rows are still written.
                command[0] = new SqlCommand("DELETE  FROM TGroupTest Where (TGroupTest_LabCode='" + SqlText.Quote(LabCode2) + "' and TGroupTest_TGroupCode=N'" + SqlText.Quote(TGroupCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                "        (0,0,'TGroupTest',' Where (TGroupTest_LabCode=''" + SqlText.QuoteNested(LabCode2) + "'' and TGroupTest_TGroupCode=N''" + SqlText.QuoteNested(TGroupCode2) + "'')" + "','u')");


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /*get List of TestGroup Infoes From Db */
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                this.eventname = "گزارش گیری کل از :";
                // Returns every TGroup row. Any exception becomes a null result, so callers must
                // check for null before reading Tables.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TGroup");


            }
            catch
            {
                return null;
            }
        }

        public DataSet GetTestList(string groupCode)
        {
            try
            {
                // Reads from VTGroupTest and filters by group code only, so groups with the same
                // code in different labs are returned together.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VTGroupTest where TGroup_Code=N'" + SqlText.Quote(groupCode) + "'");


            }
            catch
            {
                return null;
            }
        }
        /*get List of TestGroup Infoes From Db */
        private DataSet GetAllList()
        {
            try
            {
                // Works like the public GetAllList but needs no user. GetNextCode uses it.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TGroup");


            }
            catch
            {
                return null;
            }
        }

        /*get TestGroup Info From Db */
        public DataSet GetKhastList(string OnlineUser,string Code2,string LabCode2)
        {
            try
            {
                // Expected to return at most one row for a code and lab code pair. IsTGroup relies
                // on that count.
                this.eventname = "گزارش کارمندی به کد:" + Code2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TGroup Where (TGroup_Code=N'" + SqlText.Quote(Code2) + "' and TGroup_LabCode='" + SqlText.Quote(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /*get TestGroup Info From Db */
        private DataSet GetKhastList( string Code2, string LabCode2 )
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TGroup Where (TGroup_Code=N'" + SqlText.Quote(Code2) + "' and TGroup_LabCode='" + SqlText.Quote(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /*Generate Barcode*/
        public string GetNextCode()
        {
            // There is no try block here. If the query returns null, or a first-column value is
            // not a whole number, the exception reaches the caller.
            DataSet ds = GetAllList();
            Int64 max = 0;
            // Keeps max one greater than the largest first-column value seen so far, whatever the
            // row order.
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                // For rows "3", "7" and "5", max goes from 0 to 4, then to 8, and "5" changes
                // nothing, so the method returns "8". With no rows it returns "0".
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }
        /* Check Barcode  Avaliabel*/
        public bool IsTGroup(string Code2,string LabCode2)
        {
            try
            {
                
                // True only when exactly one row matches. Zero rows gives false, and so does more
                // than one. A null DataSet throws here and the catch also returns false.
                if (GetKhastList( Code2, LabCode2).Tables[0].Rows.Count == 1)
                {
                    return true ;
                }
                else
                {
                    return false;
                    
                }


            }
            catch
            {
                return false ;
            }
        }
        #endregion
    }
}

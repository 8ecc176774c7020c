/*
 * Records equipment repair jobs and their per-repair value lines in SQL Server, and writes an
 * audit row for every change. The write methods build SQL strings with quotes escaped by Safe and
 * send them in batches through DLSQLC. Insert, update and delete wrap their batch, the removal of
 * existing value rows, and any re-inserts in one DLSQLC transaction, and roll back on the first
 * false result or exception. The eventname and command fields are shared by all methods and
 * rebuilt on each call. Read methods return DataSets from the Repair table or the RepairR source,
 * or null on any exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using DLSQLC;
namespace BLInstrument
{
    public class IRepair
    {
        /// <summary>
        /// Event text for the next Event row; every write method overwrites it before building its
        /// commands.
        /// </summary>
        private string eventname = "";


        public IRepair() { }
        /// <summary>
        /// Batch handed to DLSQLC.ExecuteSql; InsertValue and DeleteValue replace it, so callers
        /// run their own batch before calling them.
        /// </summary>
        private SqlCommand[] command;

        /// <summary>
        /// Doubles each single quote so the value fits inside a '...' literal, e.g. O'B becomes
        /// O''B. Null passes through, and concatenating null yields nothing, so a null argument is
        /// stored as an empty string.
        /// </summary>
        private static string Safe(string text)
        {
            return text == null ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// Saves a new repair as a Repair row, an Event row and an 'i' EventLog row, then replaces
        /// its value lines from value, all in one transaction. Returns the result of committing, or
        /// false after a rollback.
        /// </summary>
        public bool insert(string OnlineUser, string Code, string Labcode,string ICode, string CallDate, string RejectDate, string SafeName,  string ServiceDate, string ServiceMan,string ServiceManTel, string Describtion, string ReturnDate, string UserAgreeType, string UserAgreePName,string [] value)
        {
            bool began = false;
            try
            {
                eventname = "ثبت سرویس تجهیزات به کد " + Code.ToString() + " برای دستگاهی به کد:" + ICode.ToString();
                // The began flag tells the catch block whether there is an open transaction to
                // roll back.
                if(DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO Repair (Repair_Code,Repair_LabCode,Repair_ICode, Repair_CallDate, Repair_RejectDate, Repair_SafeName, Repair_ServiceDate, Repair_ServiceMan,Repair_ServiceManTel, Repair_Describtion, Repair_ReturnDate, Repair_UserAgreeType,Repair_UserAgreePName) VALUES        (N'" + Safe(Code) + "',N'" + Safe(Labcode) + "',N'" + Safe(ICode) + "', N'" + Safe(CallDate) + "', N'" + Safe(RejectDate) + "', N'" + Safe(SafeName) + "', N'" + Safe(ServiceDate) + "', N'" + Safe(ServiceMan) + "', N'" + Safe(ServiceManTel) + "', N'" + Safe(Describtion) + "', N'" + Safe(ReturnDate) + "', N'" + Safe(UserAgreeType) + "', N'" + Safe(UserAgreePName) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(eventname) + "', N'" + Safe(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The stored WHERE clause is a literal inside a literal, so it is escaped twice:
                // O'B becomes O''''B in this SQL, is stored as O''B, and reads back as O'B when
                // the clause itself runs.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Repair','WHERE        (Repair_Code = N''" + Safe(Safe(Code)) + "'' and Repair_LabCode=N''" + Safe(Safe(Labcode)) + "'')','i')");
                if (DLSQLC.DLSQLC.ExecuteSql(command)==false)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                    return false;

                }

                // Clears any value rows already keyed by this Labcode and Code before the new ones
                // go in, so the inserts below cannot collide with older lines.
                if(DeleteValue(OnlineUser,Labcode,Code)==false)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                    return false;
                }

                // Each element has the form "type|description". The array index becomes the value
                // Id. Elements with an empty description are skipped, so ["A|x","B|","C|y"] stores
                // Ids 0 and 2. An element without '|' throws on val[1], and the catch rolls back.
                for (int i = 0; i < value.Length; i++)
                {


                    string[] val = value[i].Split('|');
                    if (val[1] != "")
                    {
                        if (InsertValue(OnlineUser, i.ToString(), Code, Labcode, val[0],val[1]) == false)
                        {
                            DLSQLC.DLSQLC.EndTransaction(false);
                            return false;
                        }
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

        /// <summary>
        /// Updates the repair found by its old code Code2 and Labcode. Repair_Code may change to
        /// Code. Logs an 'u' EventLog row keyed by the old code, then rebuilds the value lines
        /// under the new Code in the same transaction.
        /// </summary>
        public bool Update(string OnlineUser, string Code, string ICode, string CallDate, string RejectDate, string SafeName, string ServiceDate, string ServiceMan, string ServiceManTel, string Describtion, string ReturnDate, string UserAgreeType, string UserAgreePName, string[] value,string Code2,string Labcode)
        {
            bool began = false;
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                eventname = "ویرایش سرویس تجهیزات به کد " + Code2.ToString() + " برای دستگاهی به کد:" + ICode.ToString();
                command = new SqlCommand[3];
                // Repair_LabCode is only used in the WHERE clause, so a repair cannot move to
                // another lab through this method.
                command[0] = new SqlCommand("UPDATE       Repair SET               Repair_Code = N'" + Safe(Code) + "', Repair_CallDate = N'" + Safe(CallDate) + "', Repair_RejectDate = N'" + Safe(RejectDate) + "', Repair_SafeName = N'" + Safe(SafeName) + "', Repair_ServiceDate = N'" + Safe(ServiceDate) + "', Repair_ServiceMan = N'" + Safe(ServiceMan) + "', Repair_ServiceManTel = N'" + Safe(ServiceManTel) + "', Repair_Describtion = N'" + Safe(Describtion) + "', Repair_ReturnDate = N'" + Safe(ReturnDate) + "', Repair_UserAgreeType = N'" + Safe(UserAgreeType) + "', Repair_UserAgreePName = N'" + Safe(UserAgreePName) + "', Repair_ICode=N'" + Safe(ICode) + "' WHERE        (Repair_Code = N'" + Safe(Code2) + "' and Repair_LabCode=N'" + Safe(Labcode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(eventname) + "', N'" + Safe(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Repair','WHERE        (Repair_Code = N''" + Safe(Safe(Code2)) + "'' and Repair_LabCode=N''" + Safe(Safe(Labcode)) + "'')','u')");
                if (DLSQLC.DLSQLC.ExecuteSql(command)==false)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                    return false;

                }
                // Deletion and re-insertion use Code, the new code, so value rows are rebuilt
                // under the key the Repair row has after the update.
                if (DeleteValue(OnlineUser, Labcode, Code) == false)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                    return false;
                }
                for (int i = 0; i < value.Length; i++)
                {


                    string[] val = value[i].Split('|');
                    if (val[1] != "")
                    {
                        if (InsertValue(OnlineUser, i.ToString(), Code, Labcode, val[0], val[1]) == false)
                        {
                            DLSQLC.DLSQLC.EndTransaction(false);
                            return false;
                        }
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

        /// <summary>
        /// Marks a repair as deleted without removing its row. DeleteDescribtion is set to a
        /// message naming OnlineUser, and the value lines are removed. The EventLog row uses 'u'
        /// because the Repair row is updated, not deleted.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string Code, string Labcode)
        {
            bool began = false;
            try
            {
                eventname = "حذف دستگاهی به کد:" + Code.ToString();
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE Repair SET DeleteDescribtion = N'حذف شده توسط " + Safe(OnlineUser) + "' WHERE        (Repair_Code = N'" + Safe(Code) + "' and Repair_LabCode=N'" + Safe(Labcode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(eventname) + "', N'" + Safe(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Repair','WHERE        (Repair_Code = N''" + Safe(Safe(Code)) + "'' and Repair_LabCode=N''" + Safe(Safe(Labcode)) + "'')','u')");
                if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                    return false;

                }
                if (DeleteValue(OnlineUser, Labcode, Code) == false)
                {
                    DLSQLC.DLSQLC.EndTransaction(false);
                    return false;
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
        /// <summary>
        /// Removes the repair row and all its value lines in one transaction, and logs the removal
        /// with a 'd' EventLog row.
        /// </summary>
        public bool Delete(string OnlineUser, string Code, string Labcode)
        {
            bool began = false;
            try
            {
                eventname = "حذف سرویس تجهیزات به کد " + Code.ToString();
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("DELETE FROM Repair WHERE        (Repair_Code = N'" + Safe(Code) + "' and Repair_LabCode=N'" + Safe(Labcode) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(eventname) + "', N'" + Safe(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Repair','WHERE        (Repair_Code = N''" + Safe(Safe(Code)) + "'' and Repair_LabCode=N''" + Safe(Safe(Labcode)) + "'')','d')");
                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false)
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;

                    }
                    if (DeleteValue(OnlineUser, Labcode, Code) == false)
                    {
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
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

        /// <summary>
        /// Adds one value line and its 'i' EventLog row. It opens no transaction of its own. Inside
        /// insert or Update it runs between their BeginTransaction and EndTransaction, and a false
        /// result makes them roll back.
        /// </summary>
        public bool InsertValue(string OnlineUser, string Id, string RepairId, string LabCode, string Type, string Des)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[2];
                // Id, RepairId and LabCode go in plain '...' literals; Type and Des use N'...' so
                // non-ASCII text is kept.
                command[0] = new SqlCommand("INSERT INTO IRepairValue (IRepairValue_Id,IRepairValue_RepairId,IRepairValue_LabCode,IRepairValue_Type,IRepairValue_Des) VALUES ('" + Safe(Id) + "','" + Safe(RepairId) + "','" + Safe(LabCode) + "',N'" + Safe(Type) + "',N'" + Safe(Des) + "')");
                command[1] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Repair','Where (IRepairValue_Id=N''" + Safe(Safe(Id)) + "'' and IRepairValue_LabCode=N''" + Safe(Safe(LabCode)) + "'' and IRepairValue_RepairId=N''" + Safe(Safe(RepairId)) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        /// <summary>
        /// Changes the value line identified by Id2, LabCode2 and RepairId2. All three key columns
        /// may be given new values. The EventLog row records the old key.
        /// </summary>
        public bool UpdateValue(string OnlineUser, string Id, string RepairId, string LabCode, string Type, string Des, string Id2, string LabCode2,string RepairId2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();

                command = new SqlCommand[2];
                command[0] = new SqlCommand("UPDATE IRepairValue SET IRepairValue_Id='" + Safe(Id) + "',IRepairValue_RepairId='" + Safe(RepairId) + "',IRepairValue_LabCode='" + Safe(LabCode) + "',IRepairValue_Type=N'" + Safe(Type) + "',IRepairValue_Des=N'" + Safe(Des) + "' Where (IRepairValue_Id='" + Safe(Id2) + "' and IRepairValue_LabCode='" + Safe(LabCode2) + "' and IRepairValue_RepairId='" + Safe(RepairId2) + "')");
                command[1] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Repair','Where (IRepairValue_Id=N''" + Safe(Safe(Id2)) + "'' and IRepairValue_LabCode=N''" + Safe(Safe(LabCode2)) + "'' and IRepairValue_RepairId=N''" + Safe(Safe(RepairId2)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);


            }
            catch { return false; }


        }
        /// <summary>
        /// Deletes the single value line identified by Id, lab code and repair id. The overload
        /// below removes every line of a repair.
        /// </summary>
        public bool DeleteValue(string OnlineUser, string Id2, string LabCode2,string RepairId2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();

                command = new SqlCommand[2];
                command[0] = new SqlCommand("DELETE  FROM IRepairValue Where (IRepairValue_Id='" + Safe(Id2) + "' and IRepairValue_LabCode='" + Safe(LabCode2) + "' and IRepairValue_RepairId='" + Safe(RepairId2) + "')");
                command[1] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Repair','Where (IRepairValue_Id=N''" + Safe(Safe(Id2)) + "'' and IRepairValue_LabCode=N''" + Safe(Safe(LabCode2)) + "'' and IRepairValue_RepairId=N''" + Safe(Safe(RepairId2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);


            }
            catch { return false; }


        }
        /// <summary>
        /// Deletes all value lines of one repair, matched by lab code and repair id. insert,
        /// Update, DeleteLogical and Delete call this before rewriting or discarding a repair's
        /// lines.
        /// </summary>
        public bool DeleteValue(string OnlineUser,  string LabCode2, string RepairId2)
        {
            try
            {
                eventname = "حذف  به کد:" + RepairId2.ToString();

                command = new SqlCommand[2];
                command[0] = new SqlCommand("DELETE  FROM IRepairValue Where ( IRepairValue_LabCode='" + Safe(LabCode2) + "' and IRepairValue_RepairId='" + Safe(RepairId2) + "')");
                command[1] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Repair','Where (IRepairValue_LabCode=''" + Safe(Safe(LabCode2)) + "'' and IRepairValue_RepairId=''" + Safe(Safe(RepairId2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);


            }
            catch { return false; }


        }

        /// <summary>
        /// Returns all value lines of one repair, matched exactly by lab code and repair id, or
        /// null on any exception.
        /// </summary>
        public DataSet ValueGetAllList(string OnlineUser, string LabCode2, string RepairId2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM IRepairValue Where ( IRepairValue_LabCode='" + Safe(LabCode2) + "' and IRepairValue_RepairId='" + Safe(RepairId2) + "')");
            }
            catch { return null; }


        }


        /// <summary>
        /// where is appended as given after RepairR, so the caller supplies the whole clause
        /// including the WHERE keyword, or an empty string for every row.
        /// </summary>
        public DataSet GetAllList(string OnlineUser,string where)
        {
            try
            {
                eventname = "گزارش گیری کل از سرویس تجهیزات:";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM RepairR"+where+"  ");

            }
            catch { return null; }


        }
        /// <summary>
        /// Fetches the single Repair row with the highest Repair_Code among labs whose code starts
        /// with Labcode; GetNextCode derives the next code from it.
        /// </summary>
        private DataSet GetAllListNext(string Labcode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT   top(1)* FROM            Repair WHERE ( Repair_LabCode like N'" + Safe(Labcode) + "%' ) order by Repair_Code desc");

            }
            catch { return null; }


        }

        /// <summary>
        /// option 1 looks up one repair by Repair_Code in Repair. option 2 lists every repair of
        /// the instrument with code value from RepairR. Any other option returns null. Lab codes
        /// match by prefix, so "12" also covers "123".
        /// </summary>
        public DataSet GetKhastList(string value, string Labcode, int option, string OnlineUser)
        {
            try
            {

                if (option == 1)
                {
                    eventname = "گزارش از سرویس تجهیزات به کد:" + value.ToString();
                    return DLSQLC.DLSQLC.sqlselect("SELECT    * FROM            Repair WHERE        (Repair_Code = N'" + Safe(value) + "' and Repair_LabCode like N'" + Safe(Labcode) + "%' )");

                }
                else if (option == 2)
                {
                    eventname = "گزارش از سرویس های دستگاهی به کد:" + value.ToString();
                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            RepairR WHERE        (Repair_ICode = N'" + Safe(value) + "' and Repair_LabCode like N'" + Safe(Labcode) + "%' )");

                }
                else return null;
            }
            catch { return null; }


        }
        /// <summary>
        /// Same lookups as the public overload, but both options read Repair rather than RepairR.
        /// IsIRepair relies on option 1.
        /// </summary>
        private DataSet GetKhastList(string value, string Labcode, int option)
        {
            try
            {
                if (option == 1)
                {
                    return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            Repair WHERE        (Repair_Code = N'" + Safe(value) + "' and Repair_LabCode like N'" + Safe(Labcode) + "%' )");
                }
                else if (option == 2)
                {
                    return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            Repair WHERE        (Repair_ICode = N'" + Safe(value) + "' and Repair_LabCode like N'" + Safe(Labcode) + "%' )");

                }
                else return null;

            }
            catch { return null; }
        }


        /// <summary>
        /// Filters RepairR by prefix on instrument code, lab code and serial number, and by
        /// substring on type, service man and instrument name. Empty arguments become LIKE '%' or
        /// LIKE '%%', so they do not narrow the result.
        /// </summary>
        public DataSet GetLikeKhastList(string Code, string labcode, string serial,string IName, string PName,string type)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            RepairR WHERE        (Repair_ICode like N'" + Safe(Code) + "%' and Repair_LabCode like N'" + Safe(labcode) + "%' and Instrument_SerialNo like N'" + Safe(serial) + "%' and Instrument_Type like N'%" + Safe(type) + "%' and Repair_ServiceMan like N'%"+Safe(PName)+"%' and Instrument_Name like N'%"+Safe(IName)+"%' )");
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns one more than the highest existing repair code of the lab: if the top row's code
        /// is 57, the result is "58"; with no rows it is "0". There is no try block, so a null
        /// DataSet or a non-numeric code reaches the caller as an exception.
        /// </summary>
        public string GetNextCode(string Labcode)
        {
            DataSet ds = GetAllListNext(Labcode);
            long max = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= max)
                    max = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return max.ToString();
        }

        /// <summary>
        /// True only when exactly one Repair row matches the code within the lab-code prefix. Zero
        /// rows, several rows, or a failed query give false.
        /// </summary>
        public bool IsIRepair(string Code,string Labcode)
        {
            try
            {
                if (GetKhastList(Code,Labcode, 1).Tables[0].Rows.Count == 1)
                    return true;
                else
                    return false;
            }
            catch { return false; }

        }
    }
}

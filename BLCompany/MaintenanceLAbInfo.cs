/*
 * Maintains MaintenanceLabInfo rows, keyed by an ID plus a lab code, and their detail rows through
 * MaintenanceLabInfoDes. Each write builds three SQL commands and runs them as one batch through
 * DLSQLC: the data change, an Event row with the user, a label and the current date and time, and
 * an EventLog row that holds the WHERE clause of the touched row and an operation letter. Insert
 * and Update run that batch inside a BeginTransaction/EndTransaction pair. They then insert or
 * update one detail row for each pipe-separated entry in des. Reads return the DataSet from
 * sqlselect, or null when it throws.
 */
using System;
using System.Data.SqlClient;
using DLSQLC;
using System.Data;
namespace BLCompany
{
    public class MaintenanceLAbInfo
    {
        /// <summary>
        /// Holds the three commands of the current write. Each write method replaces it, so calls
        /// made on one instance share it.
        /// </summary>
        private SqlCommand[] command;
        public MaintenanceLAbInfo()
        {
            this.eventname = "";
        }
        /// <summary>
        /// Event label for the current write: a Persian text followed by the affected ID, set at
        /// the start of each write method and written into the Event row.
        /// </summary>
        private string eventname = "";

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, e.g. O'K
        /// becomes O''K. Null stays null, which string concatenation turns into an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public bool Insert(string OnlineUser, string ID , string LabCode, string MantenanceID, string LabInsID ,string [] des)
        {
            try
            {
                this.eventname = "اضافه شدن  به کد :" + ID.ToString();
                this.command = new SqlCommand[3];
                MaintenanceLabInfoDes a = new MaintenanceLabInfoDes();
                // Every Insert and Update calls EndTransactionAll before opening its own
                // transaction. If BeginTransaction returns false, the whole block is skipped and
                // the result is whatever EndTransaction returns.
                DLSQLC.DLSQLC.EndTransactionAll();
                if (DLSQLC.DLSQLC.BeginTransaction())
                {

                   this.command[0] = new SqlCommand("INSERT INTO MaintenanceLabInfo (MaintenanceLabInfo_ID,MaintenanceLabInfo_LabCode,MaintenanceLabInfo_MantenanceID,MaintenanceLabInfo_LabInsID) VALUES (N'" + SqlText(ID) + "','" + SqlText(LabCode) + "','" + SqlText(MantenanceID) + "','" + SqlText(LabInsID) + "')");
                    this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    // The ID and lab code pass through SqlText twice because the WHERE clause is
                    // stored as text inside a string literal. O'K becomes O''''K in this
                    // statement, is stored as O''K, and reads as O'K when the stored clause is
                    // later embedded in SQL. The trailing i marks an insert.
                    this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceLAbInfo',' Where (MaintenanceLabInfo_ID=N''" + SqlText(SqlText(ID)) + "'' and MaintenanceLabInfo_LabCode=''" + SqlText(SqlText(LabCode)) + "'')','i')");

                    // A failed batch returns false before any detail row is written and without
                    // calling EndTransaction.
                    if (!DLSQLC.DLSQLC.ExecuteSql(this.command))
                    {
                        return false;
                    }

                    // Detail IDs are taken once, before the loop, and entry i gets idax + i
                    // whether or not it is inserted. With a next code of 40 and three entries
                    // where only the second already exists, the first and third are inserted as 40
                    // and 42.
                    long idax = Convert.ToInt64(a.GetNextCode());
                    for (int i = 0; i < des.Length; i++)
                    {
                        // Each entry is pipe-separated. Field 0 is the detail ID, field 1 goes to
                        // MantenanceDesID, and fields 6, 7 and 8 go to Type, Time and Users. An
                        // entry with fewer than nine fields throws, which the catch turns into
                        // false.
                        string [] temp = des[i].Split(new char []{'|'});
                        // Existence is checked by the entry's own ID and this LabCode. Exactly one
                        // match sends the entry to Update, which keeps its ID and links it to this
                        // parent ID.
                        if (!a.IsMaintenanceLabInfoDes( temp[0] ,LabCode ))
                        {
                            if (a.Insert(OnlineUser, (idax + i).ToString(), LabCode, ID, temp[1], temp[6], temp[7], temp[8]))
                            {
                               
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (a.Update(OnlineUser, temp[0], LabCode, ID, temp[1], temp[6], temp[7], temp[8], temp[0], LabCode))
                            { 
                                
                            }
                            else
                            {
                                return false;
                            }

                        }
                    }
                  
                  
                }

                // Reached after every detail entry succeeded, or when BeginTransaction returned
                // false.
                return DLSQLC.DLSQLC.EndTransaction();


            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow as Insert, except that the parent row is located by the old key ID2 and
        /// LabCode2 and all four of its columns are rewritten, so the key itself can change. Detail
        /// rows are then looked up and linked with the new ID and LabCode.
        /// </summary>
        public bool Update(string OnlineUser, string ID, string LabCode, string MantenanceID, string LabInsID, string[] des, string ID2, string LabCode2)
        {
            try
            {
                this.eventname = "ویرایش  به کد:" + ID.ToString();
                this.command = new SqlCommand[3];
                MaintenanceLabInfoDes a = new MaintenanceLabInfoDes();
                DLSQLC.DLSQLC.EndTransactionAll();
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    this.command[0] = new SqlCommand("UPDATE MaintenanceLabInfo SET MaintenanceLabInfo_ID=N'" + SqlText(ID) + "',MaintenanceLabInfo_LabCode='" + SqlText(LabCode) + "',MaintenanceLabInfo_MantenanceID='" + SqlText(MantenanceID) + "',MaintenanceLabInfo_LabInsID='" + SqlText(LabInsID) + "' Where (MaintenanceLabInfo_ID=N'" + SqlText(ID2) + "' and MaintenanceLabInfo_LabCode='" + SqlText(LabCode2) + "')");
                    this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    // The log records the old key ID2/LabCode2 with u, doubly escaped as in
                    // Insert.
                    this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceLAbInfo',' Where (MaintenanceLabInfo_ID=N''" + SqlText(SqlText(ID2)) + "'' and MaintenanceLabInfo_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','u')");

                    if (!DLSQLC.DLSQLC.ExecuteSql(this.command))
                    {
                        return false;
                    }

                    long idax = Convert.ToInt64(a.GetNextCode());
                    for (int i = 0; i < des.Length; i++)
                    {
                        string [] temp = des[i].Split(new char []{'|'});
                        if (!a.IsMaintenanceLabInfoDes( temp[0] ,LabCode ))
                        {
                            if (a.Insert(OnlineUser, (idax + i).ToString(), LabCode, ID, temp[1], temp[6], temp[7], temp[8]))
                            {
                               
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (a.Update(OnlineUser, temp[0], LabCode, ID, temp[1], temp[6], temp[7], temp[8], temp[0], LabCode))
                            { 
                                
                            }
                            else
                            {
                                return false;
                            }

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
        /// Deletes only the parent row and does not call BeginTransaction; detail rows in
        /// MaintenanceLabInfoDes are left as they are. The three commands go through ExecuteSql as
        /// in the other writes, with d in the log.
        /// </summary>
        public bool Delete(string OnlineUser, string ID2, string LabCode2)
        {
            try
            {
                this.eventname = "حذف  به کد:" + ID2.ToString();
                this.command = new SqlCommand[3];
               
                this.command[0] = new SqlCommand("DELETE  FROM MaintenanceLabInfo Where (MaintenanceLabInfo_ID=N'" + SqlText(ID2) + "' and MaintenanceLabInfo_LabCode='" + SqlText(LabCode2) + "')");
                this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceLAbInfo',' Where (MaintenanceLabInfo_ID=N''" + SqlText(SqlText(ID2)) + "'' and MaintenanceLabInfo_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(this.command);

            }
            catch
            {
                return false;
            }
        }

        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                this.eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceLabInfo");


            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private overload used by GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceLabInfo");
            }
            catch
            {
                return null;
            }
        }

        public DataSet GetKhastList(string OnlineUser, string ID2, string LabCode2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceLabInfo Where (MaintenanceLabInfo_ID=N'" + SqlText(ID2) + "' and MaintenanceLabInfo_LabCode='" + SqlText(LabCode2) + "')");


            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private overload used by IsMaintenanceLabInfo.
        /// </summary>
        private DataSet GetKhastList(string ID2, string LabCode2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceLabInfo Where (MaintenanceLabInfo_ID=N'" + SqlText(ID2) + "' and MaintenanceLabInfo_LabCode='" + SqlText(LabCode2) + "')");


            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one more than the largest value in the first column of all rows, or 0 when the
        /// table is empty. For rows 3, 7 and 5, max goes from 0 to 4 to 8 and stays 8. Nothing here
        /// is caught, so a null DataSet or a non-numeric value throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = this.GetAllList();
            long max = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }

        public bool IsMaintenanceLabInfo(string ID2, string LabCode2)
        {
            try
            {
                // True only when exactly one row matches. Zero or several rows give false, and a
                // null DataSet throws into the catch and also gives false.
                if (this.GetKhastList(ID2, LabCode2).Tables[0].Rows.Count == 1)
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
        /// Reads the VMaintenanceLabInfo view rather than the table, filtering on lab code,
        /// LabInsID and the view's Maintenance_id column.
        /// </summary>
        public DataSet GetKhastListByIns(string LabCode2, string LabInsID, string MantenanceID2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VMaintenanceLabInfo Where (MaintenanceLabInfo_LabCode='" + SqlText(LabCode2) + "' and MaintenanceLabInfo_LabInsID='" + SqlText(LabInsID) + "' and Maintenance_id='" + SqlText(MantenanceID2) + "')");


            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same view filter, without the maintenance ID.
        /// </summary>
        public DataSet GetKhastListByIns(string LabCode2, string LabInsID)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VMaintenanceLabInfo Where (MaintenanceLabInfo_LabCode='" + SqlText(LabCode2) + "' and MaintenanceLabInfo_LabInsID='" + SqlText(LabInsID) + "')");


            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns all view rows for one maintenance ID, across every lab code.
        /// </summary>
        public DataSet GetKhastListByMaintenance(string MantenanceID2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VMaintenanceLabInfo Where (Maintenance_id='" + SqlText(MantenanceID2) + "')");


            }
            catch
            {
                return null;
            }
        }
    }
}

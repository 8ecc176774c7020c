/*
 * Writes and reads MaintenanceLabInfoDes detail rows, keyed by id plus lab code and linked to a
 * parent row through MaintenanceLabInfoId. Insert, Update and Delete each build the same
 * three-command batch as the parent class (the data change, an Event row, and an EventLog row with
 * the stored WHERE clause). They hand that batch to DLSQLC.DLSQLC.ExecuteSql without opening a
 * transaction themselves, so MaintenanceLAbInfo can call them inside its own. GetNextCode supplies
 * that class with the next free id, and IsMaintenanceLabInfoDes decides between insert and update.
 */
using System;
using System.Data.SqlClient;
using DLSQLC;
using System.Data;
namespace BLCompany
{
    public class MaintenanceLabInfoDes
    {
        /// <summary>
        /// Replaced by each write method, so calls made on one instance share it.
        /// </summary>
        private SqlCommand[] command;
        public MaintenanceLabInfoDes()
        {
            this.eventname = "";
        }
        private string eventname = "";

        /// <summary>
        /// Doubles single quotes so the value can be embedded in a quoted SQL literal; null stays
        /// null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public bool Insert(string OnlineUser, string id, string LabCode, string  MaintenanceLabInfoId, string MantenanceDesID, string Type, string Time, string Users)
        {
            try
            {
                this.eventname = "اضافه شدن  به کد :" + id.ToString();
                this.command = new SqlCommand[3];
                // Here the id and MaintenanceLabInfoId go in as plain literals, while the lab code
                // and the text columns go in as N literals.
                this.command[0] = new SqlCommand("INSERT INTO MaintenanceLabInfoDes (MaintenanceLabInfoDes_id,MaintenanceLabInfoDes_LabCode,MaintenanceLabInfoDes_MaintenanceLabInfoId,MaintenanceLabInfoDes_MantenanceDesID,MaintenanceLabInfoDes_Type,MaintenanceLabInfoDes_Time,MaintenanceLabInfoDes_Users) VALUES ('" + SqlText(id) + "',N'" + SqlText(LabCode) + "','" + SqlText(MaintenanceLabInfoId) + "',N'" + SqlText(MantenanceDesID) + "',N'" + SqlText(Type) + "',N'" + SqlText(Time) + "',N'" + SqlText(Users) + "')");
                this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // Quoted twice because the clause is stored as text inside a literal. For id 5 and
                // lab code L1, the stored form is Where (MaintenanceLabInfoDes_id='5' and
                // MaintenanceLabInfoDes_LabCode=N'L1'), tagged i.
                this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceLabInfoDes','Where (MaintenanceLabInfoDes_id=''" + SqlText(SqlText(id)) + "'' and MaintenanceLabInfoDes_LabCode=N''" + SqlText(SqlText(LabCode)) + "'')','i')");

                return DLSQLC.DLSQLC.ExecuteSql(this.command);


            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the row by the old key id2/LabCode2 and rewrites every column, key included.
        /// MaintenanceLAbInfo passes the same id and lab code for both keys, so only the other
        /// columns change in that case.
        /// </summary>
        public bool Update(string OnlineUser, string id,  string LabCode, string MaintenanceLabInfoId, string MantenanceDesID, string Type, string Time, string Users , string id2, string LabCode2)
        {
            try
            {
                this.eventname = "ویرایش  به کد:" + id.ToString();
                this.command = new SqlCommand[3];
                this.command[0] = new SqlCommand("UPDATE MaintenanceLabInfoDes SET MaintenanceLabInfoDes_id='" + SqlText(id) + "',MaintenanceLabInfoDes_LabCode=N'" + SqlText(LabCode) + "',MaintenanceLabInfoDes_MaintenanceLabInfoId='" + SqlText(MaintenanceLabInfoId) + "',MaintenanceLabInfoDes_MantenanceDesID=N'" + SqlText(MantenanceDesID) + "',MaintenanceLabInfoDes_Type=N'" + SqlText(Type) + "',MaintenanceLabInfoDes_Time=N'" + SqlText(Time) + "',MaintenanceLabInfoDes_Users=N'" + SqlText(Users) + "' Where (MaintenanceLabInfoDes_id='" + SqlText(id2) + "' and MaintenanceLabInfoDes_LabCode=N'" + SqlText(LabCode2) + "')");
                this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceLabInfoDes','Where (MaintenanceLabInfoDes_id=''" + SqlText(SqlText(id2)) + "'' and MaintenanceLabInfoDes_LabCode=N''" + SqlText(SqlText(LabCode2)) + "'')','u')");

                return DLSQLC.DLSQLC.ExecuteSql(this.command);

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes one detail row by its key, logged with d.
        /// </summary>
        public bool Delete(string OnlineUser, string id2,  string LabCode2)
        {
            try
            {
                this.eventname = "حذف  به کد:" + id2.ToString();
                this.command = new SqlCommand[3];
                this.command[0] = new SqlCommand("DELETE  FROM MaintenanceLabInfoDes Where (MaintenanceLabInfoDes_id='" + SqlText(id2) + "' and MaintenanceLabInfoDes_LabCode=N'" + SqlText(LabCode2) + "')");
                this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceLabInfoDes','Where (MaintenanceLabInfoDes_id=''" + SqlText(SqlText(id2)) + "'' and MaintenanceLabInfoDes_LabCode=N''" + SqlText(SqlText(LabCode2)) + "'')','d')");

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
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceLabInfoDes");


            }
            catch
            {
                return null;
            }
        }
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceLabInfoDes");
            }
            catch
            {
                return null;
            }
        }

        public DataSet GetKhastList(string OnlineUser, string id2,  string LabCode2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceLabInfoDes Where (MaintenanceLabInfoDes_id='" + SqlText(id2) + "' and MaintenanceLabInfoDes_LabCode=N'" + SqlText(LabCode2) + "')");


            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private overload used by IsMaintenanceLabInfoDes.
        /// </summary>
        private DataSet GetKhastList( string id2, string LabCode2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceLabInfoDes Where (MaintenanceLabInfoDes_id='" + SqlText(id2) + "' and MaintenanceLabInfoDes_LabCode=N'" + SqlText(LabCode2) + "')");


            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the largest first-column value plus one, or 0 for an empty table; ids 10 and 12
        /// give 13. A null DataSet or a non-numeric id throws here, which the try in
        /// MaintenanceLAbInfo turns into false.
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

        /// <summary>
        /// Exactly one row means the row exists. No row, several rows or a thrown query all give
        /// false, so MaintenanceLAbInfo inserts in each of those cases.
        /// </summary>
        public bool IsMaintenanceLabInfoDes(string id2, string LabCode2)
        {
            try
            {
                if (this.GetKhastList( id2, LabCode2).Tables[0].Rows.Count == 1)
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

/*
 * Adds, edits, deletes and lists UserGroup rows keyed by id and lab code. Each write fills the
 * command field with three commands and submits them in one DLSQLC.DLSQLC.ExecuteSql call. They
 * are the UserGroup statement with its values embedded as quote-doubled literals, an Event row
 * from BLUser.EventCommand, and an EventLog row holding the first statement's final SQL text. The
 * public read overloads that take OnlineUser write an Event row through a separate ExecuteSql call
 * before querying. The private overloads skip that and serve GetNextCode and IsUserGroup.
 */
using System;
using System.Data;
using System.Data.SqlClient;
namespace BLUser
{
    public class UserGroup
    {
        SqlCommand[] command = null;
        string eventname = "";
        public UserGroup()
        {
            eventname = "";

        }
        /// <summary>
        /// Doubles single quotes but, unlike BLUser.Q, keeps null as null. Concatenating null adds
        /// nothing, so a null Name is stored as N''.
        /// </summary>
        private static string Q(string s)
        {
            return s == null ? null : s.Replace("'", "''");
        }
        /// <summary>
        /// Id, Name and Describtion go into N'' literals, while LabCode goes into a plain ''
        /// literal.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string LabCode, string Name, string Describtion)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO UserGroup (UserGroup_Id,UserGroup_LabCode,UserGroup_Name,UserGroup_Describtion) "
                + "VALUES (N'" + Q(Id) + "','" + Q(LabCode) + "',N'" + Q(Name) + "',N'" + Q(Describtion) + "')");
                command[1] = BLUser.EventCommand(eventname, OnlineUser);
                // EventLog stores command[0].CommandText, the full statement with its values, so
                // command[0] has to be built before this line.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (@com,0,0,'','','i')");
                command[2].Parameters.AddWithValue("com", command[0].CommandText);
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Locates the group by its previous id and lab code (Id2, LabCode2) and may change both to
        /// Id and LabCode.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string LabCode, string Name, string Describtion, string Id2, string LabCode2)
        {
            try
            {

                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE UserGroup SET UserGroup_Id=N'" + Q(Id) + "',UserGroup_LabCode='" + Q(LabCode) + "',UserGroup_Name=N'"
               + Q(Name) + "',UserGroup_Describtion=N'" + Q(Describtion) + "' Where (UserGroup_Id=N'" + Q(Id2) + "' and UserGroup_LabCode='" + Q(LabCode2) + "')");
                command[1] = BLUser.EventCommand(eventname, OnlineUser);
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (@com,0,0,'','','i')");
                command[2].Parameters.AddWithValue("com", command[0].CommandText);
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes the group matching Id2 and LabCode2, with the same Event and EventLog pair as
        /// Insert.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2, string LabCode2 )
        {
            try
            {

                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM UserGroup Where (UserGroup_Id=N'" + Q(Id2) + "' and UserGroup_LabCode='" + Q(LabCode2) + "')");
                command[1] = BLUser.EventCommand(eventname, OnlineUser);
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (@com,0,0,'','','i')");
                command[2].Parameters.AddWithValue("com", command[0].CommandText);
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Writes the Event row first, then returns every UserGroup row across all lab codes; any
        /// exception gives null.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                DLSQLC.DLSQLC.ExecuteSql("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + eventname + "', N'" +
                Q(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserGroup");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same query without the Event row, so GetNextCode can list ids without logging.
        /// </summary>
        DataSet GetAllList( )
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserGroup");
            }
            catch
            {
                return null;
            }
        }
        public DataSet GetKhastList(string OnlineUser, string Id2, string LabCode2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();
                DLSQLC.DLSQLC.ExecuteSql("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" +
                Q(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserGroup Where (UserGroup_Id=N'" + Q(Id2) + "' and UserGroup_LabCode='" + Q(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        DataSet GetKhastList(string Id2, string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserGroup Where (UserGroup_Id=N'" + Q(Id2) + "' and UserGroup_LabCode='" + Q(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// One more than the largest first-column value, or "0" for an empty table. Ids 3, 7, 5
        /// give 8. Every first-column value must parse as Int64, and a null DataSet from GetAllList
        /// also throws.
        /// </summary>
        public string GetNextCode()
        {
            DataSet dt = this.GetAllList();
            long max = 0;
            for (int i = 0; i < dt.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }
        /// <summary>
        /// True only when exactly one row matches Id2 and LabCode2; none, several or a failed query
        /// give false.
        /// </summary>
        public bool IsUserGroup(string Id2, string LabCode2)
        {
            try
            {
                if (GetKhastList(Id2, LabCode2).Tables[0].Rows.Count == 1)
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

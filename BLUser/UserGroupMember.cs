/*
 * Adds, edits, deletes and lists UserGroupMember rows that link a PCode to a group id within a lab
 * code, following the UserGroup pattern. Each write puts the membership statement (values embedded
 * as quote-doubled literals), a BLUser.EventCommand row and an EventLog row holding that
 * statement's SQL text into command, then sends all three in one ExecuteSql call. The public read
 * overloads log an Event row through their own ExecuteSql call first. The private ones back
 * GetNextCode and IsUserGroupMember.
 */
using System;
using System.Data;
using System.Data.SqlClient;
namespace BLUser
{
    public class UserGroupMember
    {
        SqlCommand[] command = null;
        string eventname = "";
        public UserGroupMember()
        {
            eventname = "";

        }
        /// <summary>
        /// Doubles single quotes and keeps null as null; concatenating a null adds nothing, so it
        /// is stored as ''.
        /// </summary>
        private static string Q(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// All three values are stored as plain '' literals, without the N prefix.
        /// </summary>
        public bool Insert(string OnlineUser, string PCode, string LabCode, string GroupId)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + PCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO UserGroupMember (UserGroupMember_PCode,UserGroupMember_LabCode,UserGroupMember_GroupId) "
                + "VALUES ('" + Q(PCode) + "','" + Q(LabCode) + "','" + Q(GroupId) + "')");
                command[1] = BLUser.EventCommand(eventname, OnlineUser);
                // The EventLog text is read from command[0], so the membership statement has to
                // exist before this row is built.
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
        /// Parameter order differs between the new values (PCode, LabCode, GroupId) and the old key
        /// (GroupId2, LabCode2, PCode2), so callers must match positions exactly.
        /// </summary>
        public bool Update(string OnlineUser, string PCode, string LabCode, string GroupId, string GroupId2, string LabCode2, string PCode2)
        {
            try
            {

                eventname = "ویرایش  به کد:" + PCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE UserGroupMember SET UserGroupMember_PCode='" + Q(PCode) + "',UserGroupMember_LabCode='" + Q(LabCode) + "',UserGroupMember_GroupId='" + Q(GroupId) + "' "
               + "Where (UserGroupMember_GroupId='" + Q(GroupId2) + "' and UserGroupMember_LabCode='" + Q(LabCode2) + "' and UserGroupMember_PCode='" + Q(PCode2) + "')");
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
        /// Key order GroupId2, LabCode2, PCode2 is the same as Update's old-value arguments.
        /// </summary>
        public bool Delete(string OnlineUser, string GroupId2, string LabCode2, string PCode2)
        {
            try
            {

                eventname = "حذف  به کد:" + PCode2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM UserGroupMember Where (UserGroupMember_GroupId='" + Q(GroupId2) + "' and UserGroupMember_LabCode='" + Q(LabCode2) + "' and UserGroupMember_PCode='" + Q(PCode2) + "')");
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
        /// Writes the Event row, then returns every membership row across all groups and labs; any
        /// exception gives null.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                DLSQLC.DLSQLC.ExecuteSql("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + eventname + "', N'" +
                OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserGroupMember");
            }
            catch
            {
                return null;
            }
        }
        DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserGroupMember");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Logs an Event row, then returns the membership rows matching all three keys, or null if
        /// anything throws.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string GroupId2, string LabCode2, string PCode2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + PCode2.ToString();
                DLSQLC.DLSQLC.ExecuteSql("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" +
                Q(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserGroupMember Where (UserGroupMember_GroupId='" + Q(GroupId2) + "' and UserGroupMember_LabCode='" + Q(LabCode2) + "' and UserGroupMember_PCode='" + Q(PCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        DataSet GetKhastList(string GroupId2, string LabCode2, string PCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserGroupMember Where (UserGroupMember_GroupId='" + Q(GroupId2) + "' and UserGroupMember_LabCode='" + Q(LabCode2) + "' and UserGroupMember_PCode='" + Q(PCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same max-plus-one rule over the first column of UserGroupMember: values 10 and 2 give
        /// 11, and an empty table gives "0". A non-numeric or empty value makes Convert.ToInt64
        /// throw FormatException.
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
        /// True only when exactly one row matches all three keys; none, several or a failed query
        /// give false.
        /// </summary>
        public bool IsUserGroupMember(string GroupId2, string LabCode2, string PCode2)
        {
            try
            {
                if (GetKhastList(GroupId2, LabCode2, PCode2).Tables[0].Rows.Count == 1)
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

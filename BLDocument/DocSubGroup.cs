/*
 * Manages rows of the docSubGroup table, each keyed by DocSubGroup_ID and tied to a parent group
 * id and a name. Insert, Update and Delete each build three commands: the data change, an Event
 * row with the user and local date and time, and an EventLog row. The EventLog row holds the table
 * name, a doubly quoted WHERE text on the id and a code 'i', 'u' or 'd'. The array is sent in one
 * DLSQLC.DLSQLC.ExecuteSql call. Read methods return DataSets from sqlselect, or null on an
 * exception. These include lookups by group and by name within a group, plus a query on the
 * docType table filtered by sub group.
 */
using System;

namespace BLDocument
{
    public class DocSubGroup
    {
        /// <summary>
        /// Holds the three commands of the current write, rebuilt as a new array each call.
        /// </summary>
        private System.Data.SqlClient.SqlCommand[] command;
        /// <summary>
        /// Set by each write method just before the Event insert reads it.
        /// </summary>
        private string eventname = "";
        public DocSubGroup()
        {
            eventname = "";
        }
        /// <summary>
        /// Doubles single quotes, for example x'y becomes x''y; null stays null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Quotes twice because the id sits in a WHERE text that is itself stored as a literal, so
        /// the stored text is a valid quoted key again.
        /// </summary>
        private static string SqlKey(string value)
        {
            return SqlText(SqlText(value));
        }
        public bool Insert(string OnlineUser, string ID, string GroupId, string Name)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + ID.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO docSubGroup (DocSubGroup_ID,DocSubGroup_GroupId,DocSubGroup_Name) VALUES ('" + SqlText(ID) + "','" + SqlText(GroupId) + "',N'" + SqlText(Name) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docSubGroup',' Where (DocSubGroup_ID=N''" + SqlKey(ID) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// ID2 finds the existing row and ID replaces it. The event text uses ID2, but the EventLog
        /// key uses the new ID.
        /// </summary>
        public bool Update(string OnlineUser, string ID, string GroupId, string Name, string ID2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + ID2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE docSubGroup SET DocSubGroup_ID='" + SqlText(ID) + "',DocSubGroup_GroupId='" + SqlText(GroupId) + "',DocSubGroup_Name=N'" + SqlText(Name) + "' Where (DocSubGroup_ID='" + SqlText(ID2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docSubGroup',' Where (DocSubGroup_ID=N''" + SqlKey(ID) + "'')','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes by id only; a null ID2 throws at ToString inside the try and yields false.
        /// </summary>
        public bool Delete(string OnlineUser, string ID2)
        {
            try
            {
                eventname = "حذف  به کد:" + ID2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM docSubGroup Where (DocSubGroup_ID='" + SqlText(ID2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docSubGroup',' Where (DocSubGroup_ID=N''" + SqlKey(ID2) + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        public System.Data.DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docSubGroup");
            }
            catch
            {
                return null;
            }
        }
        private System.Data.DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docSubGroup");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Unlike the group class, this single-row lookup is public and takes no user argument.
        /// </summary>
        public System.Data.DataSet GetKhastList(string ID2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docSubGroup Where (DocSubGroup_ID='" + SqlText(ID2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Name alone is not enough: the match also requires the group id, so the same name may
        /// exist under different groups. The method returns the first matching id, or null when
        /// nothing matches or the query fails.
        /// </summary>
        public string GetCodeByName(string Name,string GroupId)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT DocSubGroup_ID FROM docSubGroup Where (DocSubGroup_Name=N'" + SqlText(Name) + "' and DocSubGroup_GroupId='" + SqlText(GroupId) + "')").Tables[0].Rows[0]["DocSubGroup_ID"].ToString();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns every sub group whose parent group id equals Group, or null on failure.
        /// </summary>
        public System.Data.DataSet GetKhastListByGroup(string Group)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docSubGroup Where (DocSubGroup_GroupID='" + SqlText(Group) + "')");
            }
            catch
            {
                return null;
            }
        }
        public System.Data.DataSet GetDocTypeListBySubGroup(string SubGroup)
        {
            try
            {
                // Reads docType rather than docSubGroup, returning only the id and description of
                // types linked to this sub group.
                return DLSQLC.DLSQLC.sqlselect("SELECT DocType_Id,DocType_Des FROM docType Where (DocType_SubGroupId='" + SqlText(SubGroup) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns one above the largest first-column value over all rows, for example 1, 5, 3 give
        /// "6". An empty table gives "0", and a failed query or non-numeric value throws here.
        /// </summary>
        public string GetNextCode()
        {
            System.Data.DataSet ds = GetAllList();
            long s = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (System.Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= s)
                {
                    s = System.Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return s.ToString();
        }
        public bool IsdocSubGroup(string ID2)
        {
            try
            {
                // Exactly one row must match. No row, duplicates or an exception all return false.
                if (GetKhastList(ID2).Tables[0].Rows.Count == 1)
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

/*
 * Manages rows of the docGroup table, each keyed by a single DocGroup_Id and holding a name and a
 * rate. Insert, Update and Delete each send three commands to DLSQLC.DLSQLC.ExecuteSql in one
 * call: the data change, an Event row with the user and the local date and time, and an EventLog
 * row. The EventLog row stores the table name, a doubly quoted WHERE text on the id and a code of
 * 'i', 'u' or 'd'. Reads go through DLSQLC.DLSQLC.sqlselect and return null on an exception.
 * GetNextCode and IsdocGroup build on the private queries, and GetCodeByName maps a name back to
 * its id.
 */
using System;

namespace BLDocument
{
    public class DocGroup
    {
        /// <summary>
        /// Replaced by a fresh three-element array in each write method before it is filled.
        /// </summary>
        private System.Data.SqlClient.SqlCommand[] command;
        /// <summary>
        /// Overwritten by each write and report method before use; the Event insert reads the value
        /// set in the same call.
        /// </summary>
        private string eventname = "";
        public DocGroup()
        {
            eventname = "";
        }
        /// <summary>
        /// Doubles single quotes for a quoted SQL literal, for example it's becomes it''s; null
        /// passes through as null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Applies the quote doubling twice because the id is nested in a WHERE text stored as a
        /// literal. For example, a'b becomes a''''b in the statement and is stored as a''b.
        /// </summary>
        private static string SqlKey(string value)
        {
            return SqlText(SqlText(value));
        }
        public bool Insert(string OnlineUser, string Id, string Name, string Rate)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                // Both name and rate are written as N-prefixed Unicode text literals, while the id
                // uses a plain literal.
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO docGroup (DocGroup_Id,DocGroup_Name,DocGroup_Rate) VALUES ('" + SqlText(Id) + "',N'" + SqlText(Name) + "',N'" + SqlText(Rate) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docGroup',' Where (DocGroup_Id=N''" + SqlKey(Id) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Id2 selects the existing row and Id is its new value. The event text and the EventLog
        /// key both use the new Id.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string Name, string Rate, string Id2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE docGroup SET DocGroup_Id='" + SqlText(Id) + "',DocGroup_Name=N'" + SqlText(Name) + "',DocGroup_Rate=N'" + SqlText(Rate) + "' Where (DocGroup_Id='" + SqlText(Id2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docGroup',' Where (DocGroup_Id=N''" + SqlKey(Id) + "'')','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// A null Id2 throws at Id2.ToString() inside the try, so nothing runs and the result is
        /// false.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM docGroup Where (DocGroup_Id='" + SqlText(Id2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docGroup',' Where (DocGroup_Id=N''" + SqlKey(Id2) + "'')','d')");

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

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docGroup");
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
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docGroup");
            }
            catch
            {
                return null;
            }
        }
        public System.Data.DataSet GetKhastList(string OnlineUser, string Id2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();

                // Matches on the id alone, so at most the rows sharing that id come back.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docGroup Where (DocGroup_Id='" + SqlText(Id2) + "')");
            }
            catch
            {
                return null;
            }
        }
        private System.Data.DataSet GetKhastList(string Id2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docGroup Where (DocGroup_Id='" + SqlText(Id2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the id of the first row whose name matches. When no row matches, Rows[0] throws
        /// and the result is null, the same as when the query fails.
        /// </summary>
        public string GetCodeByName(string Name)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT DocGroup_Id FROM docGroup Where (DocGroup_Name=N'" + SqlText(Name) + "')").Tables[0].Rows[0]["DocGroup_Id"].ToString();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Scans all rows instead of just one and returns one more than the largest first-column
        /// value, for example ids 2, 9, 4 give "10". An empty table gives "0", and a null DataSet
        /// or non-numeric id throws to the caller.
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
        /// <summary>
        /// True only for exactly one matching row; no match, duplicates or any exception give
        /// false.
        /// </summary>
        public bool IsdocGroup(string Id2)
        {
            try
            {
                if (GetKhastList(Id2).Tables[0].Rows.Count == 1)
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

/*
 * Adds, changes, deletes and reads rows of the docFile table through the static DLSQLC.DLSQLC
 * helpers, building each SQL statement as a string. Every write method fills a three-command array
 * in a fixed order: the docFile change, then an Event row with the user and the current local date
 * and time, then an EventLog row with the table name, a quoted WHERE text for the affected key and
 * a one-letter code. It passes the whole array to ExecuteSql in one call. A record is identified
 * by the id, sub id and lab code together. On an exception, read methods return null and write
 * methods return false.
 */
using System;

namespace BLDocument
{
    public class DocFile
    {
        /// <summary>
        /// Rebuilt as a new three-element array by each write method, so a call never reuses
        /// commands from an earlier call on the same instance.
        /// </summary>
        private System.Data.SqlClient.SqlCommand[] command;
        /// <summary>
        /// Instance state that each write method overwrites before building the Event insert, so
        /// the Event row always carries the text set in the same call.
        /// </summary>
        private string eventname = "";
        public DocFile()
        {
            eventname = "";
        }
        /// <summary>
        /// Doubles every single quote so the value can sit inside a single-quoted SQL literal, for
        /// example O'Neil becomes O''Neil. A null value stays null, and concatenating it adds
        /// nothing to the statement.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Quotes twice because the key is written inside a WHERE text that is itself a literal in
        /// the EventLog insert. For example, a'b becomes a''''b in the statement, the column stores
        /// a''b, and that stored text is a correct literal for a'b.
        /// </summary>
        private static string SqlKey(string value)
        {
            return SqlText(SqlText(value));
        }
        /// <summary>
        /// Calling Id.ToString() on a null Id throws inside the try, so the method returns false
        /// before any command is built.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string SubId, string LabCode, string Title, string SRCode)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO docFile (DocFile_Id, DocFile_SubId,DocFile_LabCode,DocFile_Title,DocFile_SRCode) VALUES ('" + SqlText(Id) + "','" + SqlText(SubId) + "','" + SqlText(LabCode) + "',N'" + SqlText(Title) + "','" + SqlText(SRCode) + "')");
                // The date and time come from DateTime.Now in the current culture's short formats,
                // so the stored text depends on the machine's regional settings.
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docFile',' Where (DocFile_Id=''" + SqlKey(Id) + "'' and DocFile_SubId=''" + SqlKey(SubId) + "'' and DocFile_LabCode=''" + SqlKey(LabCode) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Id2 and LabCode2 locate the existing row, while SubId is used both as a new value and as
        /// part of the match. This means a row's sub id cannot be changed here.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string SubId, string LabCode, string Title, string SRCode, string Id2, string LabCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE docFile SET DocFile_Id='" + SqlText(Id) + "', DocFile_SubId='" + SqlText(SubId) + "',DocFile_LabCode='" + SqlText(LabCode) + "',DocFile_Title=N'" + SqlText(Title) + "',DocFile_SRCode='" + SqlText(SRCode) + "' Where (DocFile_Id='" + SqlText(Id2) + "' and DocFile_SubId='" + SqlText(SubId) + "' and DocFile_LabCode='" + SqlText(LabCode2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The logged key uses the old Id2 and LabCode2 values, not the new ones written by
                // command 0.
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docFile',' Where (DocFile_Id=''" + SqlKey(Id2) + "'' and DocFile_SubId=''" + SqlKey(SubId) + "'' and DocFile_LabCode=''" + SqlKey(LabCode2) + "'')','u')");
                
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes the single row matching all three key parts, then logs it with code 'd'.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2, string SubId, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM docFile Where (DocFile_Id='" + SqlText(Id2) + "' and DocFile_SubId='" + SqlText(SubId) + "' and DocFile_LabCode='" + SqlText(LabCode2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'docFile',' Where (DocFile_Id=''" + SqlKey(Id2) + "'' and DocFile_SubId=''" + SqlKey(SubId) + "'' and DocFile_LabCode=''" + SqlKey(LabCode2) + "'')','d')");
                
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns every docFile row, or null if the select throws.
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docFile");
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
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docFile");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Fetches at most one row: the one that sorts first by DocFile_Id descending.
        /// </summary>
        private System.Data.DataSet GetAllListNext()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* FROM            docFile order by DocFile_Id desc");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Filters on all three key parts, so the result normally holds zero or one row.
        /// </summary>
        public System.Data.DataSet GetKhastList(string OnlineUser, string Id2, string SubId, string LabCode2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docFile Where (DocFile_Id='" + SqlText(Id2) + "' and DocFile_SubId='" + SqlText(SubId) + "' and DocFile_LabCode='" + SqlText(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        private System.Data.DataSet GetKhastList(string Id2, string SubId, string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM docFile Where (DocFile_Id='" + SqlText(Id2) + "' and DocFile_SubId='" + SqlText(SubId) + "' and DocFile_LabCode='" + SqlText(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the first column of the fetched row plus one, or "0" when the table is empty.
        /// Without a try block, a null DataSet or a non-numeric value throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            System.Data.DataSet ds = GetAllListNext();
            long s = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                // Keeps the running value one above the largest seen. For rows 3, 7, 5: s goes
                // 0→4→8, then 5 is below 8, so the result is "8".
                if (System.Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= s)
                {
                    s = System.Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return s.ToString();
        }
        public bool IsdocFile(string Id2, string SubId, string LabCode2)
        {
            try
            {
                // Only exactly one matching row counts as existing. Zero or several rows, or any
                // exception (including a null DataSet), give false.
                if (GetKhastList(Id2, SubId, LabCode2).Tables[0].Rows.Count == 1)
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

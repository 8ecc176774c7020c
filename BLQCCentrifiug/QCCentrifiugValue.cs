/*
 * Reads and writes rows of QCCentrifiugValue, keyed by Id, LabCode and QCBId; QCCentrifiug passes
 * its own record Id as QCBId. Each write builds three commands and passes them to
 * DLSQLC.DLSQLC.ExecuteSql: the change, an Event row, and an EventLog row whose key is a WHERE
 * clause with 'i', 'u' or 'd'. Writes return ExecuteSql's result, or false on an exception.
 * QCCentrifiug.Insert and Update clear a record's rows with the LabCode/QCBId Delete overload,
 * then call Insert once per new row. Lookups return DataSets, IsQCCentrifiugValue checks for one
 * exact match, and GetNextCode proposes the next numeric Id.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLQCCentrifiug
{
    public class QCCentrifiugValue
    {
        /// <summary>
        /// Command batch for the current write, replaced with a new three-element array on each
        /// write call.
        /// </summary>
        private SqlCommand[] command;

        /// <summary>
        /// Event text, set by each write method before command[1] is built from it.
        /// </summary>
        private string eventname = "";

        public QCCentrifiugValue()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles single quotes for use inside a T-SQL literal, e.g. 5'a becomes 5''a; null stays
        /// null and concatenates as an empty string.
        /// </summary>
        private static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Adds one value row. Type and Status are written as N'' literals, and the other fields as
        /// plain literals.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string QCBId, string LabCode, string Type, string Value1, string Value2, string Bias, string Status)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id;
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO QCCentrifiugValue (QCCentrifiugValue_Id,QCCentrifiugValue_QCBId,QCCentrifiugValue_LabCode,QCCentrifiugValue_Type,QCCentrifiugValue_Value1,QCCentrifiugValue_Value2,QCCentrifiugValue_Bias,QCCentrifiugValue_Status) VALUES ('" + Esc(Id) + "','" + Esc(QCBId) + "','" + Esc(LabCode) + "',N'" + Esc(Type) + "','" + Esc(Value1) + "','" + Esc(Value2) + "','" + Esc(Bias) + "',N'" + Esc(Status) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // The key fields are escaped twice because they sit inside a literal inside the
                // EventLog literal. A single quote in Id becomes four quotes in the SQL text and
                // two in the stored clause.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiugValue','Where (QCCentrifiugValue_Id=''" + Esc(Esc(Id)) + "'' and QCCentrifiugValue_LabCode=''" + Esc(Esc(LabCode)) + "'' and QCCentrifiugValue_QCBId=''" + Esc(Esc(QCBId)) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Id2, LabCode2 and QCBId2 find the row. Every column is overwritten, including the key
        /// columns, and the EventLog row records the old key.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string QCBId, string LabCode, string Type, string Value1, string Value2, string Bias, string Status, string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id;
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE QCCentrifiugValue SET QCCentrifiugValue_Id='" + Esc(Id) + "',QCCentrifiugValue_QCBId='" + Esc(QCBId) + "',QCCentrifiugValue_LabCode='" + Esc(LabCode) + "',QCCentrifiugValue_Type=N'" + Esc(Type) + "',QCCentrifiugValue_Value1='" + Esc(Value1) + "',QCCentrifiugValue_Value2='" + Esc(Value2) + "',QCCentrifiugValue_Bias='" + Esc(Bias) + "',QCCentrifiugValue_Status=N'" + Esc(Status) + "' Where (QCCentrifiugValue_Id='" + Esc(Id2) + "' and QCCentrifiugValue_LabCode='" + Esc(LabCode2) + "' and QCCentrifiugValue_QCBId='" + Esc(QCBId2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiugValue','Where (QCCentrifiugValue_Id=''" + Esc(Esc(Id2)) + "'' and QCCentrifiugValue_LabCode=''" + Esc(Esc(LabCode2)) + "'' and QCCentrifiugValue_QCBId=''" + Esc(Esc(QCBId2)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the one row that matches all three key fields.
        /// </summary>
        public bool Delete(string OnlineUser,string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2;
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCCentrifiugValue Where (QCCentrifiugValue_Id='" + Esc(Id2) + "' and QCCentrifiugValue_LabCode='" + Esc(LabCode2) + "' and QCCentrifiugValue_QCBId='" + Esc(QCBId2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiugValue','Where (QCCentrifiugValue_Id=''" + Esc(Esc(Id2)) + "'' and QCCentrifiugValue_LabCode=''" + Esc(Esc(LabCode2)) + "'' and QCCentrifiugValue_QCBId=''" + Esc(Esc(QCBId2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Deletes every value row of one parent record, matched by LabCode and QCBId regardless of
        /// Id. QCCentrifiug.Insert and Update use it before reinserting rows. The event text names
        /// QCBId2.
        /// </summary>
        public bool Delete(string OnlineUser, string LabCode2, string QCBId2)
        {
            try
            {
                eventname = "حذف  به کد:" + QCBId2;
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCCentrifiugValue Where (QCCentrifiugValue_LabCode='" + Esc(LabCode2) + "' and QCCentrifiugValue_QCBId='" + Esc(QCBId2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiugValue','Where (QCCentrifiugValue_LabCode=''" + Esc(Esc(LabCode2)) + "'' and QCCentrifiugValue_QCBId=''" + Esc(Esc(QCBId2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unfiltered read of the whole table; null on an exception.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiugValue");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Private copy of the same read, used by GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiugValue");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rows that match the full three-field key; IsQCCentrifiugValue uses it.
        /// </summary>
        public DataSet GetKhastList(string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiugValue Where (QCCentrifiugValue_Id='" + Esc(Id2) + "' and QCCentrifiugValue_LabCode='" + Esc(LabCode2) + "' and QCCentrifiugValue_QCBId='" + Esc(QCBId2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The arguments come as QCBId2 first, then LabCode2, unlike the three-field overload. It
        /// returns all value rows of one parent record.
        /// </summary>
        public DataSet GetKhastList(string QCBId2, string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiugValue Where (QCCentrifiugValue_LabCode='" + Esc(LabCode2) + "' and QCCentrifiugValue_QCBId='" + Esc(QCBId2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One more than the largest first-column value across the whole table, whatever the parent
        /// record. Values 2 and 6 give "7", and an empty table gives "0". Non-numeric data or a
        /// null DataSet throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            long nextcode = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >=  nextcode)
                {
                    nextcode = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return nextcode.ToString();
        }

        /// <summary>
        /// True only when exactly one row matches all three key fields; otherwise, or on an
        /// exception, false.
        /// </summary>
        public bool IsQCCentrifiugValue(string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                if (GetKhastList(Id2,LabCode2,QCBId2).Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}

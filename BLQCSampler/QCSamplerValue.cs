/*
 * Writes and reads QCSamplerValue rows keyed by Id, LabCode and QCBId, where QCSampler files its
 * rows under its own Id as QCBId. Each write sends three statements through DLSQLC.ExecuteSql in
 * one call. These are the change itself, an Event row with eventname, the user and the current
 * date and time, and an EventLog row storing the key as WHERE text with 'i', 'u' or 'd'.
 * QCSampler.Insert and QCSampler.Update call the LabCode-and-QCBId Delete and then Insert per
 * value inside their own transaction, so each value row adds its own Event and EventLog rows.
 * Reads return null and checks return false when anything throws; GetNextCode does not catch.
 */
using DLSQLC;
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLQCSampler
{
    public class QCSamplerValue
    {

        /// <summary>
        /// Replaced on every write; holds only the last call's statements.
        /// </summary>
        private SqlCommand[] command;
        string eventname = "";
        public QCSamplerValue()
        {
            eventname = "";
        }
        /// <summary>
        /// Sets only the key columns and the two values; the CV, Bias and status columns that
        /// Update writes are left out here. The event text is built from Id, the value's own code,
        /// not the sampler's.
        /// </summary>
        public bool Insert(string OnlineUser, string Id,string QCBId, string LabCode,string Value1,string Value2)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO QCSamplerValue (QCSamplerValue_Id,QCSamplerValue_QCBId,QCSamplerValue_LabCode,QCSamplerValue_Value1,QCSamplerValue_Value2) VALUES " +
                   "('" + SqlText.Escape(Id) + "','"+SqlText.Escape(QCBId)+"','" + SqlText.Escape(LabCode) + "','" + SqlText.Escape(Value1) + "','" + SqlText.Escape(Value2) + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
          "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // Each key part is escaped twice because it lands inside stored WHERE text that is
                // a literal within this statement. A QCBId of A'1 becomes A''''1 here and is
                // stored as 'A''1'.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                "        (0,0,'QCSamplerValue','Where (QCSamplerValue_Id=''" + SqlText.EscapeTwice(Id) + "'' and QCSamplerValue_LabCode=''" + SqlText.EscapeTwice(LabCode) + "'' and QCSamplerValue_QCBId=''" + SqlText.EscapeTwice(QCBId) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Matches the old row by Id2, LabCode2 and QCBId2 and may move it to a new key. The
        /// EventLog entry records the old key with 'u'.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string QCBId, string LabCode, string Value1, string Value2,string CV,string Bias,string CVStatus,string BiasStatus, string Id2, string LabCode2, string QCBId2)
        {
            try
            {  
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE QCSamplerValue SET QCSamplerValue_Id='" + SqlText.Escape(Id) + "',QCSamplerValue_QCBId='" + SqlText.Escape(QCBId) + "',QCSamplerValue_LabCode='" + SqlText.Escape(LabCode) + "',QCSamplerValue_Value1='" + SqlText.Escape(Value1) + "',QCSamplerValue_Value2='" + SqlText.Escape(Value2) + "',QCSamplerValue_CV='" + SqlText.Escape(CV) + "',QCSamplerValue_Bias='" + SqlText.Escape(Bias) + "',QCSamplerValue_CVStatus=N'" + SqlText.Escape(CVStatus) + "',QCSamplerValue_BiasStatus=N'" + SqlText.Escape(BiasStatus) + "' Where (QCSamplerValue_Id='" + SqlText.Escape(Id2) + "' and QCSamplerValue_LabCode='" + SqlText.Escape(LabCode2) + "' and QCSamplerValue_QCBId='" + SqlText.Escape(QCBId2) + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
          "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                "        (0,0,'QCSamplerValue','Where (QCSamplerValue_Id=''" + SqlText.EscapeTwice(Id2) + "'' and QCSamplerValue_LabCode=''" + SqlText.EscapeTwice(LabCode2) + "'' and QCSamplerValue_QCBId=''" + SqlText.EscapeTwice(QCBId2) + "'')','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes a single value row by its full three-part key.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCSamplerValue Where (QCSamplerValue_Id='" + SqlText.Escape(Id2) + "' and QCSamplerValue_LabCode='" + SqlText.Escape(LabCode2) + "' and QCSamplerValue_QCBId='" + SqlText.Escape(QCBId2) + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
          "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                "        (0,0,'QCSamplerValue','Where (QCSamplerValue_Id=''" + SqlText.EscapeTwice(Id2) + "'' and QCSamplerValue_LabCode=''" + SqlText.EscapeTwice(LabCode2) + "'' and QCSamplerValue_QCBId=''" + SqlText.EscapeTwice(QCBId2) + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes every value row of one sampler, matching only LabCode and QCBId. When nothing
        /// matches, the Event and EventLog rows are still sent with the empty delete. The event
        /// text is built from QCBId2.
        /// </summary>
        public bool Delete(string OnlineUser, string LabCode2, string QCBId2)
        {
            try
            {
                eventname = "حذف  به کد:" + QCBId2.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCSamplerValue Where (QCSamplerValue_LabCode='" + SqlText.Escape(LabCode2) + "' and QCSamplerValue_QCBId='" + SqlText.Escape(QCBId2) + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
          "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                "        (0,0,'QCSamplerValue','Where (QCSamplerValue_LabCode=''" + SqlText.EscapeTwice(LabCode2) + "'' and QCSamplerValue_QCBId=''" + SqlText.EscapeTwice(QCBId2) + "'')','d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns all value rows of every sampler and lab.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
    
               return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSamplerValue");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Unfiltered read used by GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {   
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSamplerValue");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the rows for one full key; IsQCSamplerValue counts them.
        /// </summary>
        public DataSet GetKhastList(string Id2, string LabCode2, string QCBId2)
        {
            try
            {
               
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSamplerValue Where (QCSamplerValue_Id='" + SqlText.Escape(Id2) + "' and QCSamplerValue_LabCode='" + SqlText.Escape(LabCode2) + "' and QCSamplerValue_QCBId='" + SqlText.Escape(QCBId2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Parameters come as QCBId2 then LabCode2, the reverse of the matching Delete overload;
        /// returns all value rows of one sampler.
        /// </summary>
        public DataSet GetKhastList( string QCBId2,  string LabCode2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSamplerValue Where (QCSamplerValue_LabCode='" + SqlText.Escape(LabCode2) + "' and QCSamplerValue_QCBId='" + SqlText.Escape(QCBId2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns one more than the largest first-column value over all value rows of every
        /// sampler, or "0" when there are none. For 2, 9, 9, i goes from 0 to 3, then 10, and the
        /// second 9 leaves it at 10, giving "10". A null DataSet or a value Convert.ToInt64 cannot
        /// parse throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            long i = 0;
            for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[j][0].ToString()) >= i)
                {
                    i = Convert.ToInt64(ds.Tables[0].Rows[j][0].ToString()) + 1;
                }
            }
            return i.ToString();
        }
        /// <summary>
        /// True only when exactly one row carries this key; none, duplicates or a failed read give
        /// false.
        /// </summary>
        public bool IsQCSamplerValue( string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                if (GetKhastList(Id2, LabCode2, QCBId2).Tables[0].Rows.Count == 1)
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

/*
 * Keeps one QCSamplerSetting row per lab holding its CV and Bias. Update and the public GetAllList
 * first check through IsQCSamplerSetting that exactly one row exists for the lab. If not,
 * DeleteLab clears whatever is there and Insert writes a fresh row with Bias "5"; only then is the
 * row updated or read. Insert and Update log an Event and an EventLog row alongside the change,
 * while Delete and DeleteLab send only the delete. eventname is shared by these calls, and Insert
 * sets no text of its own, so its Event row takes whatever the last method on this instance left.
 */
using DLSQLC;
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLQCSampler
{
    public class QCSamplerSetting
    {

        private SqlCommand[] command;
        string eventname = "";
        public QCSamplerSetting()
        {
            eventname = "";
        }
        /// <summary>
        /// Writes only LabCode and Bias; CV is left to the table's handling of an omitted column,
        /// and Update fills it.
        /// </summary>
        public bool Insert(string OnlineUser,string LabCode, string Bias)
        {
            try
            {
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO QCSamplerSetting (QCSamplerSetting_LabCode,QCSamplerSetting_Bias) VALUES " +
                   "('" + SqlText.Escape(LabCode) + "',N'" + SqlText.Escape(Bias) + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
          "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // The lab code is escaped twice because it sits inside stored WHERE text that is
                // itself a string literal; 'i' marks an insert.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                "        (0,0,'QCSamplerSetting','where QCSamplerSetting_LabCode=N''" + SqlText.EscapeTwice(LabCode) + "''','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// With two rows for lab L1, IsQCSamplerSetting gives false, DeleteLab removes both, Insert
        /// adds one with Bias "5", and the UPDATE below then sets CV and Bias on that single row.
        /// With no row, the same steps create it.
        /// </summary>
        public bool Update(string OnlineUser, string LabCode, string CV, string Bias)
        {
            try
            {
                eventname = "ویرایش  تنظیمات QCSampler";
                if(!IsQCSamplerSetting(LabCode))
                {
                    if(!   DeleteLab(LabCode))
                    {
                        return false;
                    }
                    if(!   Insert( OnlineUser,LabCode,  "5"))
                    {
                        return false;
                    }
                }
                // Runs after the repair, so the WHERE clause matches the lab's one row.
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE QCSamplerSetting SET QCSamplerSetting_CV='" + SqlText.Escape(CV) + "', QCSamplerSetting_Bias='" + SqlText.Escape(Bias) + "' where QCSamplerSetting_LabCode=N'" + SqlText.Escape(LabCode) + "'");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
          "        (N'" + SqlText.Escape(eventname) + "', N'" + SqlText.Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                "        (0,0,'QCSamplerSetting','where QCSamplerSetting_LabCode=N''" + SqlText.EscapeTwice(LabCode) + "''','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Empties the whole table for every lab and writes no Event or EventLog row.
        /// </summary>
        public bool Delete()
        {
            try
            {
                eventname = "حذف  تنظیمات QCSampler";

                command = new SqlCommand[1];
                command[0] = new SqlCommand("DELETE  FROM QCSamplerSetting");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes every row for the lab, duplicates included.
        /// </summary>
        private bool DeleteLab(string LabCode)
        {
            try
            {
                eventname = "حذف  تنظیمات QCSampler";

                command = new SqlCommand[1];
                command[0] = new SqlCommand("DELETE  FROM QCSamplerSetting where QCSamplerSetting_LabCode=N'" + SqlText.Escape(LabCode) + "'");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the lab's row, creating it first when it is missing or duplicated; gives null if
        /// that repair or the query fails.
        /// </summary>
        public DataSet GetAllList(string OnlineUser,string LabCode)
        {
            try
            {
                if (!IsQCSamplerSetting(LabCode))
                {
                    if (!DeleteLab(LabCode))
                    {
                        return null;
                    }
                    if (!Insert(OnlineUser, LabCode, "5"))
                    {
                        return null;
                    }
                }
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSamplerSetting where QCSamplerSetting_LabCode=N'" + SqlText.Escape(LabCode) + "'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Plain read with no repair step; IsQCSamplerSetting uses this one.
        /// </summary>
        private DataSet GetAllList(string LabCode)
        {
            try
            {
                
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSamplerSetting where QCSamplerSetting_LabCode=N'" + SqlText.Escape(LabCode) + "'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// True only for exactly one row; none, several, or a failed read give false, which is what
        /// starts the repair in its callers.
        /// </summary>
        public bool IsQCSamplerSetting(string LabCode)
        {
            try
            {
                if (GetAllList(LabCode).Tables[0].Rows.Count == 1)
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

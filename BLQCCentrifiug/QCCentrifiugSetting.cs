/*
 * Keeps one settings row per LabCode in QCCentrifiugSetting, holding DorBias, TimeBias and
 * TempBias. Update and the public GetAllList first check that the lab has exactly one row. If it
 * does not, they delete the lab's rows and insert the defaults 5, 10 and 2, so the update or read
 * that follows works on a single row. Insert and Update send three commands to
 * DLSQLC.DLSQLC.ExecuteSql, logging Event and EventLog rows with 'i' or 'u'. The delete methods
 * send only the DELETE.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLQCCentrifiug
{
    public class QCCentrifiugSetting
    {
        /// <summary>
        /// Command batch for the current write, replaced with a new array on each call.
        /// </summary>
        private SqlCommand[] command;

        /// <summary>
        /// Event text shared by all methods of the instance. Insert does not set it, so its Event
        /// row carries whatever text the field holds at that moment (empty on a new instance).
        /// </summary>
        private string eventname = "";

        public QCCentrifiugSetting()
        {
            eventname = "";
        }

        /// <summary>
        /// Values are concatenated as given, with no quote doubling. LabCode also goes into the
        /// EventLog key as an N''...'' literal, which is stored as N'...'.
        /// </summary>
        public bool Insert(string OnlineUser, string LabCode, string DorBias, string TimeBias, string TempBias)
        {
            try
            {
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO QCCentrifiugSetting (QCCentrifiugSetting_LabCode,QCCentrifiugSetting_DorBias,QCCentrifiugSetting_TimeBias,QCCentrifiugSetting_TempBias) VALUES ('" + LabCode + "',N'" + DorBias + "',N'" + TimeBias + "',N'" + TempBias + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiugSetting','where QCCentrifiugSetting_LabCode=N''" + LabCode + "''','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        public bool Update(string OnlineUser, string LabCode, string DorBias, string TimeBias, string TempBias)
        {
            try
            {
                eventname = "ویرایش  تنظیمات QCCentrifiug";
                // Self-repair step. A lab with no row loses nothing to DeleteLab, gets 5/10/2 from
                // Insert, and then has those defaults overwritten by the caller's values below. A
                // lab with two rows has both removed and replaced by one.
                if (!IsQCCentrifiugSetting(LabCode))
                {
                    if (!DeleteLab(LabCode))
                    {
                        return false;
                    }
                    if (!Insert(OnlineUser, LabCode, "5", "10", "2"))
                    {
                        return false;
                    }
                }
                command = new SqlCommand[3];
                // The new values and the key are bound as parameters through AddWithValue, each as
                // a string, rather than built into the SQL text.
                command[0] = new SqlCommand("UPDATE QCCentrifiugSetting SET QCCentrifiugSetting_DorBias=@DorBias,QCCentrifiugSetting_TimeBias=@TimeBias,QCCentrifiugSetting_TempBias=@TempBias where QCCentrifiugSetting_LabCode=@LabCode");
                command[0].Parameters.AddWithValue("@DorBias", DorBias);
                command[0].Parameters.AddWithValue("@TimeBias", TimeBias);
                command[0].Parameters.AddWithValue("@TempBias", TempBias);
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + eventname + "', N'" + OnlineUser + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiugSetting','where QCCentrifiugSetting_LabCode=N''" + LabCode + "''','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes every settings row of one lab without Event or EventLog rows. Only the
        /// self-repair paths call it.
        /// </summary>
        private bool DeleteLab(string LabCode)
        {
            try
            {
                eventname = "حذف  تنظیمات QCCentrifiug";
                command = new SqlCommand[1];
                command[0] = new SqlCommand("DELETE  FROM QCCentrifiugSetting where QCCentrifiugSetting_LabCode=@LabCode");
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the settings of every lab, not just one, and writes no log rows.
        /// </summary>
        public bool Delete()
        {
            try
            {
                eventname = "حذف  تنظیمات QCCentrifiug";
                command = new SqlCommand[1];
                command[0] = new SqlCommand("DELETE  FROM QCCentrifiugSetting");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the lab's settings row, creating the default row first if needed. Returns null
        /// if that repair or the query fails.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string LabCode)
        {
            try
            {
                if (!IsQCCentrifiugSetting(LabCode))
                {
                    if (!DeleteLab(LabCode))
                    {
                        return null;
                    }
                    if (!Insert(OnlineUser, LabCode, "5", "10", "2"))
                    {
                        return null;
                    }
                }
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiugSetting where QCCentrifiugSetting_LabCode=N'" + LabCode + "'");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Plain read with no repair, so IsQCCentrifiugSetting can see the real row count.
        /// </summary>
        private DataSet GetAllList(string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiugSetting where QCCentrifiugSetting_LabCode=N'" + LabCode + "'");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only when exactly one row exists for the lab; zero rows, several rows or an error
        /// give false.
        /// </summary>
        public bool IsQCCentrifiugSetting(string LabCode)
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

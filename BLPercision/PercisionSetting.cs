/*
 * Keeps one settings row per lab in PercisionSetting, holding a row count and a dash-separated
 * test list. Update and the public GetAllList first check the lab through PercisionSettingState.
 * When the lab does not have exactly one row, they delete whatever rows it has and insert a
 * default row with count 10 and the tests WBC-RBC-Hb-MCV-Plt, so each then works on a single row.
 * Writes go through DLSQLC.DLSQLC.ExecuteSql with Event and EventLog rows, except the two delete
 * methods, which send only the DELETE.
 */
using System;
using System.Data.SqlClient;
namespace BLPercision
{
    public class PercisionSetting
    {
        SqlCommand[] command;
        /// <summary>
        /// Insert never sets this, so its Event row carries whatever an earlier call left behind.
        /// That is empty on a new object, or the update text when Update calls Insert.
        /// </summary>
        string eventname = "";
        public PercisionSetting()
        {
            eventname = "";
        }

        private static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Adds a row without checking for an existing one. Update and GetAllList call it only
        /// after DeleteLab has cleared the lab.
        /// </summary>
        public bool Insert(string OnlineUser, string LabCode, string RowCount, string Test)
        {
            try 
            {
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO PercisionSetting (PercisionSetting_LabCode,PercisionSetting_RowCount,PercisionSetting_Test) VALUES ('" + Escape(LabCode) + "',N'" + Escape(RowCount) + "',N'" + Escape(Test) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'PercisionSetting','where PercisionSetting_LabCode=N''" + Escape(Escape(LabCode)) + "''','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns false when the state query fails. Otherwise the lab has exactly one row before
        /// the UPDATE runs, so the update changes that row only. For example, a lab with no row
        /// first gets the default row and then the given RowCount and Test.
        /// </summary>
        public bool Update(string OnlineUser, string LabCode, string RowCount, string Test)
        {
            try
            {
                eventname = "ویرایش  تنظیمات TBRittin:";
                bool? exists = PercisionSettingState(LabCode);
                if (exists == null)
                {
                    return false;
                }
                if (!exists.Value)
                {
                    if (!DeleteLab(LabCode) )
                    {
                        return false;
                    }
                    if (!Insert(OnlineUser, LabCode, "10", "WBC-RBC-Hb-MCV-Plt" ))
                    {
                        return false;
                    }
                }
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE PercisionSetting SET PercisionSetting_RowCount='" + Escape(RowCount) + "',PercisionSetting_Test=N'" + Escape(Test) + "' where PercisionSetting_LabCode=N'" + Escape(LabCode) + "'");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'PercisionSetting','where PercisionSetting_LabCode=N''" + Escape(Escape(LabCode)) + "''','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Clears the settings of every lab at once and writes no Event or EventLog row.
        /// </summary>
        public bool Delete()
        {
            try
            {
                eventname = "حذف  تنظیمات TBRittin:";
                command = new SqlCommand[1];
                command[0] = new SqlCommand("DELETE  FROM PercisionSetting");
                
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Makes sure the lab has exactly one row, the default if needed, before selecting it.
        /// Returns null when the state check, the delete or the insert fails.
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser,string LabCode)
        {
            try
            {
                bool? exists = PercisionSettingState(LabCode);
                if (exists == null)
                {
                    return null;
                }
                if (!exists.Value)
                {
                    if (!DeleteLab(LabCode))
                    {
                        return null;
                    }
                    if (!Insert(OnlineUser, LabCode, "10", "WBC-RBC-Hb-MCV-Plt"))
                    {
                        return null;
                    }
                }
                eventname = "گزارش گیری کل از :";
                return (DLSQLC.DLSQLC.sqlselect("SELECT * FROM PercisionSetting where PercisionSetting_LabCode=N'"+Escape(LabCode)+"'"));
            }
            catch
            {
                return null;
            }
        }
        private bool DeleteLab(string LabCode)
        {
            try
            {
                eventname = "حذف  تنظیمات TBRittin:";
                command = new SqlCommand[1];
                command[0] = new SqlCommand("DELETE  FROM PercisionSetting where PercisionSetting_LabCode=N'" + Escape(LabCode) + "'");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns null when the query failed or returned no table, true for exactly one row, and
        /// false for zero or several rows. Callers treat false as the signal to rebuild the row.
        /// </summary>
        private bool? PercisionSettingState(string LabCode)
        {
            System.Data.DataSet ds = GetAllList(LabCode);
            if (ds == null || ds.Tables.Count == 0)
            {
                return null;
            }
            return ds.Tables[0].Rows.Count == 1;
        }
        /// <summary>
        /// A plain lookup that creates no default row, used by the state check and by
        /// IsPercisionSetting.
        /// </summary>
        private System.Data.DataSet GetAllList(string LabCode)// به صورت محلی
        {
            try
            {
                return (DLSQLC.DLSQLC.sqlselect("SELECT * FROM PercisionSetting where PercisionSetting_LabCode=N'"+Escape(LabCode)+"'"));
            }
            catch
            {
                return null;
            }
        }

        /*اطمینان از وجود محتوای تنظیمات 
         * ورودیها
         * آزمایشگاه
         * خروجیها
         *      صحیح یا یا غلط
         */
        public bool IsPercisionSetting(string LabCode)
        {
            // Calls the one-argument GetAllList, so no default row is created. Zero or several
            // rows give false, and so does a null DataSet, which throws into the catch.
            try
            {
                if (GetAllList(LabCode).Tables[0].Rows.Count == 1)
                {
                    return (true);
                }
                return (false);
            }
            catch
            {
                return (false);
            }

        }
    }
}

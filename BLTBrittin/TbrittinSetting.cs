/*
 * Keeps one settings row per lab in tbrittinSetting and supplies the AddParam and Quote helpers
 * that TBrittin imports. Writes build Event and EventLog commands beside the data change and pass
 * them to DLSQLC's ExecuteSql, reusing the instance's command and eventname fields. Update and the
 * public GetAllList first check that the lab has exactly one row. If it does not, they delete the
 * lab's rows and insert a fixed default row, so the read or update that follows works on a single
 * row.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;

namespace BLTBrittin
{
    public class TbrittinSetting
    {
        private SqlCommand[] command;
        private string eventname = "";

        public TbrittinSetting()
        {
            eventname = "";
        }
        /// <summary>
        /// Binds a string parameter, sending null as an empty string.
        /// </summary>
        internal static void AddParam(SqlCommand cmd, string name, string value)
        {
            cmd.Parameters.AddWithValue(name, value ?? "");
        }
        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal; null becomes
        /// empty. Callers apply it twice when that literal is itself inside another literal, as in
        /// EventLog keys.
        /// </summary>
        internal static string Quote(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        /// <summary>
        /// The MaxValue argument is stored in TBRittinSetting_InputOrder. The Event row uses
        /// whatever eventname was last set, which is empty on a new instance.
        /// </summary>
        public bool Insert(string OnlineUser, string LabCode, string RowCount, string Test, string MinValue, string MaxValue)
        {
            try
            {
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO tbrittinSetting (TBRittinSetting_LabCode,TBRittinSetting_RowCount,TBRittinSetting_Test" +
                    ",TBRittinSetting_MinValue,TBRittinSetting_InputOrder) " +
                    "VALUES (@LabCode,@RowCount,@Test,@MinValue,@MaxValue)");
                AddParam(command[0], "@LabCode", LabCode);
                AddParam(command[0], "@RowCount", RowCount);
                AddParam(command[0], "@Test", Test);
                AddParam(command[0], "@MinValue", MinValue);
                AddParam(command[0], "@MaxValue", MaxValue);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddParam(command[1], "@EventName", eventname);
                AddParam(command[1], "@EventUser", OnlineUser);
                AddParam(command[1], "@EventDate", DateTime.Now.ToShortDateString());
                AddParam(command[1], "@EventTime", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittinSetting','where TBRittinSetting_LabCode=N''" + Quote(Quote(LabCode)) + "''','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Repairs the lab first: zero or several rows are replaced by one default row, so the
        /// UPDATE below has a single row to change. Either repair step failing returns false before
        /// any update.
        /// </summary>
        public bool Update(string OnlineUser, string LabCode, string RowCount, string Test, string MinValue, string MaxValue)
        {
            try
            {
                eventname = "ویرایش  تنظیمات TBRittin:";
                if (!IstbrittinSetting(LabCode))
                {
                    if (!DeleteLab(LabCode))
                        return false;
                    if (!Insert(OnlineUser, LabCode, "5", "WBC-RBC-Hb-MCV-Plt", "2.78", "0"))
                        return false;
                }
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE tbrittinSetting SET TBRittinSetting_RowCount=@RowCount,TBRittinSetting_Test=@Test" +
                    ",TBRittinSetting_MinValue=@MinValue,TBRittinSetting_InputOrder=@MaxValue " +
                    "where TBRittinSetting_LabCode=@LabCode");
                AddParam(command[0], "@LabCode", LabCode);
                AddParam(command[0], "@RowCount", RowCount);
                AddParam(command[0], "@Test", Test);
                AddParam(command[0], "@MinValue", MinValue);
                AddParam(command[0], "@MaxValue", MaxValue);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) " +
                    "VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddParam(command[1], "@EventName", eventname);
                AddParam(command[1], "@EventUser", OnlineUser);
                AddParam(command[1], "@EventDate", DateTime.Now.ToShortDateString());
                AddParam(command[1], "@EventTime", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                    "VALUES        (0,0,'tbrittinSetting','where TBRittinSetting_LabCode=N''" + Quote(Quote(LabCode)) + "''','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes the settings of every lab and writes no Event or EventLog row.
        /// </summary>
        public bool Delete()
        {
            try
            {
                eventname = "حذف  تنظیمات TBRittin:";
                command = new SqlCommand[1];
                command[0] = new SqlCommand("DELETE  FROM tbrittinSetting");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Clears one lab's rows without logging. It runs before the default row is inserted.
        /// </summary>
        private bool DeleteLab(string LabCode)
        {
            try
            {
                eventname = "حذف  تنظیمات TBRittin:";
                command = new SqlCommand[1];
                command[0] = new SqlCommand("DELETE  FROM tbrittinSetting where TBRittinSetting_LabCode=@LabCode");
                AddParam(command[0], "@LabCode", LabCode);
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the lab's settings, creating the default row first when the lab lacks exactly
        /// one. Returns null if that repair fails.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string LabCode)
        {
            try
            {
                if (!IstbrittinSetting(LabCode))
                {
                    if (!DeleteLab(LabCode))
                        return null;
                    if (!Insert(OnlineUser, LabCode, "5", "WBC-RBC-Hb-MCV-Plt", "2.78", "0"))
                        return null;
                }
                eventname = "گزارش گیری کل از :";
                // Quote is applied only once here because the value sits directly in the executed
                // literal.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM tbrittinSetting where TBRittinSetting_LabCode=N'" + Quote(LabCode) + "'");
            }
            catch
            {
                return null;
            }
        }
        private DataSet GetAllList(string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM tbrittinSetting where TBRittinSetting_LabCode=N'" + Quote(LabCode) + "'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns true only for exactly one row. No rows, several rows or a failed query give
        /// false, which triggers the default-row repair in Update and GetAllList.
        /// </summary>
        public bool IstbrittinSetting(string LabCode)
        {
            try
            {
                if (GetAllList(LabCode).Tables[0].Rows.Count == 1)
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}

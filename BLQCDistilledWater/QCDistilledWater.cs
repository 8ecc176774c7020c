/*
 * Builds raw SQL text for a QCDistilledWater table keyed by the pair Id plus LabCode, and runs it
 * through DLSQLC. Insert, Update and Delete each build three commands: the data change, an Event
 * row with the user and current date and time, and an EventLog row that stores the key as
 * WHERE-clause text plus a letter naming the action. All three are handed together to
 * DLSQLC.ExecuteSql. The read methods return a DataSet or null. GetNextCode and IsQCDistilledWater
 * rely on the private parameterless readers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;
namespace BLQCDistilledWater
{
    public class QCDistilledWater
    {
        /// <summary>
        /// Rebuilt as a new three-element array by each write method before it runs.
        /// </summary>
        SqlCommand[] command;
        private string eventname = "";

        public QCDistilledWater()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside an N'...' literal; for example O'B
        /// becomes O''B. Null stays null.
        /// </summary>
        private static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Quadruples quotes because the key sits inside a literal that is itself inside the
        /// EventColumnKey literal. For example O'B becomes O''''B, so the column stores O''B, which
        /// is the escaped form the stored WHERE text needs.
        /// </summary>
        private static string EscKey(string value)
        {
            return value == null ? null : value.Replace("'", "''''");
        }

        /// <summary>
        /// Any exception, including a null Id reaching ToString, is caught and reported as false.
        /// </summary>
        public bool Insert(string OnlineUser,string Id , string LabCode , string InsCode , string Date , string TDS , string TdsUnit , string Conductivity , string ConductivityUnit , string SilverNitrate)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO QCDistilledWater (QCDistilledWater_Id,QCDistilledWater_LabCode,QCDistilledWater_InsCode,QCDistilledWater_Date,QCDistilledWater_TDS,QCDistilledWater_TdsUnit,QCDistilledWater_Conductivity,QCDistilledWater_ConductivityUnit,QCDistilledWater_SilverNitrate) VALUES (N'" + Esc(Id) + "',N'" + Esc(LabCode) + "',N'" + Esc(InsCode) + "',N'" + Esc(Date) + "',N'" + Esc(TDS) + "',N'" + Esc(TdsUnit) + "',N'" + Esc(Conductivity) + "',N'" + Esc(ConductivityUnit) + "',N'" + Esc(SilverNitrate) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) +  "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // EventType and EventStatus are 0, the key is taken from the new row, and the
                // action letter is i.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCDistilledWater',' Where (QCDistilledWater_Id=N''" + EscKey(Id) + "'' and QCDistilledWater_LabCode=N''" + EscKey(LabCode) + "'')','i')");
                return (DLSQLC.DLSQLC.ExecuteSql(command));
            }
            catch { return false; }
        }

        /// <summary>
        /// Id and LabCode are the new values, and Id2 and LabCode2 select the existing row, so the
        /// key itself can be changed.
        /// </summary>
        public bool Update(string OnlineUser,string Id , string LabCode , string InsCode , string Date , string TDS , string TdsUnit , string Conductivity , string ConductivityUnit , string SilverNitrate , string Id2 , string LabCode2 )
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE QCDistilledWater SET QCDistilledWater_Id=N'" + Esc(Id) + "',QCDistilledWater_LabCode=N'" + Esc(LabCode) + "',QCDistilledWater_InsCode=N'" + Esc(InsCode) + "',QCDistilledWater_Date=N'" + Esc(Date) + "',QCDistilledWater_TDS=N'" + Esc(TDS) + "',QCDistilledWater_TdsUnit=N'" + Esc(TdsUnit) + "',QCDistilledWater_Conductivity=N'" + Esc(Conductivity) + "',QCDistilledWater_ConductivityUnit=N'" + Esc(ConductivityUnit) + "',QCDistilledWater_SilverNitrate=N'" + Esc(SilverNitrate) + "' Where (QCDistilledWater_Id=N'" + Esc(Id2) + "' and QCDistilledWater_LabCode=N'" + Esc(LabCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) +"', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // The log stores the old key (Id2, LabCode2), not the new one.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCDistilledWater',' Where (QCDistilledWater_Id=N''" + EscKey(Id2) + "'' and QCDistilledWater_LabCode=N''" + EscKey(LabCode2) + "'')','u')");
                return (DLSQLC.DLSQLC.ExecuteSql(command));
            }
            catch { return false; }
        }

        public bool Delete(string OnlineUser,  string Id2 , string LabCode2 )
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                // Removes only rows matching both key parts.
                command[0] = new SqlCommand("DELETE  FROM QCDistilledWater Where (QCDistilledWater_Id=N'" + Esc(Id2) + "' and QCDistilledWater_LabCode=N'" + Esc(LabCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCDistilledWater',' Where (QCDistilledWater_Id=N''" + EscKey(Id2) + "'' and QCDistilledWater_LabCode=N''" + EscKey(LabCode2) + "'')','d')");
                return (DLSQLC.DLSQLC.ExecuteSql(command));
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the whole table. Any failure gives null.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCDistilledWater");
            }
            catch { return null; }
        }

        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCDistilledWater");
            }
            catch { return null; }
        }

        /// <summary>
        /// Selects rows matching both Id2 and LabCode2. An empty table means no match.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string Id2 , string LabCode2 )
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCDistilledWater Where (QCDistilledWater_Id=N'" + Esc(Id2) + "' and QCDistilledWater_LabCode=N'" + Esc(LabCode2) + "')");
            }
            catch { return null; }
        }

        private DataSet GetKhastList(string Id2, string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCDistilledWater Where (QCDistilledWater_Id=N'" + Esc(Id2) + "' and QCDistilledWater_LabCode=N'" + Esc(LabCode2) + "')");
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the largest first-column value plus one. For first-column values 3, 7 and 5 it
        /// returns 8, and for an empty table it returns 0. With no try block here, a failed query
        /// or a non-numeric value reaches the caller as an exception.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            long nextcode = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                // Using >= instead of > also moves past a value equal to the current candidate,
                // keeping the result above every value seen.
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= nextcode)
                {
                    nextcode = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return nextcode.ToString();
        }

        public bool IsQCDistilledWater(string Id2, string LabCode2)
        {
            try
            {
                // Zero rows, more than one row, or a null DataSet from a failed query all end as
                // false.
                if (GetKhastList(Id2, LabCode2).Tables[0].Rows.Count == 1)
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

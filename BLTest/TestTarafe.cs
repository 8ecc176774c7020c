/*
 * Business-layer access to the TestTarafe table, where rows are keyed by a year string and carry
 * six professional/technical values for the state, charity and private categories. Insert, Update
 * and Delete each build three SqlCommands: the table change, an Event row and an EventLog row.
 * They hand the batch to DLSQLC.DLSQLC.ExecuteSql and turn any exception into false. The select
 * methods pass SQL text to DLSQLC.DLSQLC.sqlselect and return null on failure. GetNextCode and
 * IsTestTarafe rely on the private, unlogged overloads of GetAllList and GetKhastList.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;

namespace BLTest
{
    public class TestTarrafe
    {     
        /// <summary>
        /// Shared by Insert, Update and Delete, which each replace it with a new three-element
        /// batch before execution, so an instance should not run these calls concurrently.
        /// </summary>
        SqlCommand[] command;
        string eventname = "";
        public TestTarrafe()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles every apostrophe so the value can sit inside an N'...' literal, and maps null to
        /// an empty string; for example O'Neil becomes O''Neil.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds the audit row for a change; date and time come from the local clock as short
        /// strings, so their format follows the current culture.
        /// </summary>
        private static SqlCommand EventCommand(string eventName, string onlineUser)
        {
            SqlCommand cmd = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
            cmd.Parameters.Add("@EventName", SqlDbType.NVarChar).Value = eventName ?? "";
            cmd.Parameters.Add("@EventUser", SqlDbType.NVarChar).Value = onlineUser ?? "";
            cmd.Parameters.Add("@EventDate", SqlDbType.NVarChar).Value = System.DateTime.Now.ToShortDateString();
            cmd.Parameters.Add("@EventTime", SqlDbType.VarChar).Value = System.DateTime.Now.ToShortTimeString();
            return cmd;
        }

        /// <summary>
        /// The key column stores a ready-made WHERE clause naming the affected year, and the
        /// command index is the one-letter operation code "i", "u" or "d" passed by the callers.
        /// </summary>
        private static SqlCommand EventLogCommand(string year, string commandIndex)
        {
            SqlCommand cmd = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TestTarafe',@EventColumnKey,@EventCommandIndex)");
            cmd.Parameters.Add("@EventColumnKey", SqlDbType.VarChar).Value = " Where (TestTarafe_Year=N'" + SqlText(year) + "')";
            cmd.Parameters.Add("@EventCommandIndex", SqlDbType.VarChar).Value = commandIndex;
            return cmd;
        }

        public bool Insert(string OnlineUser, string Year, string StateProfessional, string StateTechnical, string CharityProfessional, string CharityTechnical, string PrivateProfessional, string PrivateTechnical)
        {
            try
            {

                // A null Year throws here, before any command is built, so the catch makes Insert
                // return false.
                eventname = "اضافه شدن  به کد :" + Year.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO TestTarafe (TestTarafe_Year,TestTarafe_StateProfessional,TestTarafe_StateTechnical,TestTarafe_CharityProfessional,TestTarafe_CharityTechnical,TestTarafe_PrivateProfessional,TestTarafe_PrivateTechnical) " +
                     "VALUES (@Year,@StateProfessional,@StateTechnical,@CharityProfessional,@CharityTechnical,@PrivateProfessional,@PrivateTechnical)");
                command[0].Parameters.Add("@Year", SqlDbType.NVarChar).Value = Year ?? "";
                command[0].Parameters.Add("@StateProfessional", SqlDbType.VarChar).Value = StateProfessional ?? "";
                command[0].Parameters.Add("@StateTechnical", SqlDbType.VarChar).Value = StateTechnical ?? "";
                command[0].Parameters.Add("@CharityProfessional", SqlDbType.VarChar).Value = CharityProfessional ?? "";
                command[0].Parameters.Add("@CharityTechnical", SqlDbType.VarChar).Value = CharityTechnical ?? "";
                command[0].Parameters.Add("@PrivateProfessional", SqlDbType.VarChar).Value = PrivateProfessional ?? "";
                command[0].Parameters.Add("@PrivateTechnical", SqlDbType.VarChar).Value = PrivateTechnical ?? "";
                // The order data change, Event, EventLog is the sequence in which the batch is
                // handed to ExecuteSql.
                command[1] = EventCommand(eventname, OnlineUser);
                command[2] = EventLogCommand(Year, "i");
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }

            catch
            {
                return false;
            }

        }
        public bool Update(string OnlineUser, string Year,string StateProfessional, string StateTechnical, string CharityProfessional, string CharityTechnical, string PrivateProfessional, string PrivateTechnical)
        {
            try
            {

                eventname = "ویرایش  به کد:" + Year.ToString();
                command = new SqlCommand[3];
                // The year is both the WHERE key and a SET target with the same parameter, so an
                // update can change the six values but never the year itself.
                command[0] = new SqlCommand("UPDATE TestTarafe SET TestTarafe_Year=@Year,TestTarafe_StateProfessional=@StateProfessional,TestTarafe_CharityProfessional=@CharityProfessional,TestTarafe_PrivateProfessional=@PrivateProfessional,TestTarafe_StateTechnical=@StateTechnical,TestTarafe_CharityTechnical=@CharityTechnical,TestTarafe_PrivateTechnical=@PrivateTechnical Where (TestTarafe_Year=@Year)");
                command[0].Parameters.Add("@Year", SqlDbType.NVarChar).Value = Year ?? "";
                command[0].Parameters.Add("@StateProfessional", SqlDbType.VarChar).Value = StateProfessional ?? "";
                command[0].Parameters.Add("@CharityProfessional", SqlDbType.VarChar).Value = CharityProfessional ?? "";
                command[0].Parameters.Add("@PrivateProfessional", SqlDbType.VarChar).Value = PrivateProfessional ?? "";
                command[0].Parameters.Add("@StateTechnical", SqlDbType.VarChar).Value = StateTechnical ?? "";
                command[0].Parameters.Add("@CharityTechnical", SqlDbType.VarChar).Value = CharityTechnical ?? "";
                command[0].Parameters.Add("@PrivateTechnical", SqlDbType.VarChar).Value = PrivateTechnical ?? "";
                command[1] = EventCommand(eventname, OnlineUser);
                command[2] = EventLogCommand(Year, "u");
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }

            catch
            {
                return false;
            }
        }
        public bool Delete(string OnlineUser, string Year2)
        {

            try
            {

                // A null Year2 throws here and Delete returns false without touching the database.
                eventname = "حذف  به کد:" + Year2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM TestTarafe Where (TestTarafe_Year=@Year)");
                command[0].Parameters.Add("@Year", SqlDbType.NVarChar).Value = Year2 ?? "";
                command[1] = EventCommand(eventname, OnlineUser);
                command[2] = EventLogCommand(Year2, "d");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }

            catch
            {
                return false;
            }
        }
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {

                eventname = "گزارش گیری کل از :";
                // Rows come newest year first; the public overload adds this ordering, while the
                // private one used by GetNextCode does not.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestTarafe order by TestTarafe_Year desc");
            }
            catch
            {
                return null;
            }
        }
        private DataSet GetAllList()
        {
            try
            {


                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestTarafe");
            }
            catch
            {
                return null;
            }
        }
        public DataSet GetKhastList(string OnlineUser, string Year2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Year2.ToString();
                // Builds the filter as literal text with quotes doubled by SqlText, unlike Insert,
                // Update and Delete, which pass the year as a parameter.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestTarafe Where (TestTarafe_Year=N'" + SqlText(Year2) + "')");
            }
            catch
            {
                return null;
            }
        }
        private DataSet GetKhastList(string Year2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestTarafe Where (TestTarafe_Year=N'" + SqlText(Year2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns one more than the largest first-column value, or "0" for an empty table; for
        /// rows 5 and 3 the loop sets 6, then 3 is below 6, giving "6". Unlike the other methods it
        /// has no catch, so a non-numeric value in that column throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            Int64 CodeNo = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= CodeNo)
                    CodeNo = (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1);
            return CodeNo.ToString();

        }
        public bool IsTestTarafe(string Year2)
        {
            try
            {
                // True only for exactly one matching row; zero or several rows, or any exception,
                // give false.
                if (GetKhastList(Year2).Tables[0].Rows.Count == 1)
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

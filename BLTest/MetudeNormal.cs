/*
 * Stores and reads rows of the TestMetudeNormal table through the static DLSQLC.DLSQLC helper,
 * building every SQL statement as text. Insert, Update and Delete each fill the shared three-slot
 * command array in the same order: first the data change, then an Event row naming the user, then
 * an EventLog row holding the Where clause of the touched key and a kind letter ('i', 'u' or 'd').
 * Each of them returns what ExecuteSql reports. The read methods return the DataSet from
 * sqlselect, and an exception inside a try becomes false or null instead of reaching the caller.
 * GetNextCode and IsTestMetudeNormal build on the private read overloads.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;

namespace BLTest
{
    public class TestMetudeNormal
    {
        /// <summary>
        /// Rebuilt by every write call and passed whole to ExecuteSql, so two writes running at
        /// once on one instance would overwrite each other's array.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// Text stored as EventName in the Event row; each write sets it to a fixed prefix plus the
        /// key before building the Event command that reads it.
        /// </summary>
        private string eventname = "";
        public TestMetudeNormal()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles every single quote so the value stays inside the surrounding quoted literal, for
        /// example a'b becomes a''b; null stays null, and concatenating null gives an empty literal
        /// ''.
        /// </summary>
        private static string SafeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// All values are stored as text, and every column after the first two is written as an N''
        /// Unicode literal. A null Id throws at Id.ToString() and the catch returns false before
        /// any command is built.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string MetudeId, string Sex, string Year, string YearTo, string YearUnit, string LowerNormalReng, string UpperNormalReng, string imposibleLowerReng, string ImposibleUpperRenge, string des, string Type)
        {
            try
            {

                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO TestMetudeNormal (TestMetudeNormal_Id,TestMetudeNormal_MetudeId,TestMetudeNormal_Sex,TestMetudeNormal_Year,TestMetudeNormal_YearTo,TestMetudeNormal_YearUnit,TestMetudeNormal_LowerNormalReng,TestMetudeNormal_UpperNormalReng,TestMetudeNormal_imposibleLowerReng,TestMetudeNormal_ImposibleUpperRenge,TestMetudeNormal_des,TestMetudeNormal_Type) VALUES ('" + SafeSql(Id) + "','" + SafeSql(MetudeId) + "',N'" + SafeSql(Sex) + "',N'" + SafeSql(Year) + "',N'" + SafeSql(YearTo) + "',N'" + SafeSql(YearUnit) + "',N'" + SafeSql(LowerNormalReng) + "',N'" + SafeSql(UpperNormalReng) + "',N'" + SafeSql(imposibleLowerReng) + "',N'" + SafeSql(ImposibleUpperRenge) + "',N'" + SafeSql(des) + "',N'" + SafeSql(Type) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // The key is escaped twice because it sits in a Where clause that is itself stored
                // as a string literal: a'b becomes a''''b in this statement, so EventLog holds
                // a''b, the correctly quoted form when that stored clause is used again.
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TestMetudeNormal',' Where (TestMetudeNormal_Id=''" + SafeSql(SafeSql(Id)) + "'')','i')");
                // Returns ExecuteSql's result for the three commands; an exception while building
                // them lands in the catch and gives false.
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Id2 picks the existing row and Id is its new key, so the key itself can change; the
        /// EventLog row records the Where clause with Id2, the key before the change.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string MetudeId, string Sex, string Year, string YearTo, string YearUnit, string LowerNormalReng, string UpperNormalReng, string imposibleLowerReng, string ImposibleUpperRenge, string des, string Type, string Id2)
        {
            try
            {

                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE TestMetudeNormal SET TestMetudeNormal_Id='" + SafeSql(Id) + "',TestMetudeNormal_MetudeId='" + SafeSql(MetudeId) + "',TestMetudeNormal_Sex=N'" + SafeSql(Sex) + "',TestMetudeNormal_Year=N'" + SafeSql(Year) + "',TestMetudeNormal_YearTo=N'" + SafeSql(YearTo) + "',TestMetudeNormal_YearUnit=N'" + SafeSql(YearUnit) + "',TestMetudeNormal_LowerNormalReng=N'" + SafeSql(LowerNormalReng) + "',TestMetudeNormal_UpperNormalReng=N'" + SafeSql(UpperNormalReng) + "',TestMetudeNormal_imposibleLowerReng=N'" + SafeSql(imposibleLowerReng) + "',TestMetudeNormal_ImposibleUpperRenge=N'" + SafeSql(ImposibleUpperRenge) + "',TestMetudeNormal_des=N'" + SafeSql(des) + "',TestMetudeNormal_Type=N'" + SafeSql(Type) + "' Where (TestMetudeNormal_Id='" + SafeSql(Id2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TestMetudeNormal',' Where (TestMetudeNormal_Id=''" + SafeSql(SafeSql(Id2)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the row whose Id equals Id2, then adds the Event row and an EventLog row of kind
        /// 'd' in the same way Insert does.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM TestMetudeNormal Where (TestMetudeNormal_Id='" + SafeSql(Id2) + "')");
                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SafeSql(eventname) + "', N'" + SafeSql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TestMetudeNormal',' Where (TestMetudeNormal_Id=''" + SafeSql(SafeSql(Id2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns every row of the table, or null when sqlselect throws.
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser)
        {

            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeNormal");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Keeps only rows whose Type column matches exactly.
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser, string Type)
        {

            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeNormal where TestMetudeNormal_Type=N'"+SafeSql(Type)+"'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Both Type and MetudeId must match for a row to be returned.
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser, string Type,string MetudeId)
        {

            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeNormal where TestMetudeNormal_Type=N'" + SafeSql(Type) + "' and TestMetudeNormal_MetudeId=N'"+SafeSql(MetudeId)+"'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private parameterless form, called here only by GetNextCode.
        /// </summary>
        private System.Data.DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeNormal");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches the rows with the given Id, or null on error.
        /// </summary>
        public System.Data.DataSet GetKhastList(string OnlineUser, string Id2)
        {

            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeNormal Where (TestMetudeNormal_Id='" + SafeSql(Id2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private lookup by Id that IsTestMetudeNormal relies on.
        /// </summary>
        private System.Data.DataSet GetKhastList(string Id2)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeNormal Where (TestMetudeNormal_Id='" + SafeSql(Id2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one more than the largest value in the first column, or "0" for an empty table;
        /// for rows 3, 7, 5 the code becomes 4, then 8, and 5 is skipped, giving "8". There is no
        /// try, so a non-numeric value or a null DataSet from GetAllList raises an exception to the
        /// caller.
        /// </summary>
        public string GetNextCode()
        {
            System.Data.DataSet DS = GetAllList();
            long code = 0;
            for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
            {
                if (System.Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) >= code)
                {
                    code = System.Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) + 1;
                }

            }
            return code.ToString();
        }

        /// <summary>
        /// True only when exactly one row has Id2; zero rows, several rows, or an exception
        /// (including a null DataSet) all give false.
        /// </summary>
        public bool IsTestMetudeNormal(string Id2)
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

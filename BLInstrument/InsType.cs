/*
 * Maintains the InsType table of instrument types, each with Persian and English names and forms,
 * per lab code. Insert, Update and Delete each send a three-command batch to DLSQLC: the data
 * statement, an Event row and an EventLog row keyed by type code. Reads go to the InsType table or
 * the vInsType view. Failures surface as false, null or an empty string, except in GetNextCode.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using DLSQLC;

namespace BLInstrument
{
    public class InsType
    {

        /// <summary>
        /// Command batch and event text are per-instance fields that each mutating call replaces.
        /// </summary>
        private SqlCommand[] command;
        private string eventname = "";
        public InsType()
        {
            eventname = "";
        }
        /// <summary>
        /// Doubles single quotes for use inside N'...' literals; null stays null and concatenates
        /// as empty.
        /// </summary>
        private static string Safe(string text)
        {
            return text == null ? null : text.Replace("'", "''");
        }
        /// <summary>
        /// No BeginTransaction or EndTransaction is used here; all three statements go to
        /// ExecuteSql together.
        /// </summary>
        public bool Insert(string OnlineUser, string Code, string LabCode, string NameFa, string NameEn, string FormFa, string FormEn)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Code.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO InsType (InsType_Code,InsType_LabCode,InsType_NameFa,InsType_NameEn,InsType_FormFa,InsType_FormEn) VALUES (N'" + Safe(Code) + "',N'" + Safe(LabCode) + "',N'" + Safe(NameFa) + "',N'" + Safe(NameEn) + "',N'" + Safe(FormFa) + "',N'" + Safe(FormEn) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(eventname) + "', N'" + Safe(OnlineUser) + "', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
                // The log key holds only InsType_Code and is quoted twice because it is nested
                // inside a string literal.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'InsType','WHERE        (InsType_Code = N''" + Safe(Safe(Code)) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the row by the old code Code2 together with the new LabCode, so a row stored under
        /// another lab code is not matched. The log entry uses the new Code.
        /// </summary>
        public bool Update(string OnlineUser,string Code, string LabCode, string NameFa, string NameEn, string FormFa, string FormEn, string Code2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Code.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE InsType SET InsType_Code=N'" + Safe(Code) + "',InsType_LabCode=N'" + Safe(LabCode) + "',InsType_NameFa=N'" + Safe(NameFa) + "',InsType_NameEn=N'" + Safe(NameEn) + "',InsType_FormFa=N'" + Safe(FormFa) + "',InsType_FormEn=N'" + Safe(FormEn) + "' Where (InsType_Code=N'" + Safe(Code2) + "' and InsType_LabCode=N'" + Safe(LabCode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(eventname) + "', N'" + Safe(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'InsType','WHERE        (InsType_Code = N''" + Safe(Safe(Code)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);


            }
            catch { return false; }


        }
        /// <summary>
        /// Deletes by code and lab code, but logs a key with the code only.
        /// </summary>
        public bool Delete(string OnlineUser,string Code, string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + Code.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM InsType Where (InsType_Code=N'" + Safe(Code) + "' and InsType_LabCode=N'" + Safe(LabCode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(eventname) + "', N'" + Safe(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'InsType','WHERE        (InsType_Code = N''" + Safe(Safe(Code)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);


            }
            catch { return false; }

        }
        /// <summary>
        /// Reads the vInsType view instead of the base table; the event text is set but not written
        /// anywhere.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VInsType");

            }
            catch { return null; }


        }
        /// <summary>
        /// Base-table read used only by GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsType");
            }
            catch { return null; }
        }
        /// <summary>
        /// Exact match on the Persian name across all lab codes.
        /// </summary>
        public DataSet GetKhastListByName(string OnlineUser,string Name)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Name.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsType Where (InsType_NameFa=N'" + Safe(Name) + "')");
            }
            catch { return null; }
        }

        public DataSet GetKhastList(string OnlineUser,string Code)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsType Where (InsType_Code=N'" + Safe(Code) + "')");
            }
            catch { return null; }
        }
        /// <summary>
        /// Returns InsForm_FormCode from the first matching view row. When there is no row, Rows[0]
        /// throws and "" is returned.
        /// </summary>
        public string GetFormCode(string OnlineUser, string Code)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM vInsType Where (InsType_Code=N'" + Safe(Code) + "')").Tables[0].Rows[0]["InsForm_FormCode"].ToString();
            }
            catch { return ""; }
        }
        private DataSet GetKhastList(string Code)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsType Where (InsType_Code=N'" + Safe(Code) + "')");
            }
            catch { return null; }
        }
        /// <summary>
        /// Scans every InsType row across all labs and keeps the highest first-column value plus
        /// one. For codes 3, 7, 5: 3 gives 4, 7 gives 8, and 5 is below 8, so the result is "8".
        /// There is no try, so bad data throws.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            long max = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= max)
                    max = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString())+1;
            }
            return max.ToString();
        }
        /// <summary>
        /// True only when the code matches exactly one row in any lab; a duplicate code across labs
        /// gives false.
        /// </summary>
        public bool IsInsType(string Code)
        {
            try
            {
                if (GetKhastList(Code).Tables[0].Rows.Count == 1)
                    return true;
                else
                    return false;
            }
            catch { return false; }

        }
    }
}

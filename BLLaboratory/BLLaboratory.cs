/*
 * Builds SQL text for reading and writing laboratory records, placing caller values inside quoted
 * literals after Safe doubles their quotes, and passes it to the DLSQLC.DLSQLC helpers. The read
 * methods return a DataSet, or null when anything throws. The check methods return false on any
 * exception. Each write method builds three commands: the Laboratory change, an Event row naming
 * the user, and an EventLog row tagged i, u or d. It hands all three to ExecuteSql together. Write
 * methods keep the message and command array in instance fields, so one instance holds only the
 * most recent write's state.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace BLLaboratory
{
    public class BLLaboratory
    {
        /// <summary>
        /// Set by each public method before its SQL is built; write methods copy it into the Event
        /// row, so it must be assigned before command[1] is created.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Replaced with a fresh three-element array on every write call, so nothing carries over
        /// between calls.
        /// </summary>
        SqlCommand[] command;

        /// <summary>
        /// Null becomes an empty string, and each single quote is doubled so the value stays inside
        /// its quoted literal; for example O'Neil becomes O''Neil.
        /// </summary>
        private static string Safe(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Rate chooses the filter: "2" by university, "3" by county, "1" every laboratory,
        /// anything else the single LabCode. Each branch excludes codes 1000 and 1006.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string LabCode, string Rate, string Province, string University, string County, bool All)
        {
            try
            {
                this.eventname = "گزارش گیری کل از آزمایشگاه ها:";
                string All2 = "";
                // With All false, LabCode is also excluded; for example LabCode 1234 appends " and
                // Laboratory_Code<>'1234'" to whichever query runs.
                if (!All)
                {
                    All2 = " and Laboratory_Code<>'" + Safe(LabCode) + "'";
                }
                if (Rate == "2")
                {
                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM V_Laboratory where University_Code = N'" + Safe(University) + "' and Laboratory_Code<>'1000' and Laboratory_Type=N'آزمایشگاه' and Laboratory_Code<>'1006' " + All2);
                }
                if (Rate == "3")
                {
                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM V_Laboratory where County_Code = N'" + Safe(County) + "'  and Laboratory_Code<>'1000' and Laboratory_Type=N'آزمایشگاه' and Laboratory_Code<>'1006'" + All2);
                }
                if (Rate == "1")
                {
                    // Unlike the other branches, this one applies no Laboratory_Type filter, so
                    // rows of every type in the view come back.
                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM V_Laboratory where Laboratory_Code<>'1000'  and Laboratory_Code<>'1006'" + All2);
                }
                // Reached for any Rate other than "1", "2" or "3", including null.
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM V_Laboratory where Laboratory_Code = N'" + Safe(LabCode) + "'  and Laboratory_Code<>'1000' and Laboratory_Type=N'آزمایشگاه' and Laboratory_Code<>'1006'" + All2);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// All three codes must match at once, and only rows of the laboratory type are returned.
        /// </summary>
        public DataSet GetAllList(string Province, string University, string County)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM V_Laboratory where University_Code = N'" + Safe(University) + "' and  County_Code = N'" + Safe(County) + "' and Province_Code=N'" + Safe(Province) + "' and Laboratory_Type=N'آزمایشگاه'");
            }
            catch
            {
                return null;
            }
        }

        public bool IsRegister(string LabCode)
        {
            try
            {
                // Reads Laboratory_Active from the first matching row only. With no match, Rows[0]
                // throws; a value that is not "True" or "False" makes Convert.ToBoolean throw.
                // Both cases end in the catch and return false.
                return Convert.ToBoolean(DLSQLC.DLSQLC.sqlselect("SELECT  * FROM V_Laboratory where Laboratory_Code = N'" + Safe(LabCode) + "' and Laboratory_Type=N'آزمایشگاه'").Tables[0].Rows[0]["Laboratory_Active"].ToString());
            }
            catch
            {
                return false;
            }
        }

        public bool IsLaboratory(string LabCode)
        {
            try
            {
                // Queries the Laboratory table rather than the V_Laboratory view used above, so a
                // row counts even if the view would not show it.
                if (DLSQLC.DLSQLC.sqlselect("SELECT  * FROM Laboratory where Laboratory_Code = N'" + Safe(LabCode) + "' and Laboratory_Type=N'آزمایشگاه'").Tables[0].Rows.Count > 0)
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

        public DataSet ProvinceGetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM Province");
            }
            catch
            {
                return null;
            }
        }

        public DataSet CountyGetAllList(string University)
        {
            try
            {
                // County is filtered by its university code, not by province.
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM County where County_UniversityCode  = N'" + Safe(University) + "'");
            }
            catch
            {
                return null;
            }
        }

        public DataSet CountyGetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM County ");
            }
            catch
            {
                return null;
            }
        }

        public DataSet UniversityGetAllList(string provinceCode)
        {
            try
            {
                // Returns the universities of one province.
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM University where University_ProvinceCode = N'" + Safe(provinceCode) + "'");
            }
            catch
            {
                return null;
            }
        }

        public bool Insert(string OnlineUser, string Code, string UniversityCode, string CountyCode, string Province, string Name, string Rate, string Fanni, string Madrak, string StartYear, string MNumber, string ActiveShift, string Tel, string Address, bool Active, string Type)
        {
            try
            {
                // Code.ToString() throws on a null Code before any SQL is built; the catch then
                // returns false.
                this.eventname = "اضافه شدن  به کد :" + Code.ToString();
                this.command = new SqlCommand[3];
                // Active is written as the text of bool.ToString(), "True" or "False", which is
                // also the form IsRegister's Convert.ToBoolean accepts.
                this.command[0] = new SqlCommand("INSERT INTO Laboratory (Laboratory_Code,Laboratory_UniversityCode,Laboratory_CountyCode,Laboratory_Province,Laboratory_Name,Laboratory_Rate,Laboratory_Fanni,Laboratory_Madrak,Laboratory_StartYear,Laboratory_MNumber,Laboratory_ActiveShift,Laboratory_Tel,Laboratory_Address,Laboratory_Active,Laboratory_Type) VALUES (N'" + Safe(Code) + "','" + Safe(UniversityCode) + "','" + Safe(CountyCode) + "','" + Safe(Province) + "',N'" + Safe(Name) + "','" + Safe(Rate) + "',N'" + Safe(Fanni) + "',N'" + Safe(Madrak) + "',N'" + Safe(StartYear) + "',N'" + Safe(MNumber) + "',N'" + Safe(ActiveShift) + "',N'" + Safe(Tel) + "',N'" + Safe(Address) + "',N'" + Active.ToString() + "',N'" + Safe(Type) + "')");
                // Date and time come from DateTime.Now in short formats, so the stored text
                // follows the current culture's formatting.
                this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(this.eventname) + "', N'" + Safe(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // The final value, 'i', marks an insert; Update and DeleteLogical use 'u' and
                // Delete uses 'd'.
                this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Laboratory','','i')");
                return DLSQLC.DLSQLC.ExecuteSql(this.command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Code2 selects the existing row and Code is written as its new value, so this call can
        /// change a laboratory's code. Laboratory_Active is not touched.
        /// </summary>
        public bool Update(string OnlineUser, string Code, string UniversityCode, string CountyCode, string Province, string Name, string Rate, string Fanni, string Madrak, string StartYear, string MNumber, string ActiveShift, string Tel, string Address, string Type, string Code2)
        {
            try
            {
                this.eventname = "ویرایش  به کد:" + Code.ToString();
                this.command = new SqlCommand[3];
                // If Code2 matches no row, the UPDATE changes nothing; the Event and EventLog
                // commands are still sent with it.
                this.command[0] = new SqlCommand("UPDATE Laboratory SET Laboratory_Code=N'" + Safe(Code) + "',Laboratory_UniversityCode='" + Safe(UniversityCode) + "',Laboratory_CountyCode='" + Safe(CountyCode) + "',Laboratory_Province='" + Safe(Province) + "',Laboratory_Name=N'" + Safe(Name) + "',Laboratory_Rate='" + Safe(Rate) + "',Laboratory_Fanni=N'" + Safe(Fanni) + "',Laboratory_Madrak=N'" + Safe(Madrak) + "',Laboratory_StartYear=N'" + Safe(StartYear) + "',Laboratory_MNumber=N'" + Safe(MNumber) + "',Laboratory_ActiveShift=N'" + Safe(ActiveShift) + "',Laboratory_Tel=N'" + Safe(Tel) + "',Laboratory_Address=N'" + Safe(Address) + "',Laboratory_Type=N'" + Safe(Type) + "' Where (Laboratory_Code=N'" + Safe(Code2) + "')");
                this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(this.eventname) + "', N'" + Safe(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Laboratory','','u')");
                return DLSQLC.DLSQLC.ExecuteSql(this.command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes nothing: it only writes a DeleteDescribtion text naming the user, and the row
        /// stays in Laboratory.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string Code)
        {
            try
            {
                this.eventname = "حذف  به کد:" + Code.ToString();
                this.command = new SqlCommand[3];
                this.command[0] = new SqlCommand("UPDATE Laboratory SET DeleteDescribtion = N'حذف شده توسط " + Safe(OnlineUser) + "' Where (Laboratory_Code=N'" + Safe(Code) + "')");
                this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(this.eventname) + "', N'" + Safe(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // Logged with 'u' because the database action is an UPDATE.
                this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Laboratory','','u')");
                return DLSQLC.DLSQLC.ExecuteSql(this.command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the row with Laboratory_Code equal to Code2 from the Laboratory table. Its Event
        /// message has the same wording as DeleteLogical's, and only the EventLog tag differs.
        /// </summary>
        public bool Delete(string OnlineUser, string Code2)
        {
            try
            {
                this.eventname = "حذف  به کد:" + Code2.ToString();
                this.command = new SqlCommand[3];
                this.command[0] = new SqlCommand("DELETE  FROM Laboratory Where (Laboratory_Code=N'" + Safe(Code2) + "')");
                this.command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Safe(this.eventname) + "', N'" + Safe(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                this.command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Laboratory','','d')");
                // The method's result is whatever ExecuteSql returns for the three commands; an
                // exception while they are built gives false.
                return DLSQLC.DLSQLC.ExecuteSql(this.command);
            }
            catch
            {
                return false;
            }
        }
    }
}

/*
 * Writes and reads training records in the Education table through the static DLSQLC helper,
 * building each SQL statement as text with values quoted by Esc. Each write method fills the
 * shared command array with three statements, which go to DLSQLC.ExecuteSql together: the change
 * itself, an Event row with the user and the current date and time, and an EventLog row. That
 * EventLog row holds the table name, a stored WHERE clause for the row, and a one-letter code: i,
 * u or d. Reads query Education or EducationR, usually matching the lab code as a prefix.
 * GetNextCode and IsEducation rely on private lookups.
 */
using System;
using DLSQLC;
using System.Data;
using System.Data.SqlClient;
namespace BLPersonel
{
   public class BLEducation
    {
        /// <summary>
        /// Text of the Event row, set to a fixed label plus the record's code by each write method
        /// just before its statements are built.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Replaced with a new three-element array by each write method, so it only holds the
        /// statements of the latest call.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Doubles single quotes so a value fits inside an N'...' literal: it's becomes it''s. Null
        /// stays null, and concatenation turns it into an empty string, so a null argument is
        /// written as N''.
        /// </summary>
        static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        //insert
        public bool insert(string OnlineUser, string Code, string Labcode, string PersonelCode, string Name, string Date, string Time, string Location, string Madrak)
        {
            try
            {
                // A null Code throws here, and the catch returns false before anything is sent to
                // the database.
                eventname = "ثبت آموزشی به کد " + Code.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO Education (Education_Code,Education_LabCode, Education_PersonelCode, Education_Name, Education_Date, Education_Time, Education_Location, Education_Madrak) VALUES        (N'" + Esc(Code) + "', N'" + Esc(Labcode) + "', N'" + Esc(PersonelCode) + "', N'" + Esc(Name) + "', N'" + Esc(Date) + "', N'" + Esc(Time) + "', N'" + Esc(Location) + "', N'" + Esc(Madrak) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The code and lab code are escaped twice because they end up inside a WHERE
                // clause that is stored as text: a code a'b is written as a''''b, stored as a''b,
                // and reads as a'b when that clause is later run as SQL.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Education','WHERE        (Education_Code = N''" + Esc(Esc(Code)) + "'' and Education_LabCode = N''" + Esc(Esc(Labcode)) + "'')','i')");
                // The result is whatever DLSQLC.ExecuteSql returns for the three statements;
                // exceptions before or during the call become false.
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        //update
        public bool Update(string OnlineUser, string Code, string PersonelCode, string Name, string Date, string Time, string Location, string Madrak, string Code2, string Labcode)
        {
            try
            {
                // If BeginTransaction returns false, the edit is skipped and the method returns
                // the result of EndTransaction.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {

                    // Code2 is the record's current code and Code the one it gets; the event text
                    // and both WHERE clauses use Code2.
                    eventname = "ویرایش آموزشی به کد " + Code2.ToString();
                    command = new SqlCommand[3];
                    // The row is found by its old code and exact lab code. Education_LabCode is
                    // not in the SET list, so the record stays under the same lab.
                    command[0] = new SqlCommand("UPDATE       Education SET                Education_Code = N'" + Esc(Code) + "', Education_PersonelCode = N'" + Esc(PersonelCode) + "', Education_Name = N'" + Esc(Name) + "', Education_Date = N'" + Esc(Date) + "', Education_Time = N'" + Esc(Time) + "', Education_Location = N'" + Esc(Location) + "', Education_Madrak = N'" + Esc(Madrak) + "' WHERE        (Education_Code = N'" + Esc(Code2) + "' and Education_LabCode = N'" + Esc(Labcode) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Education','WHERE        (Education_Code = N''" + Esc(Esc(Code2)) + "'' and Education_LabCode = N''" + Esc(Esc(Labcode)) + "'')','u')");
                    // A failed batch returns false here, so the code-change step and
                    // EndTransaction below are not reached.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // After a code change, Delete runs with the old code and the same lab code. It
                    // removes any Education row still holding Code2 and logs its own Event row and
                    // 'd' EventLog row. Its result is ignored.
                    if (Code != Code2)
                    {
                        Delete(OnlineUser, Code2, Labcode);
                    }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }
        //DeleteLogical
        public bool DeleteLogical(string OnlineUser, string Code, string Labcode)
        {
            try
            {

                eventname = "حذف آموزشی به کد:" + Code.ToString();
                command = new SqlCommand[3];
                // Soft delete: the row stays, and DeleteDescribtion is set to a fixed label
                // followed by the user name.
                command[0] = new SqlCommand("UPDATE Education SET DeleteDescribtion = N'حذف شده توسط " + Esc(OnlineUser) + "' WHERE        (Education_Code = N'" + Esc(Code) + "' and Education_LabCode = N'" + Esc(Labcode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // Logged as 'u' since the statement is an UPDATE.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Education','WHERE        (Education_Code = N''" + Esc(Esc(Code)) + "'' and Education_LabCode = N''" + Esc(Esc(Labcode)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        //delete
        public bool Delete(string OnlineUser, string Code, string Labcode)
        {
            try
            {

                eventname = "حذف آموزشی به کد:" + Code.ToString();
                command = new SqlCommand[3];
                // Exact match on code and lab code; no matching row means nothing is deleted, and
                // the statement still runs without error.
                command[0] = new SqlCommand("DELETE FROM Education WHERE        (Education_Code = N'" + Esc(Code) + "' and Education_LabCode = N'" + Esc(Labcode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Education','WHERE        (Education_Code = N''" + Esc(Esc(Code)) + "'' and Education_LabCode = N''" + Esc(Esc(Labcode)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }

        }

        //GetAllList
        public DataSet GetAllList(string OnlineUser, string where)
        {
            try
            {

                eventname = "گزارش گیری کل از آموزشی ها:";
                // where is appended with no separating space, so it must be empty or start with a
                // space; for example " WHERE Education_LabCode = N'3'" gives "...EducationR WHERE
                // ...".
                return DLSQLC.DLSQLC.sqlselect("SELECT    * FROM            EducationR"+where);
            }
            catch
            {
                return null;
            }
        }

        DataSet GetAllListNext(string Labcode)
        {
            try
            {

                // At most one row: the highest Education_Code among rows whose lab code starts
                // with Labcode. GetNextCode reads its first column.
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* FROM            Education WHERE        (Education_LabCode Like N'" + Esc(Labcode) + "%') order by Education_Code desc");
            }
            catch
            {
                return null;
            }
        }

        //GetKhastList
        public DataSet GetKhastList(string value, string Labcode, int option, string OnlineUser)
        {
            try
            {

                // option 1 searches by Education_Code and option 2 by personnel code, both with a
                // lab-code prefix. Other values of option fall through to return null after the
                // try.
                if (option == 1)
                {
                    eventname = "گزارش از آموزشی به کد:" + value.ToString();
                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Education WHERE        (Education_Code = N'" + Esc(value) + "' and Education_LabCode Like N'" + Esc(Labcode) + "%')");
                }
                else
                    if (option == 2)
                    {
                        eventname = "گزارش از آموزشی به کد:" + value.ToString();
                        return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Education WHERE        (Education_PersonelCode = N'" + Esc(value) + "' and Education_LabCode like N'" + Esc(Labcode) + "%')");
                    }

            }
            catch
            {
                return null;
            }

            return null;
        }

      /// <summary>
      /// Exact code with a prefix match on the lab code; within this class it is called by
      /// IsEducation.
      /// </summary>
      DataSet GetKhastList(string value,string Labcode)
        {
            try
            {

                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Education WHERE        (Education_Code = N'" + Esc(value) + "' and Education_LabCode Like N'" + Esc(Labcode) + "%')");

            }
            catch
            {
                return null;
            }

        }
        //getlikelist
        public DataSet GetLikeList(string Pcode, string Name, string MeliCode, string EId ,string labCode, string EName, string Madrak)
        {
            try
            {
            // Each of the seven filters is a LIKE prefix, so passing an empty string leaves that
            // column unrestricted except that NULL values do not match. For example, EName "Fire"
            // with the rest empty returns EducationR rows whose Education_Name starts with Fire
            // and whose other filtered columns are not NULL.
            return DLSQLC.DLSQLC.sqlselect("select * from EducationR WHERE (Education_PersonelCode like N'" + Esc(Pcode) + "%' and Personel_name like N'" + Esc(Name) + "%' and Personel_MeliCode like N'" + Esc(MeliCode) + "%' and Education_Code like N'" + Esc(EId) + "%' and Education_Name like N'" + Esc(EName) + "%' and Education_Madrak like N'" + Esc(Madrak) + "%' and Education_LabCode like N'" + Esc(labCode) + "%')");
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Adds one to the first column of the top row from GetAllListNext. A top value of 7 gives
        /// "8"; an empty result leaves max at 0 and returns "0".
        /// </summary>
        public string GetNextCode(string Labcode)
        {
            DataSet DS = GetAllListNext(Labcode);
            long max = 0;
            // The loop sees at most one row. A non-numeric value throws from Convert.ToInt64, and
            // a null DataSet throws on DS.Tables; neither is caught here.
            for (int j = 0; j < DS.Tables[0].Rows.Count; j++)
            {
                if (Convert.ToInt64(DS.Tables[0].Rows[j][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(DS.Tables[0].Rows[j][0].ToString()) + 1;
                }
            }
            return (max.ToString());
        }
        /// <summary>
        /// True only for exactly one matching row. Because the lab code is matched by prefix, the
        /// same code under lab codes 2 and 21 gives two rows and false. Any exception, including a
        /// null DataSet, also gives false.
        /// </summary>
        public bool IsEducation(string Code, string Labcode)
        {
            try
            {
                if (GetKhastList(Code,Labcode).Tables[0].Rows.Count == 1)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
    }
}

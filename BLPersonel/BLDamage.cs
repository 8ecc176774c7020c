/*
 * Writes and reads rows of the Damage table through the static DLSQLC helper, building each SQL
 * statement as text. Each write method fills the shared command array with three statements: the
 * change itself, an Event row with the user and the current date and time, and an EventLog row.
 * That EventLog row holds the table name, a WHERE clause that finds the affected row again, and a
 * one-letter code for the kind of change. Reads query either Damage or DamageR. GetNextCode and
 * IsDamage build on private lookups to propose a new ID for a lab code and to test whether an ID
 * exists under it.
 */
using System;
using DLSQLC;
using System.Data;
using System.Data.SqlClient;
namespace BLPersonel
{
   public class BLDamage
    {
        /// <summary>
        /// Text of the Event row; each write method sets it to a fixed label followed by the row's
        /// key before it builds the statements.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Each write method replaces this array with three new commands before passing it on, so
        /// after a call it only holds that call's statements.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Doubles every single quote so a value can sit inside an N'...' literal; for example it's
        /// becomes it''s, which SQL Server reads back as it's. A null stays null, and C#
        /// concatenation then turns it into an empty string, giving N''.
        /// </summary>
        static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        //insert
        public bool insert(string OnlineUser, string ID, string Labcode, string PersonelCode, string Date, string By, string Describtion)
        {
            try
            {
                // ID.ToString() throws on a null ID; the catch turns that into false before any
                // statement is built or run.
                eventname = "ثبت آسیبی به کد " + ID.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO Damage (Damage_Id,Damage_LabCode, Damage_PersonelCode, Damage_Date, Damage_By, Damage_Describtion) VALUES        (N'" + Esc(ID) + "', N'" + Esc(Labcode) + "', N'" + Esc(PersonelCode) + "', N'" + Esc(Date) + "', N'" + Esc(By) + "', N'" + Esc(Describtion) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The key is escaped twice because it sits in a quoted WHERE clause that is itself
                // stored as a string literal: a key a'b becomes a''''b in this statement, is
                // stored as a''b, and reads back as a'b when the stored clause is run as SQL. The
                // doubled quotes around each value become the stored clause's own quotes.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Damage','WHERE        (Damage_Id = N''" + Esc(Esc(ID)) + "'' and Damage_LabCode=N''" + Esc(Esc(Labcode)) + "'')','i')");
                // Returns whatever DLSQLC.ExecuteSql reports for the three statements; an
                // exception anywhere above yields false.
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        //update
        public bool Update(string OnlineUser,  string ID, string PersonelCode, string Date, string By, string Describtion, string ID2, string labcode)
        {
            try
            {


                // The edit only runs when BeginTransaction returns true; otherwise nothing is
                // changed and the method returns whatever EndTransaction reports.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {

                    // The event text and both WHERE clauses use ID2, the key the row has before
                    // the edit, while ID is the key it is given.
                    eventname = "ویرایش آسیبی به کد " + ID2.ToString();
                    command = new SqlCommand[3];
                    // Finds the row by its old Id and exact lab code; labcode appears only in the
                    // WHERE, so this statement never changes a row's lab code.
                    command[0] = new SqlCommand("UPDATE       Damage SET                Damage_Id = N'" + Esc(ID) + "', Damage_PersonelCode = N'" + Esc(PersonelCode) + "', Damage_Date = N'" + Esc(Date) + "', Damage_By = N'" + Esc(By) + "', Damage_Describtion = N'" + Esc(Describtion) + "' WHERE        (Damage_Id = N'" + Esc(ID2) + "' and Damage_LabCode=N'" + Esc(labcode) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Damage','WHERE        (Damage_Id = N''" + Esc(Esc(ID2)) + "'' and Damage_LabCode=N''" + Esc(Esc(labcode)) + "'')','u')");
                    // On failure it returns false right away, before the key check and the
                    // EndTransaction call below.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // When the key changed, Delete runs with the old key under the same lab code.
                    // It removes any Damage row still holding ID2 and writes its own Event row and
                    // 'd' EventLog row. Its bool result is not checked.
                    if (ID != ID2)
                    {
                        Delete(OnlineUser, ID2, labcode);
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
        public bool DeleteLogical(string OnlineUser, string ID, string Labcode)
        {
            try
            {

                eventname = "حذف آسیبی به کد " + ID.ToString();
                command = new SqlCommand[3];
                // Marks the row instead of removing it: DeleteDescribtion gets a fixed label
                // followed by the user name, and the row stays in Damage.
                command[0] = new SqlCommand("UPDATE Damage SET DeleteDescribtion = N'حذف شده توسط " + Esc(OnlineUser) + "' WHERE        (Damage_Id = N'" + Esc(ID) + "' and Damage_LabCode=N'" + Esc(Labcode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // Logged with code 'u' because the row is updated, not removed.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Damage','WHERE        (Damage_Id = N''" + Esc(Esc(ID)) + "'' and Damage_LabCode=N''" + Esc(Esc(Labcode)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        //delete
        public bool Delete(string OnlineUser,  string ID, string Labcode)
        {
            try
            {

                eventname = "حذف آسیبی به کد " + ID.ToString();
                command = new SqlCommand[3];
                // Matches by exact Id and exact lab code; a key that matches no row deletes
                // nothing, and the DELETE statement itself does not fail in that case.
                command[0] = new SqlCommand("DELETE FROM Damage WHERE        (Damage_Id = N'" + Esc(ID) + "' and Damage_LabCode=N'" + Esc(Labcode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // 'd' marks a row removed from the table, as opposed to the 'u' written by
                // DeleteLogical.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Damage','WHERE        (Damage_Id = N''" + Esc(Esc(ID)) + "'' and Damage_LabCode=N''" + Esc(Esc(Labcode)) + "'')','d')");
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

                eventname = "گزارش گیری کل از آسیب ها:";
                // where is appended verbatim after a space, so the caller passes a whole clause
                // such as WHERE ... or ORDER BY ..., or an empty string to get every row.
                return DLSQLC.DLSQLC.sqlselect("SELECT   * FROM            DamageR " + where);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns at most one row: the one with the highest Damage_Id among rows whose lab code
        /// starts with Labcode, since LIKE with a trailing % is a prefix match. GetNextCode reads
        /// the first column of that row.
        /// </summary>
        DataSet GetAllListNext(string Labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT   top(1)* FROM            Damage WHERE        (Damage_LabCode like N'" + Esc(Labcode) + "%') order by Damage_Id desc");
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

                // option 1 looks up by Damage_Id and option 2 by personnel code, and both match
                // the lab code by prefix. Any other option skips both branches and reaches the
                // final return null.
                if (option == 1)
                {
                    eventname = "گزارش از آسیبی به کد:" + value.ToString();
                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Damage WHERE        (Damage_Id = N'" + Esc(value) + "' and Damage_LabCode like N'" + Esc(Labcode) + "%')");
                }
                else
                    if (option == 2)
                    {
                        eventname = "گزارش از آسیبی به کد:" + value.ToString();
                        return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Damage WHERE        (Damage_PersonelCode = N'" + Esc(value) + "' and Damage_LabCode like N'" + Esc(Labcode) + "%')");
                    }

            }
            catch
            {
                return null;
            }

            return null;
        }

         /// <summary>
         /// Exact Id with a prefix match on the lab code; within this class it is called by
         /// IsDamage.
         /// </summary>
         DataSet GetKhastList(string value, string Labcode)
         {
             try
             {

                 return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Damage WHERE        (Damage_Id = N'" + Esc(value) + "' and Damage_LabCode like N'" + Esc(Labcode) + "%')");
                 
             }
             catch
             {
                 return null;
             }

         }
        //getlikelist
         public DataSet GetLikeList(string Pcode, string Name, string MeliCode, string DId, string labCode)
         {
             try
             {
                 // Every filter is a prefix match, so an empty argument matches any non-NULL value
                 // in that column. For example, Pcode "12" with the other arguments empty returns
                 // the DamageR rows whose personnel code starts with 12 and whose other filtered
                 // columns are not NULL.
                 return DLSQLC.DLSQLC.sqlselect("select * from DamageR WHERE (Damage_PersonelCode like N'" + Esc(Pcode) + "%' and Personel_name like N'" + Esc(Name) + "%' and Personel_MeliCode like N'" + Esc(MeliCode) + "%' and Damage_Id like N'" + Esc(DId) + "%' and Damage_LabCode like N'" + Esc(labCode) + "%')");
             }
             catch
             {
                 return null;
             }
             
         }

         /// <summary>
         /// Proposes the next ID for a lab by taking the row from GetAllListNext and adding one to
         /// its first column. If that value is 41, the loop sets max to 42 and returns "42". With
         /// no rows the loop never runs and "0" is returned.
         /// </summary>
         public string GetNextCode(string Labcode)
         {
             DataSet DS = GetAllListNext(Labcode);
             long max = 0;
             // A non-numeric value makes Convert.ToInt64 throw, and a null DataSet from a failed
             // lookup throws on DS.Tables. This method has no catch, so either exception reaches
             // the caller.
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
         /// True only when exactly one row matches. Because the lab code is a prefix match, rows
         /// with the same Id under lab codes 1 and 12 give two rows for Labcode 1, so the result is
         /// false. A null DataSet throws inside the try and also yields false.
         /// </summary>
         public bool IsDamage(string ID, string Labcode)
         {
             try
             {
                 if (GetKhastList(ID, Labcode).Tables[0].Rows.Count == 1)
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

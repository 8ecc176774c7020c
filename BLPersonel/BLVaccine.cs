/*
 * Reads and writes Vaccine rows through the static DLSQLC.DLSQLC helper, building each SQL
 * statement as text with quotes doubled by Esc. Each write (insert, Update, DeleteLogical, Delete)
 * passes three commands together to ExecuteSql: the Vaccine change, an Event row with the user and
 * the local short date and time, and an EventLog row. That EventLog row stores a WHERE clause
 * naming the record plus an operation letter. Update wraps its work in
 * BeginTransaction/EndTransaction and may call Delete inside it. Reads return a DataSet, or null
 * when the helper throws.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLPersonel
{
    public class BLVaccine
    {
        /// <summary>
        /// Description text for the Event row; every write method overwrites it before building its
        /// commands.
        /// </summary>
        private string eventname = "";
        /// <summary>
        /// Reassigned by every write, including the nested Delete inside Update, which runs after
        /// the update batch has executed.
        /// </summary>
        private SqlCommand[] command;
        public BLVaccine()
        {
        }

        /// <summary>
        /// Doubles each single quote so the value fits inside an N'...' literal, e.g. O'Neil
        /// becomes O''Neil; null stays null and concatenates as empty text. Only quotes are
        /// handled, so % and _ still act as wildcards where a value is used with LIKE.
        /// </summary>
        private static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public bool insert(string OnlineUser,string ID, string LabCode, string PersonelCode, string VaccineCode, string Type, string Date, string RepeatDate)
        {
         
             
            // Any exception, including ID.ToString() on a null ID, is swallowed and reported as
            // false.
            try
            {
               
                eventname = "ثبت واکسنی به کد " + ID.ToString();

                
                     command = new SqlCommand[3];
                     command[0] = new SqlCommand("INSERT INTO Vaccine (Vaccine_ID, Vaccine_LabCode, Vaccine_PersonelCode, Vaccine_VaccineCode, Vaccine_Type, Vaccine_Date, Vaccine_RepeatDate) VALUES        (N'" + Esc(ID) + "', N'" + Esc(LabCode) + "', N'" + Esc(PersonelCode) + "', N'" + Esc(VaccineCode) + "', N'" + Esc(Type) + "', N'" + Esc(Date) + "', N'" + Esc(RepeatDate) + "')");
                     command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                                             // The key values are escaped twice because they are
                                             // literals inside the stored WHERE text, which is
                                             // itself a literal here: O'Neil becomes O''''Neil in
                                             // this command, is stored as O''Neil, and reads as
                                             // O'Neil when that clause runs. 'i' marks an insert.
                                             command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Vaccine','WHERE        (Vaccine_ID = N''" + Esc(Esc(ID)) + "'' and Vaccine_LabCode = N''" + Esc(Esc(LabCode)) + "'')','i')");
                    
                    return DLSQLC.DLSQLC.ExecuteSql(command);
                
                
            }
            catch
            {
              
                return false;
            }                

          
        }
        /// <summary>
        /// ID is the new vaccine ID and ID2 the current one; the row is found by ID2 and LabCode,
        /// and LabCode is not changed.
        /// </summary>
        public bool Update(string OnlineUser, string ID, string LabCode, string PersonelCode, string VaccineCode, string Type, string Date, string RepeatDate, string ID2)
        {

            // True only while this call holds an open transaction, so the catch rolls back only
            // what it began.
            bool began = false;
            try
            {
                // If BeginTransaction returns false, this block is skipped and EndTransaction()
                // below is still called, and its result is returned.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    began = true;
                     
                    eventname = "ویرایش واکسنی به کد " + ID2.ToString()  ;


                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("UPDATE       Vaccine SET                Vaccine_ID = N'" + Esc(ID) + "', Vaccine_PersonelCode = N'" + Esc(PersonelCode) + "', Vaccine_VaccineCode = N'" + Esc(VaccineCode) + "', Vaccine_Type = N'" + Esc(Type) + "', Vaccine_Date = N'" + Esc(Date) + "', Vaccine_RepeatDate = N'" + Esc(RepeatDate) + "' WHERE        (Vaccine_ID = N'" + Esc(ID2) + "' and Vaccine_LabCode = N'" + Esc(LabCode) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Vaccine','WHERE        (Vaccine_ID = N''" + Esc(Esc(ID2)) + "'' and Vaccine_LabCode = N''" + Esc(Esc(LabCode)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        // Cleared before the explicit rollback so the catch cannot end the
                        // transaction again.
                        began = false;
                        DLSQLC.DLSQLC.EndTransaction(false);
                        return false;
                    }

                
                    // When the ID changed, Delete runs for ID2 inside the same transaction and
                    // adds its own Event and EventLog rows; its result is not checked.
                    if (ID!=ID2)
                    Delete(OnlineUser,ID2,LabCode);
                    
                }

                began = false;
                return DLSQLC.DLSQLC.EndTransaction();

               
            }
            catch
            {
                if (began)
                    DLSQLC.DLSQLC.EndTransaction(false);
                return false ;
            }                
          
        }

        /// <summary>
        /// Marks the row instead of removing it: DeleteDescribtion gets a text naming OnlineUser,
        /// so the EventLog row uses 'u'.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string ID,string Labcode)
        {


            try
            {
                
                eventname = "حذف واکسنی به کد " + ID.ToString();



                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE Vaccine SET DeleteDescribtion = N'حذف شده توسط " + Esc(OnlineUser) + "' WHERE        (Vaccine_Id = N'" + Esc(ID) + "' and Vaccine_LabCode = N'" + Esc(Labcode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Vaccine','WHERE        (Vaccine_ID = N''" + Esc(Esc(ID)) + "'' and Vaccine_LabCode = N''" + Esc(Esc(Labcode)) + "'')','u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
                
            }
            catch
            {

                return false;
            }                


        }
        /// <summary>
        /// Removes the matching row outright and logs 'd'; Update also calls this when an ID
        /// changes.
        /// </summary>
        public bool Delete(string OnlineUser, string ID,string Labcode)
        {


            try
            {
                
                eventname = "حذف واکسنی به کد " + ID.ToString();



                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE FROM Vaccine WHERE        (Vaccine_Id = N'" + Esc(ID) + "' and Vaccine_LabCode = N'" + Esc(Labcode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Vaccine','WHERE        (Vaccine_ID = N''" + Esc(Esc(ID)) +   "'' and Vaccine_LabCode = N''" + Esc(Esc(Labcode)) + "'')','d')");
                
                return DLSQLC.DLSQLC.ExecuteSql(command);
                
            }
            catch
            {

                return false;
            }                


        }

        /// <summary>
        /// where is appended unescaped right after the view name VaccineR, so it must start with a
        /// space, e.g. " WHERE ..."; an empty string returns every row.
        /// </summary>
        public DataSet  GetAllList(string OnlineUser, string where)
        {

            try
            {
                eventname = "گزارش گیری کل از واکسن ها:";
                return DLSQLC.DLSQLC.sqlselect("SELECT        * FROM            VaccineR" + where);
            }
            catch
            {

                return null;
            }

        }

        /// <summary>
        /// At most one row: the top Vaccine_Id, by the column's sort order, among rows whose lab
        /// code starts with Labcode.
        /// </summary>
        private DataSet GetAllListNext(string Labcode)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* FROM            Vaccine WHERE        (Vaccine_LabCode like N'" + Esc(Labcode) + "%') order by Vaccine_Id desc");
            }
            catch
            {

                return null;
            }

        }

     
        /// <summary>
        /// option 1 matches the vaccine ID, option 2 the personnel code, and any other value
        /// returns null. Labcode is a LIKE prefix, so "12" also matches lab "123".
        /// </summary>
        public DataSet GetKhastList(string value, string Labcode, int option,string OnlineUser)
        {

            try
            {

                if (option == 1)
                {
                    eventname = "گزارش از واکسنی به کد:" + value.ToString();
                   
                    return DLSQLC.DLSQLC.sqlselect("SELECT   * FROM            Vaccine WHERE        (Vaccine_Id = N'" + Esc(value) + "' and Vaccine_LabCode Like N'" + Esc(Labcode) + "%')");
                }
                else if (option == 2)
                {
                    eventname = "گزارش از واکسنی به کد:" + value.ToString();

                    return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Vaccine WHERE        (Vaccine_PersonelCode = N'" + Esc(value) + "' and Vaccine_LabCode like N'" + Esc(Labcode) + "%')");
                }

                return null;
            }
            catch
            {

                return null;
            }


        }

        /// <summary>
        /// Same query as option 1 above, without touching eventname; IsVaccine depends on it.
        /// </summary>
        private DataSet GetKhastList(string value, string Labcode)
        {

            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            Vaccine WHERE        (Vaccine_Id = N'"+Esc(value)+"' and Vaccine_LabCode like N'"+Esc(Labcode)+"%')");
            }
            catch
            {

                return null;
            }


        }

        /// <summary>
        /// Each argument is a LIKE prefix and all five must hold; an empty string matches any
        /// non-null value in its column.
        /// </summary>
        public DataSet GetLikeList(string Pcode, string Name, string MeliCode, string VId,string labCode)
        {

            try
            {

                return DLSQLC.DLSQLC.sqlselect("select * from VaccineR WHERE (Vaccine_PersonelCode like N'" + Esc(Pcode) + "%' and Personel_name like N'" + Esc(Name) + "%' and Personel_MeliCode like N'" + Esc(MeliCode) + "%' and Vaccine_VaccineCode like N'" + Esc(VId) + "%' and Vaccine_LabCode like N'" + Esc(labCode) + "%')");
            }
            catch
            {

                return null;
            }


        }

        /// <summary>
        /// There is no try here, so a null DataSet or a non-numeric first column throws to the
        /// caller.
        /// </summary>
        public string GetNextCode(string Labcode)
        { DataSet ds = GetAllListNext(Labcode);
            long max = 0;
            // The loop sees at most one row: a first-column value of 41 gives "42", and no rows
            // gives "0".
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= max )
                {

                    max = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }



        /// <summary>
        /// True only when exactly one row matches; zero or several rows, or a null DataSet caught
        /// as an exception, give false.
        /// </summary>
        public bool IsVaccine(string ID,string Labcode)
        {
            try
            {
                if (GetKhastList(ID,Labcode).Tables[0].Rows.Count == 1)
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

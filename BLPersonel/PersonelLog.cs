/*
 * Keeps PersonelLog rows through the static DLSQLC.DLSQLC helper, building SQL as text with quotes
 * doubled by Esc. Each write passes a three-command batch to ExecuteSql: the PersonelLog change,
 * an Event row with the user and local short date and time, and an EventLog row holding a WHERE
 * clause and an operation letter. Reads return a DataSet, or null when the helper throws.
 * GetNextCode and IsPersonelLog build on the private queries.
 */
using System;
using System.Data;
using DLSQLC;
using System.Data.SqlClient;

namespace BLPersonel
{
   public class PersonelLog
   {

       /// <summary>
       /// Event description, overwritten by each write before its batch is built.
       /// </summary>
       private string eventname = "";
       private SqlCommand[] command;



       public PersonelLog()
        {

            eventname = "";

        }

        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted literal; null stays null and
        /// concatenates as empty text.
        /// </summary>
        private static string Esc(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public bool Insert(string OnlineUser, string Id, string PCode,string LabCode, string LogCode, string Log, string Date)
        {


            try
            {

                
                // Any exception, including Id.ToString() on a null Id, is caught and reported as
                // false.
                eventname = "اضافه شدن  به کد :" + Id.ToString() ;

                command = new SqlCommand[3];
                // Arguments come as LogCode then Log, while the column list puts Log first; each
                // value still lands in its named column. Id is written without the N prefix.
                command[0] = new SqlCommand("INSERT INTO PersonelLog (PersonelLog_Id,PersonelLog_PCode,PersonelLog_LabCode,PersonelLog_Log,PersonelLog_LogCode,PersonelLog_Date) VALUES ('" + Esc(Id) + "',N'" + Esc(PCode) + "',N'" + Esc(LabCode) + "',N'" + Esc(Log) + "',N'" + Esc(LogCode) + "',N'" + Esc(Date) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // Id and LabCode are escaped twice because they sit inside the stored WHERE text,
                // itself a literal in this command; 'i' marks an insert.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'PersonelLog','WHERE        (PersonelLog_Id = N''" + Esc(Esc(Id)) + "'' and PersonelLog_LabCode=N''" + Esc(Esc(LabCode)) + "'')','i')");

                return DLSQLC.DLSQLC.ExecuteSql(command);

                
            }
            catch
            {
              
                return false;
            }


        }


        /// <summary>
        /// Argument order here is Log then LogCode, the reverse of Insert. The row is found by Id2
        /// and LabCode; LabCode is written back unchanged, while Id may change.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string PCode,string LabCode, string Log, string LogCode, string Date, string Id2)
        {


          


            try
            {

              
                
                // The event text uses the new Id, while the EventLog key below uses the old Id2.
                eventname = "ویرایش  به کد:" + Id.ToString();


                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE PersonelLog SET PersonelLog_Id='" + Esc(Id) + "',PersonelLog_PCode=N'" + Esc(PCode) + "',PersonelLog_LabCode=N'" + Esc(LabCode) + "',PersonelLog_Log=N'" + Esc(Log) + "',PersonelLog_LogCode=N'" + Esc(LogCode) + "',PersonelLog_Date=N'" + Esc(Date) + "' Where (PersonelLog_Id='" + Esc(Id2) + "' and PersonelLog_LabCode=N'" + Esc(LabCode) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'PersonelLog','WHERE        (PersonelLog_Id = N''" + Esc(Esc(Id2)) + "'' and PersonelLog_LabCode=N''" + Esc(Esc(LabCode)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);


             
               
            
            }
            catch
            {
          
                return false;
            }
               
         
          

        }


        public bool Delete(string OnlineUser, string Id2,string LabCode)
        {


            try
            {

                
                eventname = "حذف  به کد:" + Id2.ToString();


                command = new SqlCommand[3];
                // Matches on PersonelLog_Id alone, so every row with Id2 is removed whatever its
                // lab; the logged key still includes LabCode.
                command[0] = new SqlCommand("DELETE  FROM PersonelLog Where (PersonelLog_Id='" + Esc(Id2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'PersonelLog','WHERE        (PersonelLog_Id = N''" + Esc(Esc(Id2)) + "'' and PersonelLog_LabCode=N''" + Esc(Esc(LabCode)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);


               
            }
            catch
            {
              
                return false;
            }

             
                  
            
          

        }


        /// <summary>
        /// OnlineUser is not used; the whole table is returned.
        /// </summary>
        public DataSet GetAllList(string  OnlineUser)
        {

            try
            {


             

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelLog");


            }
            catch
            {
               
                return null;
            }
               
          


        }
        

        /// <summary>
        /// Same query as the public overload; GetNextCode reads through this one.
        /// </summary>
        private DataSet GetAllList()
        {

            try
            {
               
             



                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelLog");


            }
            catch
            {
               

                return null;
            }
               
          


        }

        /// <summary>
        /// Exact match on PersonelLog_Id across all labs; OnlineUser is not used.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser,string Id2)
        {

            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelLog Where (PersonelLog_Id='" + Esc(Id2) + "')");
            }
            catch
            {
          
                return null;
            }
               
           


        }

        public DataSet GetPersonelLogList(string OnlineUser, string Pcode)
        {

            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelLog Where (PersonelLog_PCode='" + Esc(Pcode) + "')");
            }
            catch
            {

                return null;
            }



        }

        /// <summary>
        /// Adds an exact, not LIKE, match on lab code to the personnel-code filter.
        /// </summary>
        public DataSet GetPersonelLogList(string OnlineUser, string Pcode,string LabCode)
        {

            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelLog Where (PersonelLog_PCode='" + Esc(Pcode) + "' and PersonelLog_LabCode='" + Esc(LabCode) + "')");
            }
            catch
            {

                return null;
            }



        }
        

        private DataSet GetKhastList(string Id2)
        {

            try
            {
               

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelLog Where (PersonelLog_Id='" + Esc(Id2) + "')");
            }
            catch
            {
              

                return null;
            }
               
         


        }


        /// <summary>
        /// Log is compared with the PersonelLog_LogCode column.
        /// </summary>
        private DataSet GetKhastList(string PCode, string LabCode, string Log)
        {

            try
            {


                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM PersonelLog Where (PersonelLog_PCode='" + Esc(PCode) + "' and PersonelLog_LabCode='" + Esc(LabCode) + "' and PersonelLog_LogCode='" + Esc(Log) + "')");
            }
            catch
            {


                return null;
            }



        }
        

        /// <summary>
        /// Scans every row across all labs and returns one more than the largest non-negative
        /// first-column value: for values 3, 7, 5 max goes 4, then 8, then stays 8, giving "8"; an
        /// empty table gives "0". There is no try, so a null DataSet or a non-numeric value throws.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            long max = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= max)
                {

                    max = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }


        /// <summary>
        /// True only for exactly one row with that Id in any lab; zero rows, several rows or a
        /// failed query give false.
        /// </summary>
        public bool IsPersonelLog(string Id2)
        {
            try
            {
                if (GetKhastList(Id2).Tables[0].Rows.Count == 1)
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

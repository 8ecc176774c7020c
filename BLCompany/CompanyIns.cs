/*
 * Reads and writes rows of the CompanyIns table, each linking a company code to a named entry.
 * Each write method builds three SQL commands in the command field and hands them together to
 * DLSQLC.ExecuteSql. The three are the data change, an Event row carrying eventname and the user,
 * and an EventLog row recording the table, a WHERE clause for the affected key and an operation
 * letter. Reads return the DataSet from DLSQLC.sqlselect, and an exception in any of these methods
 * becomes false or null.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLCompany
{
   public class CompanyIns
    {
        /// <summary>
        /// Holds the batch of the most recent write; each Insert, Update or Delete replaces it with
        /// a new three-element array.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Overwritten by each write method before it is embedded in the Event insert, so its value
        /// only matters within the call that set it.
        /// </summary>
        private string eventname = "";
        public CompanyIns()
        {
            eventname = "";
        }

           private static string SqlText(string value)
           {
               return value == null ? null : value.Replace("'", "''");
           }

           public bool Insert(string OnlineUser, string Id, string CompanyId,string InsName)
           {
            try
            {
             
                    eventname = "اضافه شدن  به کد :" + Id.ToString();
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("INSERT INTO CompanyIns (CompanyIns_Id,CompanyIns_CompanyId,CompanyIns_InsName) VALUES ('" + SqlText(Id) + "','" + SqlText(CompanyId) + "',N'" + SqlText(InsName) + "')");
                    // Date and time come from DateTime.Now, formatted with the current culture's
                    // short date and time patterns.
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The key is stored as a string literal that itself contains a quoted literal,
                    // so quotes are doubled twice. An Id of a'b becomes a''''b in the statement
                    // and is stored as Where (CompanyIns_Id='a''b'), which is again a valid
                    // clause.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'CompanyIns','Where (CompanyIns_Id=''" + SqlText(SqlText(Id)) + "'')','i')");
                    return DLSQLC.DLSQLC.ExecuteSql(command);
              
            }
            catch
            { return false; }
           }
           public bool Update(string OnlineUser, string Id, string CompanyId, string InsName, string Id2)
           {
               try
               {
               
                   eventname = "ویرایش  به کد:" + Id.ToString();
                   command = new SqlCommand[3];
                   // Id2 is the key being matched and Id may replace it; the EventLog row below
                   // records Id2 together with the letter 'u'.
                   command[0] = new SqlCommand("UPDATE CompanyIns SET CompanyIns_Id='" + SqlText(Id) + "',CompanyIns_CompanyId='" + SqlText(CompanyId) + "',CompanyIns_InsName=N'" + SqlText(InsName) + "' Where (CompanyIns_Id='" + SqlText(Id2) + "')");
                   command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                   command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'CompanyIns','Where (CompanyIns_Id=''" + SqlText(SqlText(Id2)) + "'')','u')");
                   return DLSQLC.DLSQLC.ExecuteSql(command);
            
               }
               catch
               { return false; }
           }
           public bool Delete(string OnlineUser, string Id2)
           {
               try
               {
              
                   eventname = "حذف  به کد:" + Id2.ToString();
                   command = new SqlCommand[3];
                   // Removes the row matching Id2 and logs it with 'd', writing the same Event and
                   // EventLog pair as Insert.
                   command[0] = new SqlCommand("DELETE  FROM CompanyIns Where (CompanyIns_Id='" + SqlText(Id2) + "')");
                   command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                   command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'CompanyIns','Where (CompanyIns_Id=''" + SqlText(SqlText(Id2)) + "'')','d')");
                   return DLSQLC.DLSQLC.ExecuteSql(command);
               }
               catch
               { return false; }
           }
           public DataSet GetAllList()
           {
               try
               {
                   return DLSQLC.DLSQLC.sqlselect("SELECT * FROM CompanyIns");
               }
               catch { return null; }
           }
           public DataSet GetAllList(string companyCode)
           {
               try
               {
                   // Filters on CompanyIns_CompanyId, so a company code with no entries gives an
                   // empty table rather than null.
                   return DLSQLC.DLSQLC.sqlselect("SELECT * FROM CompanyIns Where (CompanyIns_CompanyId='"+SqlText(companyCode)+"')");
               }
               catch { return null; }
           }
           public DataSet GetKhastList(string OnlineUser, string Id2)
           {
               
                   try
                   {
                       return DLSQLC.DLSQLC.sqlselect("SELECT * FROM CompanyIns Where (CompanyIns_Id='" + SqlText(Id2) + "')");
                   }
                   catch
                   { return null; }
              
           }
           private DataSet GetKhastList( string Id2)
           {
             
                   try
                   {
                       return DLSQLC.DLSQLC.sqlselect("SELECT * FROM CompanyIns Where (CompanyIns_Id='" + SqlText(Id2) + "')");
                   }
                   catch
                   { return null; }
           }
           public string GetNextCode()
           {
               DataSet ds = GetAllList();
               long id = 0;
               // Same max-plus-one scan over the first column of every CompanyIns row: ids 2 and 9
               // give "10", and an empty table gives "0".
               for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
               {
                   if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= id)
                   {
                       id = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                   }
               }
               return id.ToString();
           }
           public bool IsCompanyIns(string Id2)
           {
               try
               {
                   // True only when exactly one row has this id; no match, duplicates or a failed
                   // query all give false.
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

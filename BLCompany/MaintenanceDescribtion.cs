/*
 * Reads and writes MaintenanceDescribtion rows, each keyed by the pair of its own id and the id of
 * the maintenance record it belongs to. Insert, Update and Delete each send DLSQLC.ExecuteSql a
 * batch of three: the data statement, an Event row, and an EventLog row whose stored WHERE clause
 * names both key columns. Maintenance calls these inside its own transaction. It also uses
 * GetNextCode and IsMaintenanceDescribtion, which read the table directly, to choose between
 * insert and update.
 */
using System;
using System.Data;
using System.Data.SqlClient;


namespace BLCompany
{
  public  class MaintenanceDescribtion
    {
        SqlCommand[] command;
        private string eventname = "";
        public MaintenanceDescribtion()
        {
            eventname = "";
        }

           /// <summary>
           /// Same quote doubling as in the other classes; PeriodId also passes through it and is
           /// written as an N'' Unicode literal like the text fields.
           /// </summary>
           private static string SqlText(string value)
           {
               return value == null ? null : value.Replace("'", "''");
           }

           /// <summary>
           /// Writes one description row; Maintenance supplies id from its Icode numbering and
           /// MaintenanceID as the header id.
           /// </summary>
           public bool Insert(string OnlineUser, string id, string MaintenanceID, string Title, string PeriodId, string Question, string AgreeText, string Describtion)
           {
               try
               {
                 
                       eventname = "اضافه شدن  به کد :" + id.ToString();
                       command = new SqlCommand[3];
                       // Only id and MaintenanceID are plain literals. Title, period id, question,
                       // agree text and description are N'' literals, so non-Latin text is stored
                       // as Unicode.
                       command[0] = new SqlCommand("INSERT INTO MaintenanceDescribtion (MaintenanceDes_id,MaintenanceDes_MaintenanceID,MaintenanceDes_Title,MaintenanceDes_PeriodId,MaintenanceDes_Question,MaintenanceDes_AgreeText,MaintenanceDes_Describtion) VALUES ('" + SqlText(id) + "','" + SqlText(MaintenanceID) + "',N'" + SqlText(Title) + "',N'" + SqlText(PeriodId) + "',N'" + SqlText(Question) + "',N'" + SqlText(AgreeText) + "',N'" + SqlText(Describtion) + "')");
                       command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                       // The stored clause begins with a space and matches both key parts. Quotes
                       // are doubled twice, so an id of a'b is stored as MaintenanceDes_id='a''b'.
                       command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceDescribtion',' Where (MaintenanceDes_id=''" + SqlText(SqlText(id)) + "'' and MaintenanceDes_MaintenanceID=''" + SqlText(SqlText(MaintenanceID)) + "'')','i')");
                       return DLSQLC.DLSQLC.ExecuteSql(command);
                 
               }
               catch
               { return false; }
           }
           /// <summary>
           /// The first eight arguments mirror Insert, and the last two are the key pair currently
           /// stored.
           /// </summary>
           public bool Update(string OnlineUser, string id, string MaintenanceID, string Title, string PeriodId, string Question, string AgreeText, string Describtion, string id2, string MaintenanceID2)
           {
               try
               {
                   
                       eventname = "ویرایش  به کد:" + id.ToString();
                       command = new SqlCommand[3];
                       // id and MaintenanceID can move the row to a new key pair, while the WHERE
                       // clause and the log use id2 and MaintenanceID2. Maintenance passes the
                       // same values for both pairs, so the key stays put.
                       command[0] = new SqlCommand("UPDATE MaintenanceDescribtion SET MaintenanceDes_id='" + SqlText(id) + "',MaintenanceDes_MaintenanceID='" + SqlText(MaintenanceID) + "',MaintenanceDes_Title=N'" + SqlText(Title) + "',MaintenanceDes_PeriodId=N'" + SqlText(PeriodId) + "',MaintenanceDes_Question=N'" + SqlText(Question) + "',MaintenanceDes_AgreeText=N'" + SqlText(AgreeText) + "',MaintenanceDes_Describtion=N'" + SqlText(Describtion) + "' Where (MaintenanceDes_id='" + SqlText(id2) + "' and MaintenanceDes_MaintenanceID='" + SqlText(MaintenanceID2) + "')");
                       command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                       command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceDescribtion',' Where (MaintenanceDes_id=''" + SqlText(SqlText(id2)) + "'' and MaintenanceDes_MaintenanceID=''" + SqlText(SqlText(MaintenanceID2)) + "'')','u')");
                       return DLSQLC.DLSQLC.ExecuteSql(command);
                
               }
               catch
               { return false; }
           }
           public bool Delete(string OnlineUser, string id2, string MaintenanceID2)
           {
               try
               {
                      eventname = "حذف  به کد:" + id2.ToString();
                       command = new SqlCommand[3];
                       // Both key parts must match, so the same id under another maintenance
                       // record is left alone.
                       command[0] = new SqlCommand("DELETE  FROM MaintenanceDescribtion Where (MaintenanceDes_id='" + SqlText(id2) + "' and MaintenanceDes_MaintenanceID='" + SqlText(MaintenanceID2) + "')");
                       command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                       command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'MaintenanceDescribtion',' Where (MaintenanceDes_id=''" + SqlText(SqlText(id2)) + "'' and MaintenanceDes_MaintenanceID=''" + SqlText(SqlText(MaintenanceID2)) + "'')','d')");
                       return DLSQLC.DLSQLC.ExecuteSql(command);
                  
               }
               catch
               { return false; }
           }
           public DataSet GetAllList(string OnlineUser)
           {
              
                  
                       try
                       {
                           return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceDescribtion");
                       }
                       catch
                       { return null; }
                 
              
           }
           private DataSet GetAllList()
           {
               try
               {
                   // Feeds GetNextCode with every row in the table, so description numbering is
                   // shared across all maintenance records.
                   return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceDescribtion");
               }
               catch { return null; }
           }
           public DataSet GetKhastList(string OnlineUser, string id2, string MaintenanceID2)
           {
               
                   try
                   {
                       return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceDescribtion Where (MaintenanceDes_id='" + SqlText(id2) + "' and MaintenanceDes_MaintenanceID='" + SqlText(MaintenanceID2) + "')");
                   }
                   catch
                   { return null; }
              
           }
           private DataSet GetKhastList( string id2, string MaintenanceID2)
           {
          
                   try
                   {
                       return DLSQLC.DLSQLC.sqlselect("SELECT * FROM MaintenanceDescribtion Where (MaintenanceDes_id='" + SqlText(id2) + "' and MaintenanceDes_MaintenanceID='" + SqlText(MaintenanceID2) + "')");
                   }
                   catch
                   { return null; }
              
           }
           public string GetNextCode()
           {
               DataSet ds = GetAllList();
               long id = 0;
               // Takes one more than the largest first-column value: ids 5, 12, 8 give "13", and
               // an empty table gives "0". A null DataSet or a non-numeric id throws, and
               // Maintenance's catch turns that into false.
               for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
               {
                   if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= id)
                   {
                       id = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                   }
               }
               return id.ToString();
           }
           public bool IsMaintenanceDescribtion(string id2, string MaintenanceID2)
           {
               try
               {
                   // True only for exactly one row with this key pair. Zero rows or a failed query
                   // (null DataSet, caught) give false, and Maintenance then inserts.
                   if (GetKhastList(id2, MaintenanceID2).Tables[0].Rows.Count == 1)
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

/*
 * Stores maintenance records, each made of a Maintenance header row and a set of
 * MaintenanceDescribtion rows passed in as '|'-separated strings. Insert and Update first end any
 * open transactions and begin a new one through DLSQLC. They then write the header with its Event
 * and EventLog rows, insert or update each description through a MaintenanceDescribtion instance,
 * and finish with EndTransaction. Delete and the readers send one batch or one query, and
 * exceptions become false or null. Display reads come from the VMaintenance and VMaintenanceDes
 * views, while code and existence checks read the Maintenance table.
 */
using System;
using System.Data;
using System.Data.SqlClient;


namespace BLCompany
{
  public  class Maintenance
    {
        SqlCommand[] command;
        private string eventname = "";
        public Maintenance()
        {
            eventname = "";
        }

        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Each des entry must split on '|' into at least six parts: [0] an existing description
        /// id, then title, period id, question, agree text and description. Fewer parts throw, and
        /// the outer catch returns false.
        /// </summary>
        public bool Insert(string OnlineUser, string id, string CompanyId, string CompnayInsId, string[] des)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + id.ToString();
                command = new SqlCommand[3];
                MaintenanceDescribtion md = new MaintenanceDescribtion();
                long Icode;

                // Runs before BeginTransaction. If BeginTransaction returns false, nothing is
                // written and the method returns whatever EndTransaction returns.
                DLSQLC.DLSQLC.EndTransactionAll();
              
                if (DLSQLC.DLSQLC.BeginTransaction())
                {


                    command[0] = new SqlCommand("INSERT INTO Maintenance (Maintenance_id,Maintenance_CompanyId,Maintenance_CompnayInsId) VALUES ('" + SqlText(id) + "','" + SqlText(CompanyId) + "','" + SqlText(CompnayInsId) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Maintenance','Where (Maintenance_id=''" + SqlText(SqlText(id)) + "'')','i')");

                    // The header goes first, and a false from ExecuteSql returns at once, before
                    // any description is touched.
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {

                        return false;
                    }


                     // Read once before the loop, and new descriptions take Icode plus their
                     // index. With Icode 10 and three entries where entry 1 already exists, the
                     // inserted ids are "10" and "12". GetNextCode counts every
                     // MaintenanceDescribtion row, not only this record's.
                     Icode = Convert.ToInt64(md.GetNextCode());

                    for (int i = 0; i < des.Length; i++)
                    {
                        string[] data = des[i].Split('|');
                        // Matches on the pair (data[0], id). Exactly one existing row means
                        // update; anything else, including a blank data[0], means insert.
                        if (!md.IsMaintenanceDescribtion(data[0], id))
                        {
                            if (!md.Insert(OnlineUser, (Icode + i).ToString(), id, data[1], data[2], data[3], data[4], data[5])) {
                               
                                return false; 
                            }
                        }
                        else
                        {
                            // Passes data[0] and id as both the new and the old key, so the row
                            // keeps its key and only its five text fields are rewritten.
                            if (!md.Update(OnlineUser,
                                           data[0],
                                                 id,
                                         data[1], data[2],
                                         data[3], data[4],
                                         data[5], data[0],
                                         id))
                            {
                              
                                return false;
                            }


                        }
                    }
                }



                // Reached after every entry succeeds, or directly when BeginTransaction fails; its
                // result is the method's result.
                return   DLSQLC.DLSQLC.EndTransaction();

            }
            catch
            { return false; }
        }
        public bool Update(string OnlineUser, string id, string CompanyId, string[] des, string CompnayInsId, string id2)
           {
               try
               {
                   eventname = "ویرایش  به کد:" + id.ToString();
                   command = new SqlCommand[3];
                   MaintenanceDescribtion md = new MaintenanceDescribtion();
                   long Icode;

                   
                  
                   DLSQLC.DLSQLC.EndTransactionAll();
                   if (DLSQLC.DLSQLC.BeginTransaction())
                   {
                       // id2 selects the header and id may replace it. The EventLog row records
                       // the new id, and the descriptions below are looked up and written under
                       // id.
                       command[0] = new SqlCommand("UPDATE Maintenance SET Maintenance_id='" + SqlText(id) + "',Maintenance_CompanyId='" + SqlText(CompanyId) + "',Maintenance_CompnayInsId='" + SqlText(CompnayInsId) + "' Where (Maintenance_id='" + SqlText(id2) + "')");
                       command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                       command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Maintenance','Where (Maintenance_id=''" + SqlText(SqlText(id)) + "'')','u')");

                       if (!DLSQLC.DLSQLC.ExecuteSql(command))
                       {
                           return false;
                       }

                       // Same numbering as Insert: with Icode 20 and entries 0 and 1 both new,
                       // they get "20" and "21".
                       Icode = Convert.ToInt64(md.GetNextCode());
                       for (int i = 0; i < des.Length; i++)
                       {
                           string[] data = des[i].Split('|');
                           if (!md.IsMaintenanceDescribtion(data[0], id))
                           {
                               if (!md.Insert(OnlineUser, (Icode + i).ToString(), id, data[1], data[2], data[3], data[4], data[5])) 
                               {
                                 
                                   return false; 
                               }
                           }
                           else
                           {
                               if (!md.Update(OnlineUser,
                                              data[0],
                                                    id,
                                            data[1], data[2],
                                            data[3], data[4],
                                            data[5], data[0],
                                            id))
                               {
                                  
                                   return false;
                               }
                           }
                       }
                   }
                   return DLSQLC.DLSQLC.EndTransaction();

               }
               catch
               { return false; }
           }
           public bool Delete(string OnlineUser, string id2)
           {
               try
               {
                   
                   eventname = "حذف  به کد:" + id2.ToString();
                   command = new SqlCommand[3];
                   // Only the Maintenance row is deleted, with no transaction calls; this method
                   // leaves description rows untouched.
                   command[0] = new SqlCommand("DELETE  FROM Maintenance Where (Maintenance_id='" + SqlText(id2) + "')");
                   command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                   command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Maintenance','Where (Maintenance_id=''" + SqlText(SqlText(id2)) + "'')','d')");
                   return DLSQLC.DLSQLC.ExecuteSql(command);
               }
               catch
               { return false; }
           }
           public DataSet GetAllList(string OnlineUser)
           {
               
                   try
                   {
                       return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VMaintenance");
                   }
                   catch { return null; }
              
           }
           private DataSet GetAllList()
           {
               try
               {
                   return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Maintenance");
               }
               catch { return null; }
           }
           public DataSet GetKhastList( string id2)
           {
           
                   try
                   {
                       return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VMaintenanceDes Where (Maintenance_id='" + SqlText(id2) + "')");
                   }
                   catch
                   { return null; }
          
           }
           public DataSet GetKhastList( string CompanyId, string CompnayInsId)
           {
               
                   try
                   {
                       // Both the company code and the entry id must match.
                       return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VMaintenanceDes Where (Maintenance_CompanyId='" + SqlText(CompanyId) + "' and Maintenance_CompnayInsId='" + SqlText(CompnayInsId) + "')");
                   }
                   catch
                   { return null; }
             
           }
           private DataSet GetKhastListtop( string id2)
           {
            
                   try
                   {
                       // top(1) caps the result at one row, so IsMaintenance sees a count of 0 or
                       // 1.
                       return DLSQLC.DLSQLC.sqlselect("SELECT top(1)* FROM Maintenance Where (Maintenance_id='" + SqlText(id2) + "')");
                   }
                   catch
                   { return null; }
              
           }
           public string GetNextCode()
           {
               DataSet ds = GetAllList();
               long id = 0;
               // Max-plus-one over the first column of the Maintenance rows: ids 1 and 4 give "5",
               // and an empty table gives "0".
               for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
               {
                   if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= id)
                   {
                       id = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                   }
               }
               return id.ToString();
           }
           public bool IsMaintenance(string id2)
           {
               try
               {
                   // Because of top(1), any number of matching rows gives true, unlike the
                   // exactly-one checks in the other classes; a failed query gives false.
                   if (GetKhastListtop(id2).Tables[0].Rows.Count == 1)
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

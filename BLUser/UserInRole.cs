/*
 * Manages rows of the UserInRole table, each linking a user name, a lab code and a role id,
 * through the static DLSQLC data layer. Each write method (Insert, Update, DeleteLogical, Delete)
 * fills the shared command field with three SqlCommands: the table change itself, an Event row
 * holding the event text, the acting user and the current date and time, and an EventLog row
 * holding a WHERE clause that identifies the affected rows. The whole array goes to
 * DLSQLC.ExecuteSql in one call. Read methods return DataSets from DLSQLC.sqlselect. Except
 * GetNextCode, every public method catches any exception and reports it as false or null instead
 * of throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;

namespace BLUser
{
    public class  UserInRole
    {
        /// <summary>
        /// Replaced with a new three-element array at the start of each write method, so an
        /// instance keeps only its most recent batch.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Event text for the Event row, set at the start of each write or report method before any
        /// SQL is built.
        /// </summary>
        string eventname = "";
        public  UserInRole() {

            eventname = "";
        }

        public bool Insert ( string OnlineUser,string UserName, string LabCode, string RoleId, bool replacing = false) {
            try
            {
                // A null UserName makes ToString throw here, and the catch turns that into false
                // before any command is built.
                eventname = "اضافه شدن  به کد :" + UserName.ToString();

                command = new System.Data.SqlClient.SqlCommand[3];
                string code;
                // The row id is plain concatenation, e.g. "ali", "L1" and "R2" give "aliL1R2".
                code = UserName + LabCode + RoleId;
                // With replacing set to true the existence check is skipped and the insert always
                // runs. Otherwise, if exactly one matching row already exists, nothing is written.
                if (replacing || !IsUserInRole(LabCode, RoleId, UserName))
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO UserInRole "
                    + "(UserRole_Id,UserRole_UserName,UserRole_LabCode,UserRole_RoleId) VALUES "
                    + "(@Id,@UserName,@LabCode,@RoleId)");
                    command[0].Parameters.AddWithValue("@Id", code);
                    command[0].Parameters.AddWithValue("@UserName", UserName);
                    // Null lab codes and role ids are stored as empty strings rather than DBNull.
                    command[0].Parameters.AddWithValue("@LabCode", LabCode ?? "");
                    command[0].Parameters.AddWithValue("@RoleId", RoleId ?? "");

                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                    command[1].Parameters.AddWithValue("@EventName", eventname);
                    command[1].Parameters.AddWithValue("@EventUser", OnlineUser ?? "");
                    // Date and time are stored as short strings in the current culture's format.
                    command[1].Parameters.AddWithValue("@EventDate", DateTime.Now.ToShortDateString());
                    command[1].Parameters.AddWithValue("@EventTime", DateTime.Now.ToShortTimeString());

                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'UserInRole',@ColumnKey,'u')");
                    // The key is stored as literal WHERE text rather than run as SQL here. Escape
                    // doubles quotes so that each value stays inside its N'...' literal.
                    command[2].Parameters.AddWithValue("@ColumnKey", "WHERE        (UserRole_LabCode=N'" + Escape(LabCode) + "' and UserRole_RoleId=N'" + Escape(RoleId) + "' and UserRole_UserName=N'" + Escape(UserName) + "')");

                    // The method's result is whatever ExecuteSql returns for the three commands.
                    return DLSQLC.DLSQLC.ExecuteSql(command);

                }
                // Reached only when the row already exists and replacing is false; this counts as
                // success.
                return true;

            }
            catch
            {
                return false;

            }
        }


        /// <summary>
        /// The arguments ending in 2 select the existing row, and the other three are its new
        /// values; OnlineUser goes only into the Event row.
        /// </summary>
        public bool Update(string OnlineUser,string UserName, string LabCode, string RoleId, string LabCode2, string RoleId2,string UserName2)
        {
            try
            {

                eventname = "ویرایش  به کد:" + UserName.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE UserInRole "
            + "SET UserRole_UserName=@UserName,UserRole_LabCode=@LabCode,UserRole_RoleId=@RoleId "
            + "Where (UserRole_LabCode=@LabCode2 and UserRole_RoleId=@RoleId2 and UserRole_UserName=@UserName2)");
                command[0].Parameters.AddWithValue("@UserName", UserName);
                command[0].Parameters.AddWithValue("@LabCode", LabCode ?? "");
                command[0].Parameters.AddWithValue("@RoleId", RoleId ?? "");
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2 ?? "");
                command[0].Parameters.AddWithValue("@RoleId2", RoleId2 ?? "");
                command[0].Parameters.AddWithValue("@UserName2", UserName2 ?? "");

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@EventDate", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", DateTime.Now.ToShortTimeString());

                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'UserInRole',@ColumnKey,'u')");
                // The logged key uses the old values, so it names the row as it was matched before
                // the update.
                command[2].Parameters.AddWithValue("@ColumnKey", "WHERE        (UserRole_LabCode=N'" + Escape(LabCode2) + "' and UserRole_RoleId=N'" + Escape(RoleId2) + "' and UserRole_UserName=N'" + Escape(UserName2) + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;

            }
        }


        /// <summary>
        /// Removes the single row that matches lab, role and user with a real DELETE, and logs it
        /// with command letter 'd'.
        /// </summary>
        public bool DeleteLogical(string OnlineUser,string LabCode2, string RoleId2,string UserName2)
        {
            try
            {

                eventname = "حذف  به کد:" + UserName2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("Delete  From UserInRole "
            + "Where (UserRole_LabCode=@LabCode2 and UserRole_RoleId=@RoleId2 and UserRole_UserName=@UserName2)");
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2 ?? "");
                command[0].Parameters.AddWithValue("@RoleId2", RoleId2 ?? "");
                // Unlike the lab and role values, a null user name is passed as is rather than
                // replaced with an empty string.
                command[0].Parameters.AddWithValue("@UserName2", UserName2);

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@EventDate", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", DateTime.Now.ToShortTimeString());

                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'UserInRole',@ColumnKey,'d')");
                command[2].Parameters.AddWithValue("@ColumnKey", "WHERE        (UserRole_LabCode=N'" + Escape(LabCode2) + "' and UserRole_RoleId=N'" + Escape(RoleId2) + "' and UserRole_UserName=N'" + Escape(UserName2) + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;

            }
        }


        /// <summary>
        /// RoleId is not part of the WHERE clause, so this removes every role of the user in that
        /// lab. The logged key matches the same two columns.
        /// </summary>
        public bool Delete(string OnlineUser,string LabCode2,  string UserName2)
        {
            try
            {

                eventname = "حذف  به کد:" + UserName2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("Delete  From UserInRole "
            + "Where (UserRole_LabCode=@LabCode2 and UserRole_UserName=@UserName2)");
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2 ?? "");
                command[0].Parameters.AddWithValue("@UserName2", UserName2);

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@EventDate", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", DateTime.Now.ToShortTimeString());

                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'UserInRole',@ColumnKey,'d')");
                command[2].Parameters.AddWithValue("@ColumnKey", "WHERE        (UserRole_LabCode=N'" + Escape(LabCode2) + "' and UserRole_UserName=N'" + Escape(UserName2) + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;

            }
        }


        /// <summary>
        /// Returns every UserInRole row, or null if the query throws. OnlineUser does not affect
        /// the query.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";

                return DLSQLC.DLSQLC.sqlselect("SELECT * "
           + "FROM UserInRole ");

            }
            catch
            {
                return null;

            }
        }


        /// <summary>
        /// Same query without event text, used by GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * "
           + "FROM UserInRole ");

            }
            catch
            {
                return null;

            }
        }


        /// <summary>
        /// The filter values are embedded in the query text through Escape, not passed as
        /// parameters.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser,string LabCode2, string RoleId2, string UserName2)
        {
            try
            {

                eventname = "گزارش کارمندی به کد:" + UserName2.ToString();

            return DLSQLC.DLSQLC.sqlselect("SELECT * "
     + "FROM UserInRole "
     + "Where (UserRole_LabCode=N'" + Escape(LabCode2) + "' and UserRole_RoleId=N'" + Escape(RoleId2) + "' and UserRole_UserName=N'" + Escape(UserName2) + "')");

            }
            catch
            {
                return null;

            }
        }


        /// <summary>
        /// Backs IsUserInRole and sets no event text.
        /// </summary>
        private DataSet GetKhastList( string LabCode2, string RoleId2, string UserName2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * "
         + "FROM UserInRole "
         + "Where (UserRole_LabCode=N'" + Escape(LabCode2) + "' and UserRole_RoleId=N'" + Escape(RoleId2) + "' and UserRole_UserName=N'" + Escape(UserName2) + "')");

            }
            catch
            {
                return null;

            }
        }



        /// <summary>
        /// Returns one more than the largest numeric value in the first column, e.g. values "3",
        /// "7" and "x" give "8", and an empty table gives "0". There is no catch here, so a query
        /// failure surfaces as an exception when ds.Tables is read.
        /// </summary>
        public string GetNextCode()
        {
            System.Data.DataSet ds;


            ds = GetAllList();
            long max = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                long id;
                // Non-numeric values are skipped. Testing id >= max keeps max at one above the
                // largest id seen so far.
                if (long.TryParse(ds.Tables[0].Rows[i][0].ToString(), out id) && id >= max)
                {
                    max = id + 1;
                }
            }


            return max.ToString();
        }


        /// <summary>
        /// True only when exactly one row matches all three values. Zero rows, several rows or any
        /// exception all give false.
        /// </summary>
        public bool IsUserInRole(string LabCode2, string RoleId2, string UserName2    )
        {
            try
            {

                // If GetKhastList returns null, reading Tables throws and the catch returns false.
                if (GetKhastList(LabCode2, RoleId2, UserName2).Tables[0].Rows.Count == 1)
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


        /// <summary>
        /// Doubles each single quote, e.g. O'Neil becomes O''Neil. A null value stays null.
        /// </summary>
        private static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        
    }
}

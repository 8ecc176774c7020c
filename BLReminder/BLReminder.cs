/*
 * Stores, changes and reads reminders in a SQL database through the DLSQLC helper. Insert, Update
 * and Delete each fill the shared command array with three parameterized commands: the Reminder
 * change itself, an Event row with a Persian label plus the key, the user and the current date and
 * time, and an EventLog row naming the Reminder table, a key clause and a one-letter command
 * index. The batch goes to DLSQLC.ExecuteSql, and its bool result is returned. The read methods
 * build query text by concatenation, passing values through Escape, and call DLSQLC.sqlselect.
 * Exceptions become false or null, except in GetNextCode.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;
namespace BLReminder
{
    public class BLReminder
    {
        #region Field
        /// <summary>
        /// Rebuilt on every write call, so after a call it holds only that call's three commands.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Shared state read by CreateEventCommand, so each write method must set it before
        /// building the event command.
        /// </summary>
        private String eventname = "";
        #endregion
        #region Ctor
        public BLReminder()
        {
            eventname="";            
        }
        #endregion
        #region Public&Private Method
        /// <summary>
        /// Every parameter is sent as a string, and a null value is stored as an empty string.
        /// </summary>
        private static void AddParameter(SqlCommand cmd, string name, string value)
        {
            cmd.Parameters.AddWithValue(name, value ?? "");
        }
        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, so O'Neil
        /// becomes O''Neil; null becomes an empty string.
        /// </summary>
        private static string Escape(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// Date and time are taken when the command is built, as local short-format strings, so
        /// their text depends on the current culture.
        /// </summary>
        private SqlCommand CreateEventCommand(string OnlineUser)
        {
            SqlCommand cmd = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
            AddParameter(cmd, "@EventName", eventname);
            AddParameter(cmd, "@EventUser", OnlineUser);
            AddParameter(cmd, "@EventDate", DateTime.Now.ToShortDateString());
            AddParameter(cmd, "@EventTime", DateTime.Now.ToShortTimeString());
            return cmd;
        }
        private static SqlCommand CreateEventLogCommand(string Id)
        {
            return CreateEventLogCommand(Id, "i");
        }
        /// <summary>
        /// EventType and EventStatus are always 0. EventColumnKey stores a WHERE clause as text, so
        /// Id 5 gives Where (Reminder_Id='5').
        /// </summary>
        private static SqlCommand CreateEventLogCommand(string Id, string CommandIndex)
        {
            SqlCommand cmd = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Reminder',@EventColumnKey,@EventCommandIndex)");
            AddParameter(cmd, "@EventColumnKey", "Where (Reminder_Id='" + Escape(Id) + "')");
            AddParameter(cmd, "@EventCommandIndex", CommandIndex);
            return cmd;
        }
        /// <summary>
        /// If Id is null, Id.ToString() throws and the catch returns false before any command runs.
        /// The log entry uses the default index "i".
        /// </summary>
        public bool Insert(string OnlineUser,string Id, string user, string Type, string StartDate, string EndDate, string Time, string Text)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                command[0]
        = new SqlCommand("INSERT INTO Reminder (Reminder_Id,Reminder_user,Reminder_Type,Reminder_StartDate,Reminder_EndDate,Reminder_Time,Reminder_Text) VALUES (@Id,@user,@Type,@StartDate,@EndDate,@Time,@Text)");
                AddParameter(command[0], "@Id", Id);
                AddParameter(command[0], "@user", user);
                AddParameter(command[0], "@Type", Type);
                AddParameter(command[0], "@StartDate", StartDate);
                AddParameter(command[0], "@EndDate", EndDate);
                AddParameter(command[0], "@Time", Time);
                AddParameter(command[0], "@Text", Text);
                command[1]
        = CreateEventCommand(OnlineUser);
                  command[2]
        = CreateEventLogCommand(Id);
                
                // Returns whatever ExecuteSql reports for the three-command batch.
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }
        /// <summary>
        /// Id2 picks the existing row and Id may give it a new key. The log entry is keyed by Id2,
        /// while the event label uses the new Id.
        /// </summary>
        public bool Update(String OnlineUser, string Id, string user, string Type, string StartDate, string EndDate, string Time, string Text,string Id2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                command[0]
        = new SqlCommand("UPDATE Reminder SET Reminder_Id=@Id,Reminder_user=@user,Reminder_Type=@Type,Reminder_StartDate=@StartDate,Reminder_EndDate=@EndDate,Reminder_Time=@Time,Reminder_Text=@Text Where (Reminder_Id=@Id2)");
                AddParameter(command[0], "@Id", Id);
                AddParameter(command[0], "@user", user);
                AddParameter(command[0], "@Type", Type);
                AddParameter(command[0], "@StartDate", StartDate);
                AddParameter(command[0], "@EndDate", EndDate);
                AddParameter(command[0], "@Time", Time);
                AddParameter(command[0], "@Text", Text);
                AddParameter(command[0], "@Id2", Id2);
                command[1]
        = CreateEventCommand(OnlineUser);
         command[2]= CreateEventLogCommand(Id2, "u");
                
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }
        /// <summary>
        /// The log entry records index "d" against the deleted key.
        /// </summary>
        public bool Delete(String OnlineUser, string Id2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                command[0]
        = new SqlCommand("DELETE  FROM Reminder Where (Reminder_Id=@Id2)");
                AddParameter(command[0], "@Id2", Id2);
                command[1]
        = CreateEventCommand(OnlineUser);
         command[2]= CreateEventLogCommand(Id2, "d");
                
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }
        public System.Data.DataSet GetAppointmentReminderList(String OnlineUser)
        {

            // Matches OnlineUser anywhere inside CustomField1, so "ali" also matches "ali2". An
            // empty user gives '%%', which matches every non-null CustomField1.
            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Appointments where CustomField1 like N'%"+Escape(OnlineUser)+"%' and ReminderInfo is not null and ReminderInfo<>''"); }
            catch { return null; }
        }
         public System.Data.DataSet GetAppointmentReminderList()
        {

            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Appointments where  ReminderInfo is not null and ReminderInfo<>''"); }
            catch { return null; }
        }
        /// <summary>
        /// Returns every Reminder row, with no filter.
        /// </summary>
        public System.Data.DataSet GetAllList(String OnlineUser)
        {

            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Reminder"); }
            catch { return null; }
        }
        public System.Data.DataSet GetAllList(String OnlineUser,String date,String time)
        {

            // Picks the user's own reminders or those for All that have exactly this time text,
            // and are either Daily or start on the given date. The comparisons are plain string
            // equality, so date and time must match the stored format.
            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Reminder where (Reminder_user=N'"+Escape(OnlineUser)+"' or Reminder_user=N'All') and Reminder_Time=N'"+Escape(time)+"' and (Reminder_Type=N'Daily' or Reminder_StartDate=N'"+Escape(date)+"')"); }
            catch { return null; }
        }
        /// <summary>
        /// Private unfiltered read used by GetNextCode.
        /// </summary>
        private System.Data.DataSet GetAllList()
        {

            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Reminder"); }
            catch { return null; }
        }
        public System.Data.DataSet GetKhastList(String OnlineUser,string Id2)
        {

            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Reminder Where (Reminder_Id='" + Escape(Id2) + "')"); }
            catch { return null; }
        }
        public System.Data.DataSet GetAppointmentbyId(string ID)
        {

            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Appointments Where (UniqueId='" + Escape(ID) + "')"); }
            catch { return null; }
        }
        public System.Data.DataSet GetAppointmentbySourceId(string sourceID)
        {

            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Appointments Where (CustomField2='" + Escape(sourceID) + "')"); }
            catch { return null; }
        }
        /// <summary>
        /// Private lookup used by IsReminder.
        /// </summary>
        private System.Data.DataSet GetKhastList( string Id2)
        {

            try { return DLSQLC.DLSQLC.sqlselect("SELECT * FROM Reminder Where (Reminder_Id='" + Escape(Id2) + "')"); }
            catch { return null; }
        }
        /// <summary>
        /// Returns one more than the largest value in the first column of Reminder. Ids 3, 7 and 5
        /// give "8", and an empty table gives "0". There is no catch, so a failed read (null
        /// DataSet) or a non-numeric id throws to the caller.
        /// </summary>
        public string GetNextCode()
        {

            System.Data.DataSet ds = GetAllList();
            Int64 max = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {

                // Because max is kept one above the best value so far, a row equal to max is
                // larger than every earlier row.
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }



            return max.ToString();
        }
        public bool IsReminder(string Id2)
        {
            try
            {
                // True only for exactly one matching row. Zero or several rows give false, and a
                // failed read returns null, whose access throws and is caught as false.
                if (GetKhastList(Id2).Tables[0].Rows.Count == 1)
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
        #endregion   
    
    }
}

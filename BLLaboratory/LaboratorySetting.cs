/*
 * Keeps three lab-setting tables and a DefaultCost table in step through SQL text built by string
 * concatenation. Each insert, update and delete builds three commands and passes them to
 * DLSQLC.DLSQLC.ExecuteSql, returning its bool. The three commands are the row change, an Event
 * row with the event text, user and current date and time, and an EventLog row with the table
 * name, the row key as WHERE-clause text and an operation letter. Reads return the DataSet from
 * DLSQLC.DLSQLC.sqlselect, the Is methods test for exactly one matching row, and the GetNextCode
 * methods return one past the largest first-column value. Most methods turn any exception into
 * false or null; the GetNextCode methods have no catch.
 */
using System;
using System.Data;

namespace BLLaboratory
{
    public class LaboratorySetting
    {
		/// <summary>
		/// The batch built by the most recent insert, update or delete. Each such call replaces it
		/// with a new three-element array before filling indexes 0 to 2.
		/// </summary>
		private System.Data.SqlClient.SqlCommand[] command;
        /// <summary>
        /// Text written into the Event row. A mutating method sets it from a fixed prefix plus a
        /// key value before building command[1], which reads it, so those two statements must stay
        /// in that order.
        /// </summary>
        private string eventname = "";
		public LaboratorySetting()
		{
			eventname = "";
		}
		/// <summary>
		/// Doubles every single quote so a value can sit inside a '...' SQL literal; for example
		/// O'Neil becomes O''Neil. A null value comes back as null, and concatenating null into the
		/// SQL yields an empty literal ''.
		/// </summary>
		private static string SqlText(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}
		/// <summary>
		/// Adds one working-time row and logs it. A null LabCode makes LabCode.ToString() throw
		/// before any command is built, and the catch turns that into false.
		/// </summary>
		public bool WorkingTimeInsert(string OnlineUser, string LabCode, string WorkingDay, string WorkingMTime, string WorkingATime,string WorkingMPazireshTime,string WorkingAPazireshTime,string NemonegirCount,string NeoneGiriTime)
    {
			try
			{
	            eventname = "اضافه شدن  به کد :" + LabCode.ToString();
				command = new System.Data.SqlClient.SqlCommand[3];
				// Text columns use the N'...' Unicode literal so non-ASCII values survive.
				// LabCode, NemonegirCount and NeoneGiriTime are sent as plain string literals
				// without the N prefix.
				command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO LabSettingWorkingTime (LabSettingWorkingTime_LabCode,LabSetting_WorkingDay,LabSetting_WorkingMTime,LabSetting_WorkingATime,LabSetting_WorkingMPazireshTime,LabSetting_WorkingAPazireshTime,LabSetting_NemonegirCount,LabSetting_NeoneGiriTime) VALUES ('" + SqlText(LabCode) + "',N'" + SqlText(WorkingDay) + "',N'" + SqlText(WorkingMTime) + "',N'" + SqlText(WorkingATime) + "',N'" + SqlText(WorkingMPazireshTime) + "',N'" + SqlText(WorkingAPazireshTime) + "','" + SqlText(NemonegirCount) + "','" + SqlText(NeoneGiriTime) + "')");
				// The date and time come from DateTime.Now via ToShortDateString and
				// ToShortTimeString, so their text follows the current thread culture. The date is
				// sent as a Unicode literal and the time as a plain one.
				command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
				// EventColumnKey stores a WHERE clause as text inside an outer literal, so each
				// value is escaped twice and its quotes are written as ''. For example, LabCode
				// a'b becomes a''''b in this SQL and is stored as a''b inside '...', which is the
				// form a literal needs if the stored clause is itself run as SQL.
				command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingWorkingTime',' Where (LabSetting_WorkingDay=N''" + SqlText(SqlText(WorkingDay)) + "'' and LabSettingWorkingTime_LabCode=''" + SqlText(SqlText(LabCode)) + "'')','i')");
				// Returns whatever ExecuteSql reports. Any exception thrown while building or
				// running the commands is turned into false below.
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{
			    return false;
			}
		}
		/// <summary>
		/// The first group of arguments holds the new values, including the key columns, which the
		/// UPDATE may also change. WorkingDay2 and LabCode2 select the existing rows to change.
		/// </summary>
		public bool WorkingTimeUpdate(string OnlineUser, string LabCode, string WorkingDay, string WorkingMTime, string WorkingATime, string WorkingMPazireshTime,string WorkingAPazireshTime,string NemonegirCount,string NeoneGiriTime, string WorkingDay2, string LabCode2)
    {
				try
				{
					eventname = "ویرایش  به کد:" + LabCode.ToString();
					command = new System.Data.SqlClient.SqlCommand[3];
					command[0] = new System.Data.SqlClient.SqlCommand("UPDATE LabSettingWorkingTime SET LabSettingWorkingTime_LabCode='" + SqlText(LabCode) + "',LabSetting_WorkingDay=N'" + SqlText(WorkingDay) + "',LabSetting_WorkingMTime=N'" + SqlText(WorkingMTime) + "',LabSetting_WorkingATime=N'" + SqlText(WorkingATime) + "',LabSetting_WorkingMPazireshTime=N'" + SqlText(WorkingMPazireshTime) + "',LabSetting_WorkingAPazireshTime=N'" + SqlText(WorkingAPazireshTime) + "',LabSetting_NemonegirCount='" + SqlText(NemonegirCount) + "',LabSetting_NeoneGiriTime='" + SqlText(NeoneGiriTime) + "' Where (LabSetting_WorkingDay=N'" + SqlText(WorkingDay2) + "' and LabSettingWorkingTime_LabCode='" + SqlText(LabCode2) + "')");
					command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
					// The logged key is built from WorkingDay2 and LabCode2, the values that
					// located the row before the update, with operation letter 'u'.
					command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingWorkingTime',' Where (LabSetting_WorkingDay=N''" + SqlText(SqlText(WorkingDay2)) + "'' and LabSettingWorkingTime_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','u')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Deletes every row matching both WorkingDay2 and LabCode2, then writes the Event row and
		/// an EventLog row with letter 'd'. A null LabCode2 throws at ToString() and yields false.
		/// </summary>
		public bool WorkingTimeDelete(string OnlineUser, string WorkingDay2, string LabCode2)
    {
				try
				{
					eventname = "حذف  به کد:" + LabCode2.ToString();
					command = new System.Data.SqlClient.SqlCommand[3];
					command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM LabSettingWorkingTime Where (LabSetting_WorkingDay=N'" + SqlText(WorkingDay2) + "' and LabSettingWorkingTime_LabCode='" + SqlText(LabCode2) + "')");
					command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
					command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingWorkingTime',' Where (LabSetting_WorkingDay=N''" + SqlText(SqlText(WorkingDay2)) + "'' and LabSettingWorkingTime_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','d')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Sets eventname, then returns every working-time row. It returns null if sqlselect
		/// throws.
		/// </summary>
		public DataSet WorkingTimeGetAllList(string OnlineUser)
    {
				try
				{
					eventname = "گزارش گیری کل از :";
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingWorkingTime");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Same query as the public overload but leaves eventname untouched. WorkingTimeGetNextCode
		/// calls this one.
		/// </summary>
		private DataSet WorkingTimeGetAllList()
    {
				try
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingWorkingTime");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Returns rows matching both the day and the lab code. A null LabCode2 throws at
		/// ToString(), and the catch returns null.
		/// </summary>
		public DataSet WorkingTimeGetKhastList(string OnlineUser, string WorkingDay2, string LabCode2)
    {
				try
				{
					eventname = "گزارش کارمندی به کد:" + LabCode2.ToString();
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingWorkingTime Where (LabSetting_WorkingDay=N'" + SqlText(WorkingDay2) + "' and LabSettingWorkingTime_LabCode='" + SqlText(LabCode2) + "')");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Overload without event text, used by IsLabSettingWorkingTime.
		/// </summary>
		private DataSet WorkingTimeGetKhastList(string WorkingDay2, string LabCode2)
        {
				try
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingWorkingTime Where (LabSetting_WorkingDay=N'" + SqlText(WorkingDay2) + "' and LabSettingWorkingTime_LabCode='" + SqlText(LabCode2) + "')");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Returns one more than the largest value in column 0 of the table, or "0" when the table
		/// is empty. Rows holding 3, 7 and 5 move n to 4, then 8, then leave it at 8 because 5 &lt;
		/// 8, giving "8".
		/// </summary>
		public string WorkingTimeGetNextCode()
        {
            DataSet dt = WorkingTimeGetAllList();
            long n = 0;
            // If the read failed and returned null, dt.Tables throws NullReferenceException. There
            // is no catch here, so it reaches the caller.
            for (int i = 0; i < dt.Tables[0].Rows.Count; i++)
            {
                // Convert.ToInt64 throws FormatException on non-numeric text, and that also
                // propagates. Because the test is >=, a value equal to the current n still moves n
                // past it.
                if (Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) >= n)
                    n = Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return (n).ToString();
        }
		/// <summary>
		/// True only when exactly one row matches. Zero rows or several rows give false, and so
		/// does a failed read, whose null result throws inside the try.
		/// </summary>
		public bool IsLabSettingWorkingTime(string WorkingDay2, string LabCode2)
        {
				try
				{
					if (WorkingTimeGetKhastList(WorkingDay2, LabCode2).Tables[0].Rows.Count == 1)
						return true;
					else
						return false;
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Links a PazireshMeliCode to a lab and logs it with letter 'i'. The event text is built
		/// from PazireshMeliCode, so a null there yields false.
		/// </summary>
		public bool PersonelPazireshInsert(string OnlineUser, string LabCode, string PazireshMeliCode)
    {
			try
			{
	            eventname = "اضافه شدن  به کد :" + PazireshMeliCode.ToString();
				command = new System.Data.SqlClient.SqlCommand[3];
				command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO LabSettingPersonelPaziresh (LabSettingPazireshPersonel_LabCode,LabSetting_PazireshMeliCode) VALUES ('" + SqlText(LabCode) + "',N'" + SqlText(PazireshMeliCode) + "')");
				command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
				// The stored clause here starts with "Where" without the leading space used for
				// the other tables. Values are escaped twice for the same reason as in
				// WorkingTimeInsert.
				command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingPersonelPaziresh','Where (LabSetting_PazireshMeliCode=N''" + SqlText(SqlText(PazireshMeliCode)) + "'' and LabSettingPazireshPersonel_LabCode=''" + SqlText(SqlText(LabCode)) + "'')','i')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{
			    return false;
			}
		}
		/// <summary>
		/// PazireshMeliCode and LabCode are the new values; PazireshMeliCode2 and LabCode2 find the
		/// existing rows.
		/// </summary>
		public bool PersonelPazireshUpdate(string OnlineUser, string LabCode, string PazireshMeliCode, string PazireshMeliCode2, string LabCode2)
    {
				try
				{
					eventname = "ویرایش  به کد:" + PazireshMeliCode.ToString();
					command = new System.Data.SqlClient.SqlCommand[3];
					command[0] = new System.Data.SqlClient.SqlCommand("UPDATE LabSettingPersonelPaziresh SET LabSettingPazireshPersonel_LabCode='" + SqlText(LabCode) + "',LabSetting_PazireshMeliCode=N'" + SqlText(PazireshMeliCode) + "' Where (LabSetting_PazireshMeliCode=N'" + SqlText(PazireshMeliCode2) + "' and LabSettingPazireshPersonel_LabCode='" + SqlText(LabCode2) + "')");
					command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
					// Logs the pre-update key, PazireshMeliCode2 and LabCode2, with letter 'u'.
					command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingPersonelPaziresh','Where (LabSetting_PazireshMeliCode=N''" + SqlText(SqlText(PazireshMeliCode2)) + "'' and LabSettingPazireshPersonel_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','u')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Deletes every row matching both values and logs them with letter 'd'.
		/// </summary>
		public bool PersonelPazireshDelete(string OnlineUser, string PazireshMeliCode2, string LabCode2)
    {
				try
				{
					eventname = "حذف  به کد:" + PazireshMeliCode2.ToString();
					command = new System.Data.SqlClient.SqlCommand[3];
					command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM LabSettingPersonelPaziresh Where (LabSetting_PazireshMeliCode=N'" + SqlText(PazireshMeliCode2) + "' and LabSettingPazireshPersonel_LabCode='" + SqlText(LabCode2) + "')");
					command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
					command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingPersonelPaziresh','Where (LabSetting_PazireshMeliCode=N''" + SqlText(SqlText(PazireshMeliCode2)) + "'' and LabSettingPazireshPersonel_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','d')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Sets eventname and returns all rows of LabSettingPersonelPaziresh, or null on an
		/// exception.
		/// </summary>
		public DataSet PersonelPazireshGetAllList(string OnlineUser)
    {
				try
				{
					eventname = "گزارش گیری کل از :";
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingPersonelPaziresh");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Public overload with no event text; IsLabSettingPersonelPaziresh relies on it.
		/// </summary>
		public DataSet PersonelPazireshGetKhastList(string PazireshMeliCode2, string LabCode2)
        {
				try
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingPersonelPaziresh Where (LabSetting_PazireshMeliCode=N'" + SqlText(PazireshMeliCode2) + "' and LabSettingPazireshPersonel_LabCode='" + SqlText(LabCode2) + "')");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Same filter as the two-argument overload, but it first sets eventname. A null
		/// PazireshMeliCode2 yields null through the catch.
		/// </summary>
		public DataSet PersonelPazireshGetKhastList(string OnlineUser, string PazireshMeliCode2, string LabCode2)
        {
				try
				{
					eventname = "گزارش کارمندی به کد:" + PazireshMeliCode2.ToString();
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingPersonelPaziresh Where (LabSetting_PazireshMeliCode=N'" + SqlText(PazireshMeliCode2) + "' and LabSettingPazireshPersonel_LabCode='" + SqlText(LabCode2) + "')");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// True only for exactly one matching row. A null DataSet or a missing table throws and
		/// gives false.
		/// </summary>
		public bool IsLabSettingPersonelPaziresh(string PazireshMeliCode2, string LabCode2)
        {
				try
				{
					if (PersonelPazireshGetKhastList(PazireshMeliCode2, LabCode2).Tables[0].Rows.Count == 1)
						return true;
					else
						return false;
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Inserts a LabSettingNemonegir row for LabCode and NemonegirMeliCode, logging letter 'i'.
		/// A null NemonegirMeliCode fails at ToString() and returns false.
		/// </summary>
		public bool NemonegirInsert(string OnlineUser, string LabCode, string NemonegirMeliCode)
    {
			try
			{
	            eventname = "اضافه شدن  به کد :" + NemonegirMeliCode.ToString();
				command = new System.Data.SqlClient.SqlCommand[3];
				command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO LabSettingNemonegir (LabSettingNemoneGir_LabCode,LabSetting_NemonegirMeliCode) VALUES ('" + SqlText(LabCode) + "',N'" + SqlText(NemonegirMeliCode) + "')");
				command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
				command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingNemonegir',' Where (LabSetting_NemonegirMeliCode=N''" + SqlText(SqlText(NemonegirMeliCode)) + "'' and LabSettingNemoneGir_LabCode=''" + SqlText(SqlText(LabCode)) + "'')','i')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{
			    return false;
			}
		}
		/// <summary>
		/// New values come first; NemonegirMeliCode2 and LabCode2 select the rows to change. Both
		/// key columns may be rewritten.
		/// </summary>
		public bool NemonegirUpdate(string OnlineUser, string LabCode, string NemonegirMeliCode, string NemonegirMeliCode2, string LabCode2)
    {
				try
				{
					eventname = "ویرایش  به کد:" + NemonegirMeliCode.ToString();
					command = new System.Data.SqlClient.SqlCommand[3];
					command[0] = new System.Data.SqlClient.SqlCommand("UPDATE LabSettingNemonegir SET LabSettingNemoneGir_LabCode='" + SqlText(LabCode) + "',LabSetting_NemonegirMeliCode=N'" + SqlText(NemonegirMeliCode) + "' Where (LabSetting_NemonegirMeliCode=N'" + SqlText(NemonegirMeliCode2) + "' and LabSettingNemoneGir_LabCode='" + SqlText(LabCode2) + "')");
					command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
					// The log records the old key, NemonegirMeliCode2 and LabCode2, with letter
					// 'u'.
					command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingNemonegir',' Where (LabSetting_NemonegirMeliCode=N''" + SqlText(SqlText(NemonegirMeliCode2)) + "'' and LabSettingNemoneGir_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','u')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Removes all rows matching both values and logs letter 'd'.
		/// </summary>
		public bool NemonegirDelete(string OnlineUser, string NemonegirMeliCode2, string LabCode2)
    {
				try
				{
					eventname = "حذف  به کد:" + NemonegirMeliCode2.ToString();
					command = new System.Data.SqlClient.SqlCommand[3];
					command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM LabSettingNemonegir Where (LabSetting_NemonegirMeliCode=N'" + SqlText(NemonegirMeliCode2) + "' and LabSettingNemoneGir_LabCode='" + SqlText(LabCode2) + "')");
					command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
					command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'LabSettingNemonegir',' Where (LabSetting_NemonegirMeliCode=N''" + SqlText(SqlText(NemonegirMeliCode2)) + "'' and LabSettingNemoneGir_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','d')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Sets eventname, then returns all rows of LabSettingNemonegir or null on failure.
		/// </summary>
		public DataSet NemonegirGetAllList(string OnlineUser)
    {
				try
				{
					eventname = "گزارش گیری کل از :";
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingNemonegir");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Filtered read that also sets eventname. A null NemonegirMeliCode2 makes it return null.
		/// </summary>
		public DataSet NemonegirGetKhastList(string OnlineUser, string NemonegirMeliCode2, string LabCode2)
    {
				try
				{
					eventname = "گزارش کارمندی به کد:" + NemonegirMeliCode2.ToString();
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingNemonegir Where (LabSetting_NemonegirMeliCode=N'" + SqlText(NemonegirMeliCode2) + "' and LabSettingNemoneGir_LabCode='" + SqlText(LabCode2) + "')");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Overload used by IsLabSettingNemonegir; it does not touch eventname.
		/// </summary>
		public DataSet NemonegirGetKhastList(string NemonegirMeliCode2, string LabCode2)
        {
				try
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM LabSettingNemonegir Where (LabSetting_NemonegirMeliCode=N'" + SqlText(NemonegirMeliCode2) + "' and LabSettingNemoneGir_LabCode='" + SqlText(LabCode2) + "')");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Exactly one match gives true. No match, duplicates or a failed read give false.
		/// </summary>
		public bool IsLabSettingNemonegir(string NemonegirMeliCode2, string LabCode2)
        {
				try
				{
					if (NemonegirGetKhastList(NemonegirMeliCode2, LabCode2).Tables[0].Rows.Count == 1)
						return true;
					else
						return false;
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// The caller supplies id; nothing here checks it is unused. The insert only succeeds or
		/// fails as ExecuteSql reports.
		/// </summary>
		public bool DefaultCostInsert(string OnlineUser, string id, string LabCode, string Des, string Cost)
    {
			try
			{
	            eventname = "اضافه شدن  به کد :" + id.ToString();
				command = new System.Data.SqlClient.SqlCommand[3];
				// id, LabCode and Cost are plain literals, and only the description uses the N
				// prefix.
				command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO DefaultCost (GharbalDCost_id,GharbalDCost_LabCode,GharbalDCost_Des,GharbalDCost_Cost) VALUES ('" + SqlText(id) + "','" + SqlText(LabCode) + "',N'" + SqlText(Des) + "','" + SqlText(Cost) + "')");
				command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
				// The DefaultCost key in the log is id plus LabCode, escaped twice as in the other
				// EventLog commands.
				command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'DefaultCost',' Where (GharbalDCost_id=''" + SqlText(SqlText(id)) + "'' and GharbalDCost_LabCode=''" + SqlText(SqlText(LabCode)) + "'')','i')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{
			    return false;
			}
		}
		/// <summary>
		/// Can change id and LabCode themselves. The rows to update are chosen by id2 and LabCode2,
		/// which are also what gets logged.
		/// </summary>
		public bool DefaultCostUpdate(string OnlineUser, string id, string LabCode, string Des, string Cost, string id2, string LabCode2)
    {
				try
				{
					eventname = "ویرایش  به کد:" + id.ToString();
					command = new System.Data.SqlClient.SqlCommand[3];
					command[0] = new System.Data.SqlClient.SqlCommand("UPDATE DefaultCost SET GharbalDCost_id='" + SqlText(id) + "',GharbalDCost_LabCode='" + SqlText(LabCode) + "',GharbalDCost_Des=N'" + SqlText(Des) + "',GharbalDCost_Cost='" + SqlText(Cost) + "' Where (GharbalDCost_id='" + SqlText(id2) + "' and GharbalDCost_LabCode='" + SqlText(LabCode2) + "')");
					command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
					command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'DefaultCost',' Where (GharbalDCost_id=''" + SqlText(SqlText(id2)) + "'' and GharbalDCost_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','u')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Deletes rows matching id2 and LabCode2. A null id2 throws at ToString() and yields
		/// false.
		/// </summary>
		public bool DefaultCostDelete(string OnlineUser, string id2, string LabCode2)
    {
				try
				{
					eventname = "حذف  به کد:" + id2.ToString();
					command = new System.Data.SqlClient.SqlCommand[3];
					command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM DefaultCost Where (GharbalDCost_id='" + SqlText(id2) + "' and GharbalDCost_LabCode='" + SqlText(LabCode2) + "')");
					command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
					command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'DefaultCost',' Where (GharbalDCost_id=''" + SqlText(SqlText(id2)) + "'' and GharbalDCost_LabCode=''" + SqlText(SqlText(LabCode2)) + "'')','d')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				catch
				{
				    return false;
				}
		}
		/// <summary>
		/// Unlike the other list reads, this one takes no user and leaves eventname unchanged.
		/// DefaultCostGetNextCode calls it.
		/// </summary>
		public DataSet DefaultCostGetAllList()
    {
				try
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM DefaultCost");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Returns rows matching both id2 and LabCode2, or null if the read throws.
		/// </summary>
		public DataSet DefaultCostGetKhastList(string id2, string LabCode2)
    {
				try
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM DefaultCost Where (GharbalDCost_id='" + SqlText(id2) + "' and GharbalDCost_LabCode='" + SqlText(LabCode2) + "')");
				}
				catch
				{
				    return null;
				}
		}
		/// <summary>
		/// Same scan as WorkingTimeGetNextCode but over DefaultCost, so it returns one past the
		/// largest column-0 value there, or "0" if empty. A null read or non-numeric value throws
		/// to the caller.
		/// </summary>
		public string DefaultCostGetNextCode()
        {
            DataSet dt = DefaultCostGetAllList();
            long n = 0;
            for (int i = 0; i < dt.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) >= n)
                    n = Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return (n).ToString();
        }
		/// <summary>
		/// True only when exactly one DefaultCost row has this id and lab code. Any exception,
		/// including a null DataSet, gives false.
		/// </summary>
		public bool IsDefaultCost(string id2, string LabCode2)
    {
				try
				{
					if (DefaultCostGetKhastList(id2, LabCode2).Tables[0].Rows.Count == 1)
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

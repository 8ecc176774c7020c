/*
 * Stores one Bias setting per lab in QCESRReaderSetting. Update and the public GetAllList first
 * check that the lab has exactly one row. If it does not, they delete every row for that lab and
 * insert a default Bias of "5" before updating or reading, so the lab is left with a single row.
 * Insert and Update log their change with Event and EventLog rows; DeleteLab and Delete write
 * none.
 */
using System;
using System.Data;

namespace BLQCESRReader
{
	public class QCESRReaderSetting
	{
		System.Data.SqlClient.SqlCommand[] command;
		/// <summary>
		/// Insert never sets this, so its Event row carries whatever the last method on this
		/// instance left: Update's label when Update calls it, or "" on a new instance reached
		/// through GetAllList.
		/// </summary>
		private     string                 eventname;
		public  QCESRReaderSetting()
		{
			eventname = "";
		}
		/// <summary>
		/// Clears every row for the lab, duplicates included, without any Event or EventLog row.
		/// </summary>
		private bool DeleteLab(string LabCode)
		{
			try
			{
				eventname ="حذف  تنظیمات QCESRReader";
				command =new System.Data.SqlClient.SqlCommand[1];
				command[0]=new System.Data.SqlClient.SqlCommand("DELETE  FROM QCESRReaderSetting where QCESRReaderSetting_LabCode=N'" + SqlText(LabCode) + "'");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{    return false ; }
		}
		private static string SqlText(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}
		public bool Insert(string OnlineUser,string LabCode,string Bias)
		{
			try
			{     
				command=new System.Data.SqlClient.SqlCommand[3];
				command[0]=new System.Data.SqlClient.SqlCommand("INSERT INTO QCESRReaderSetting (QCESRReaderSetting_LabCode,QCESRReaderSetting_Bias) VALUES ('" + SqlText(LabCode) + "',N'" + SqlText(Bias) + "')");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
				// The key is escaped twice because the stored where clause is itself a literal
				// inside this statement.
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReaderSetting','where QCESRReaderSetting_LabCode=N''" + SqlText(SqlText(LabCode)) + "''','i')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{    return false ;  }
		}	
		public bool Update(string OnlineUser,string LabCode,string Bias)
		{
			try
			{	

				eventname ="ویرایش  تنظیمات QCESRReader";
				// Zero or several rows for the lab are replaced by one default row, so the UPDATE
				// below changes exactly one row; if either step fails, the method returns false.
				if (!IsQCESRReaderSetting(LabCode))
				{
					if (! DeleteLab(LabCode))
						return false;
					if (!Insert(OnlineUser,LabCode,"5"))
						return false;
				}
				command=new System.Data.SqlClient.SqlCommand[3];
				command[0]=new System.Data.SqlClient.SqlCommand("UPDATE QCESRReaderSetting SET QCESRReaderSetting_Bias='" + SqlText(Bias) + "' where QCESRReaderSetting_LabCode=N'" + SqlText(LabCode) + "'");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReaderSetting','where QCESRReaderSetting_LabCode=N''" + SqlText(SqlText(LabCode)) + "''','u')");
				return DLSQLC.DLSQLC.ExecuteSql(command) ;
			}
			catch
			{    return false ; }
		}
		public bool Delete()
		{
			try
			{    
				eventname ="حذف  تنظیمات QCESRReader";
				command =new System.Data.SqlClient.SqlCommand[1];
				// Empties the table for every lab and logs no event.
				command[0]=new System.Data.SqlClient.SqlCommand("DELETE  FROM QCESRReaderSetting" );
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{    return false ; }
		}

		public DataSet GetAllList(string OnlineUser,string LabCode) 
		{ 
			try
			{
				// Same repair as in Update, so reading a lab that has no setting creates one with
				// Bias "5" before the select.
				if (!IsQCESRReaderSetting(LabCode))
				{
					if (! DeleteLab(LabCode))
						return null;
					if (!Insert(OnlineUser,LabCode,"5"))
						return null;
				}
				eventname="گزارش گیری کل از :";
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReaderSetting where QCESRReaderSetting_LabCode=N'"+SqlText(LabCode)+"'") ;
			}
			catch{
				return null;
			}
		}

		private DataSet GetAllList(string LabCode) 
		{ 
			try
			{
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReaderSetting where QCESRReaderSetting_LabCode=N'"+SqlText(LabCode)+"'") ;
			}
			catch{
				return null;
			}
		}

		public bool IsQCESRReaderSetting(string LabCode)
		{
			try
			{
				// True only for exactly one row. A failed query yields null, which throws into the
				// catch and gives false.
				if (GetAllList(LabCode).Tables[0].Rows.Count==1)
					return true;
				else 
					return false;

			}
			catch{ return false ;}
		}
	}
}

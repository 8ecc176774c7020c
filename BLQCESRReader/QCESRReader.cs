/*
 * Stores header rows of QCESRReader, keyed by Id and LabCode, together with their child rows in
 * QCESRReaderValue. Each write builds an array of SQL commands and hands it to
 * DLSQLC.DLSQLC.ExecuteSql: the data change, then an Event row, then an EventLog row. Insert and
 * Update also run the header write and the rebuild of the child rows between BeginTransaction and
 * EndTransaction. Every method except GetNextCode catches any exception and returns false, null or
 * an empty string.
 */
using System;
using System.Data;

namespace BLQCESRReader
{
	public class QCESRReader
	{
		/// <summary>
		/// Each write method replaces this array with a new one before filling it, so calls on one
		/// instance must not overlap.
		/// </summary>
		System.Data.SqlClient.SqlCommand[] command;
		private string eventname;
		public QCESRReader()
		{
			
			eventname="";
		}
		/// <summary>
		/// Doubles each single quote so a value stays inside its '...' SQL literal, e.g. O'B
		/// becomes O''B; null passes through as null.
		/// </summary>
		private static string SqlText(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}
		public bool Insert(string OnlineUser, string Id, string LabCode, string Date,string InsCode, string[] value)
		{
			try
			{     
				eventname="اضافه شدن  به کد :"+Id.ToString()+"";
				command=new System.Data.SqlClient.SqlCommand[3];
				BLQCESRReader.QCESRReaderValue blQCESRReaderValue = new BLQCESRReader.QCESRReaderValue() ;

				if(DLSQLC.DLSQLC.BeginTransaction())   
				{
					command[0]=new System.Data.SqlClient.SqlCommand("INSERT INTO QCESRReader (QCESRReader_Id,QCESRReader_LabCode,QCESRReader_Date,QCESRReader_InsCode) VALUES "+"('"+ SqlText(Id) + "','"+SqlText(LabCode) +"',N'"+ SqlText(Date)+ "',N'"+ SqlText(InsCode)+ "')" );
					command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+SqlText(eventname)+"', N'"+SqlText(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
					// The stored where clause sits inside a literal of this statement, so the keys
					// are escaped twice. An Id of O'B is written here as O''''B and stored as
					// O''B, which keeps the stored clause valid SQL.
					command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReader','Where (QCESRReader_Id=''"+SqlText(SqlText(Id))+"'' and QCESRReader_LabCode=''"+ SqlText(SqlText(LabCode)) +"'')','i')");
					if (! DLSQLC.DLSQLC.ExecuteSql(command) )
						return false;  
					// Deletes the existing child rows whose QCBId equals this header's Id in the
					// same lab, so the loop rebuilds the full set instead of adding to it; the
					// header Id goes in the QCBId position.
					if (!blQCESRReaderValue.Delete(OnlineUser,LabCode,Id))
						return false;
					for (int i=0;i<value.Length;i++)
					{
						// Each entry is pipe-separated with at least five fields: child Id,
						// ReadAuto, ReadManual, Bias, Status. For example, "1|12|13|5|OK" inserts
						// child 1 with ReadAuto 12. An entry with fewer fields throws, and the
						// catch returns false.
						string []value1=value[i].Split(new char[] {'|'}) ;

						if (!blQCESRReaderValue.Insert(OnlineUser, value1[0],Id,LabCode,value1[1],value1[2],value1[3],value1[4]))
							return false;  
					}	
				}
				// Reached after all writes succeed, or directly when BeginTransaction returns
				// false, in which case none of the writes ran.
				return DLSQLC.DLSQLC.EndTransaction() ;
			}
			catch
			{    return false ;  }
		}
		public bool Update(string OnlineUser, string Id, string LabCode, string Date,string InsCode, string []value, string  Id2 , string  LabCode2)
		{
			try
			{	

				eventname ="ویرایش  به کد:"+Id.ToString()+"";
				
				command=new System.Data.SqlClient.SqlCommand[3];
				
				BLQCESRReader.QCESRReaderValue blQCESRReaderValue = new BLQCESRReader.QCESRReaderValue() ;


				if(DLSQLC.DLSQLC.BeginTransaction())   
				{

					command[0]=new System.Data.SqlClient.SqlCommand("UPDATE QCESRReader SET QCESRReader_Id='" + SqlText(Id) + "',QCESRReader_LabCode='"+ SqlText(LabCode)+"',QCESRReader_Date=N'"+ SqlText(Date)+"',QCESRReader_InsCode=N'"+ SqlText(InsCode)+"' Where (QCESRReader_Id='" + SqlText(Id2) +"' and QCESRReader_LabCode='"+ SqlText(LabCode2)+"')");
					command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
					command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReader','Where (QCESRReader_Id=''"+SqlText(SqlText(Id2))+"'' and QCESRReader_LabCode=''"+ SqlText(SqlText(LabCode2)) +"'')','u')");
					if (! DLSQLC.DLSQLC.ExecuteSql(command)  )
						return false; 
					// Children are removed under the old key (Id2, LabCode2) and inserted again
					// under the new Id and LabCode, so they follow the header when UPDATE changes
					// its key.
					if (!blQCESRReaderValue.Delete(OnlineUser,LabCode2,Id2))
						return false;
					for (int i=0;i<value.Length;i++)
					{
						string []value1=value[i].Split(new char[] {'|'}) ;

						if (!blQCESRReaderValue.Insert(OnlineUser,  value1[0],Id,LabCode,value1[1],value1[2],value1[3],value1[4]))
							return false;  
					}	
				}
				return DLSQLC.DLSQLC.EndTransaction() ;
			}
			catch
			{    return false ; }
		}
	
		/// <summary>
		/// Removes only the header row and logs it, with no transaction; rows in QCESRReaderValue
		/// are not touched.
		/// </summary>
		public bool Delete(string OnlineUser, string  Id2 , string  LabCode2)
		{
			try
			{    
				eventname ="حذف  به کد:"+Id2.ToString()+"";
			
				command =new System.Data.SqlClient.SqlCommand[3];
				command[0]=new System.Data.SqlClient.SqlCommand("DELETE  FROM QCESRReader Where (QCESRReader_Id='" + SqlText(Id2) +"' and QCESRReader_LabCode='"+ SqlText(LabCode2)+"')");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReader','Where (QCESRReader_Id=''"+SqlText(SqlText(Id2))+"'' and QCESRReader_LabCode=''"+ SqlText(SqlText(LabCode2)) +"'')','d')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{    return false ; }
		}
		/// <summary>
		/// Returns the InsCode of the lab's row that sorts last by Id; for a lab with no rows,
		/// Rows[0] throws and the result is "".
		/// </summary>
		public string GetOldIns(string LabCode)
		{
			try
			{    
				return DLSQLC.DLSQLC.sqlselect("SELECT top(1)QCESRReader_InsCode FROM QCESRReader Where (QCESRReader_LabCode='"+ SqlText(LabCode) +"') order by QCESRReader_Id desc" ).Tables[0].Rows[0]["QCESRReader_InsCode"].ToString();
			}
			catch
			{    return "" ; }
		}
		/// <summary>
		/// Reads the VQCESRReader view, while the private overload reads the base table.
		/// </summary>
		public DataSet GetAllList(string OnlineUser) 
		{ 
			try
			{    
				eventname="گزارش گیری کل از :";
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQCESRReader ") ;
			}
			catch{
				return null;
			}
		}

		private DataSet GetAllList() 
		{ 
			try
			{
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReader") ;
			}
			catch{
				return null;
			}
		}

		public DataSet GetKhastList(string OnlineUser, string Id2, string LabCode2) 
		{ 
			try
			{    
				eventname="گزارش کارمندی به کد:"+ Id2.ToString()+"";
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReader Where (QCESRReader_Id='"+SqlText(Id2)+"' and QCESRReader_LabCode='"+ SqlText(LabCode2)+"')") ;
			}
			catch{
				return null;
			}
		}

		private DataSet GetKhastList(string Id2, string LabCode2) 
		{ 
			try
			{
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReader Where (QCESRReader_Id='"+SqlText(Id2)+"' and QCESRReader_LabCode='"+ SqlText(LabCode2)+"')") ;
			}
			catch{
				return null;
			}
		}

		/// <summary>
		/// این تابع کد اتوماتیک مورد نظر را بر می گرداند
		/// </summary>
		public string GetNextCode() 
		{ 
			// Returns one more than the largest value in the first column, or "0" for an empty
			// table. For example, rows 3, 7, 5 give 4, then 8, then stay at 8. With no try block,
			// a non-numeric value or a null DataSet throws to the caller.
			DataSet ds=GetAllList();
			Int64 id=0;
			for (int i=0;i<ds.Tables[0].Rows.Count;i++)
            {
					if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString())>=id)
						id=Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString())+ 1 ;
			}
			return id.ToString();
		}

		public bool IsQCESRReader(string Id2, string LabCode2)
		{
			try
			{
				// True only for exactly one matching row. Zero or several rows give false, as does
				// a null DataSet, because dereferencing it throws into the catch.
				if (GetKhastList(Id2,LabCode2).Tables[0].Rows.Count==1)
					return true;
				else 
					return false;

			}
			catch{ return false ;}
		}

	}
}

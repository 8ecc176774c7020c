/*
 * Manages rows of QCESRReaderValue, each keyed by Id, LabCode and QCBId and holding ReadAuto,
 * ReadManual, Bias and Status. QCESRReader.Insert and Update use it: they delete every row of one
 * QCBId in a lab, then call Insert once per pipe-separated entry. Each write sends three commands
 * to DLSQLC.DLSQLC.ExecuteSql: the change, then an Event row, then an EventLog row. Writes turn
 * any exception into false and reads turn it into null.
 */
using System;
using System.Data;
namespace BLQCESRReader
{
	public  class QCESRReaderValue
	{
		/// <summary>
		/// Each write method replaces this array with a new one before use.
		/// </summary>
		System.Data.SqlClient.SqlCommand[] command;
		private string eventname;
		public QCESRReaderValue()
		{
			
			eventname="";
		}
		private static string SqlText(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}
		/// <summary>
		/// Value1 is stored as ReadAuto and Value2 as ReadManual; of the written values, only
		/// Status is sent as an N'' Unicode literal.
		/// </summary>
		public bool Insert(string OnlineUser, string Id, string QCBId, string LabCode, string Value1, string Value2 ,string Bias,string Status)
		{
			try
			{     
				eventname="اضافه شدن  به کد :"+Id.ToString()+"";
				command=new System.Data.SqlClient.SqlCommand[3];
				command[0]=new System.Data.SqlClient.SqlCommand("INSERT INTO QCESRReaderValue (QCESRReaderValue_Id,QCESRReaderValue_QCBId,QCESRReaderValue_LabCode,QCESRReaderValue_ReadAuto,QCESRReaderValue_ReadManual,QCESRReaderValue_Bias,QCESRReaderValue_Status) VALUES "+"('"+ SqlText(Id) + "','"+SqlText(QCBId) +"','"+SqlText(LabCode) +"','"+ SqlText(Value1) + "','"+SqlText(Value2) +"','"+SqlText(Bias) +"',N'"+SqlText(Status) +"')" );
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+SqlText(eventname)+"', N'"+SqlText(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
				// Keys are escaped twice because the stored where clause sits inside a literal of
				// this statement. A QCBId of A'1 is written here as A''''1 and stored as A''1.
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReaderValue','Where (QCESRReaderValue_Id=''"+SqlText(SqlText(Id))+"'' and QCESRReaderValue_LabCode=''"+ SqlText(SqlText(LabCode))+"'' and QCESRReaderValue_QCBId=''"+ SqlText(SqlText(QCBId)) +"'')','i')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{    return false ;  }
		}
		public bool Update(string OnlineUser, string Id, string QCBId, string LabCode, string Value1, string Value2 ,string Bias,string Status, string  Id2 , string  LabCode2,string  QCBId2)
		{
			try
			{	

				eventname ="ویرایش  به کد:"+Id.ToString()+"";
				
				command=new System.Data.SqlClient.SqlCommand[3];
				
				// Id2, LabCode2 and QCBId2 locate the row. All three keys and the four values are
				// overwritten, so the row can move to a new key.
				command[0]=new System.Data.SqlClient.SqlCommand("UPDATE QCESRReaderValue SET QCESRReaderValue_Id='" + SqlText(Id) + "',QCESRReaderValue_QCBId='"+ SqlText(QCBId)+"',QCESRReaderValue_LabCode='"+ SqlText(LabCode)+"',QCESRReaderValue_ReadAuto='"+ SqlText(Value1)+"',QCESRReaderValue_ReadManual='"+SqlText(Value2) +"',QCESRReaderValue_Bias='"+SqlText(Bias) +"',QCESRReaderValue_Status=N'"+SqlText(Status) +"' Where (QCESRReaderValue_Id='" + SqlText(Id2) +"' and QCESRReaderValue_LabCode='"+ SqlText(LabCode2)+"' and QCESRReaderValue_QCBId='"+ SqlText(QCBId2)+"')");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReaderValue','Where (QCESRReaderValue_Id=''"+SqlText(SqlText(Id2))+"'' and QCESRReaderValue_LabCode=''"+ SqlText(SqlText(LabCode2))+"'' and QCESRReaderValue_QCBId=''"+ SqlText(SqlText(QCBId2)) +"'')','u')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{    return false ; }
		}
		/// <summary>
		/// حذف یک  قلم خاص
		/// </summary>
		public bool Delete(string OnlineUser, string  Id2 , string  LabCode2,string  QCBId2)
		{
			try
			{    
				eventname ="حذف  به کد:"+Id2.ToString()+"";
			
				command =new System.Data.SqlClient.SqlCommand[3];
				command[0]=new System.Data.SqlClient.SqlCommand("DELETE  FROM QCESRReaderValue Where (QCESRReaderValue_Id='" + SqlText(Id2) +"' and QCESRReaderValue_LabCode='"+ SqlText(LabCode2)+"' and QCESRReaderValue_QCBId='"+ SqlText(QCBId2)+"')");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReaderValue','Where (QCESRReaderValue_Id=''"+SqlText(SqlText(Id2))+"'' and QCESRReaderValue_LabCode=''"+ SqlText(SqlText(LabCode2))+"'' and QCESRReaderValue_QCBId=''"+ SqlText(SqlText(QCBId2)) +"'')','d')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{    return false ; }
		}

		/// <summary>
		/// Removes every row of one QCBId within a lab, whatever its Id. QCESRReader passes its
		/// header Id as QCBId2 to clear a header's children before inserting them again. The event
		/// name uses QCBId2 because no Id is given.
		/// </summary>
		public bool Delete(string OnlineUser,  string  LabCode2,string  QCBId2)
		{
			try
			{    
				eventname ="حذف  به کد:"+QCBId2.ToString()+"";
			
				command =new System.Data.SqlClient.SqlCommand[3];
				command[0]=new System.Data.SqlClient.SqlCommand("DELETE  FROM QCESRReaderValue Where (QCESRReaderValue_LabCode='"+ SqlText(LabCode2)+"' and QCESRReaderValue_QCBId='"+ SqlText(QCBId2)+"')");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" +SqlText(eventname) + "', N'" + SqlText(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCESRReaderValue','Where (QCESRReaderValue_LabCode=''"+ SqlText(SqlText(LabCode2))+"'' and QCESRReaderValue_QCBId=''"+ SqlText(SqlText(QCBId2)) +"'')','d')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{    return false ; }
		}
		/// <summary>
		/// Returns the whole table; OnlineUser does not change the query.
		/// </summary>
		public DataSet GetAllList(string OnlineUser) 
		{ 
			try
			{
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReaderValue") ;
			}
			catch{
				return null;
			}
		}

		private DataSet GetAllList() 
		{ 
			try
			{
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReaderValue") ;
			}
			catch{
				return null;
			}
		}

		/// <summary>
		/// Matches on all three keys; IsQCESRReaderValue relies on this overload.
		/// </summary>
		public DataSet GetKhastList(string  Id2 ,string  LabCode2,string  QCBId2) 
		{ 
			try
			{
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReaderValue Where (QCESRReaderValue_Id='"+SqlText(Id2)+"' and QCESRReaderValue_LabCode='"+ SqlText(LabCode2)+"' and QCESRReaderValue_QCBId='"+ SqlText(QCBId2)+"')") ;
			}
			catch{
				return null;
			}
		}

		/// <summary>
		/// Parameters come in QCBId, LabCode order, the reverse of the three-argument Delete's
		/// LabCode2, QCBId2. Swapping the arguments compares each value with the wrong column.
		/// </summary>
		public DataSet GetKhastList(string  QCBId2,string  LabCode2) 
		{ 
			try
			{
				return  DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCESRReaderValue Where (QCESRReaderValue_LabCode='"+ SqlText(LabCode2) +"' and QCESRReaderValue_QCBId='"+ SqlText(QCBId2)+"')") ;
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
			// table. For example, values 2, 9, 4 give 3, then 10, then stay at 10. With no try
			// block, a non-numeric value or a null DataSet throws to the caller.
			DataSet ds=GetAllList();
			Int64 id=0;
			for (int i=0;i<ds.Tables[0].Rows.Count;i++)
            {
				if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString())>=id)
						id=Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString())+ 1 ;
			}
			return id.ToString();
		}
		public bool IsQCESRReaderValue(string  Id2, string  LabCode2, string  QCBId2)
		{
			try
			{
				// True only when exactly one row matches. No rows, several rows or a failed query
				// give false.
				if (GetKhastList(Id2,LabCode2,QCBId2).Tables[0].Rows.Count==1)
					return true;
				else 
					return false;

			}
			catch{ return false ;}
		}

	}
}

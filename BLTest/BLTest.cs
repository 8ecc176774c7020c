/*
 * Builds SQL text for a lab-test catalogue and hands it to DLSQLC.DLSQLC, which runs it or returns
 * DataSets. Each write method (insert, Update, DeleteLogical, Delete, TestActive, TestSent) fills
 * the shared command field with three statements: the change itself, an Event row with a Persian
 * description, the user and the current date and time, and an EventLog row. The EventLog row
 * records the table name, a stored WHERE clause that identifies the affected row, and an operation
 * letter ('i', 'u' or 'd'). Read methods return DataSets, or null on any exception. The Is* and
 * Get*NextCode helpers call those read methods and turn the rows into a bool or the next number.
 */
using System;

namespace BLTest
{
	public class BLTest
	{
		/// <summary>
		/// Holds the three-statement batch for the current write. Every write method replaces it,
		/// so calls on one instance must not overlap.
		/// </summary>
		private System.Data.SqlClient.SqlCommand[]command;
		/// <summary>
		/// Event description text, set before each batch is built. Read methods also overwrite it.
		/// </summary>
		string eventname="";
		public BLTest()
		{
			
		}
		/// <summary>
		/// Doubles each single quote so the value can sit inside an N'...' literal, and turns null
		/// into an empty string. For example, O'Neil becomes O''Neil.
		/// </summary>
		private static string Esc(string value)
		{
			return value==null?"":value.Replace("'","''");
		}
		/// <summary>
		/// Returns the result of ExecuteSql. A null Code throws at Code.ToString() before any SQL
		/// is built, and the catch turns that into false.
		/// </summary>
		public Boolean insert(string OnlineUser,string Code,string   MeliCode,string Group,string ShortName,string FullName,string FarsiName,string RelatedTest,string SubTest,string SOP,string Emergency,string SampleType,string SampleVolume,string Unit,string AntiCoag,string PTub,string PTemp,string PTime,string Limitation,string ATube,string ATemp,string ATime,string ADO,string Mekanizm,string Instrument,string Reject,string GlanceEN,string GlanceFA,string TheTestSampleEN,string TheTestSampleFA,string RefrenceEN,string RefrenceFA,string RelativeValue,string CalUnit,string Dore,string Storage,string Transport,string Qualification,string Professional,string Technical,string LastUpdate)
		{
			try
			{
				eventname="ثبت تست جدیدی به کد:"+Code.ToString();
				command =new System.Data.SqlClient.SqlCommand[3];
				// The VALUES list follows the column list, not the parameter order. LastUpdate
				// comes right after RelativeValue, and Technical comes before Professional, so any
				// new column needs its value added at the matching position.
				command[0]=new System.Data.SqlClient.SqlCommand("INSERT INTO Test (Test_Code,Test_MeliCode, Test_Group, Test_ShortName, Test_FullName,Test_FullNameFA, Test_RelatedTest, Test_SubTest, Test_SOP,Test_Emergency, Test_SampleType, Test_SampleVolume,  Test_Unit, Test_AntiCoag, Test_PTub, Test_PTemp, Test_PTime, Test_Limitation, Test_ATube, Test_ATemp, Test_ATime, Test_ADO,Test_Mekanizm,  Test_Instrument, Test_Reject, Test_GlanceEN, Test_GlanceFA, Test_TheTestSampleEN, Test_TheTestSampleFA, Test_RefrenceEN,Test_RefrenceFA,Test_RelativeValue, Test_LastUpdate,Test_CalUnit,Test_Dore,Test_Storage,Test_Transport,Test_Qualification,Test_Technical,Test_Professional) VALUES        (N'"+Esc(Code)+"', N'"+Esc(MeliCode)+"', N'"+Esc(Group)+"', N'"+Esc(ShortName)+"', N'"+Esc(FullName)+"', N'"+Esc(FarsiName)+"', N'"+Esc(RelatedTest)+"', N'"+Esc(SubTest)+"', N'"+Esc(SOP)+"', N'"+Esc(Emergency)+"', N'"+Esc(SampleType)+"', N'"+Esc(SampleVolume)+"', N'"+Esc(Unit)+"', N'"+Esc(AntiCoag)+"', N'"+Esc(PTub)+"', N'"+Esc(PTemp)+"', N'"+Esc(PTime)+"', N'"+Esc(Limitation)+"', N'"+Esc(ATube)+"', N'"+Esc(ATemp)+"', N'"+Esc(ATime)+"', N'"+Esc(ADO)+"', N'"+Esc(Mekanizm)+"', N'"+Esc(Instrument)+"', N'"+Esc(Reject)+"', N'"+Esc(GlanceEN)+"', N'"+Esc(GlanceFA)+"', N'"+Esc(TheTestSampleEN)+"', N'"+Esc(TheTestSampleFA)+"', N'"+Esc(RefrenceEN)+"', N'"+Esc(RefrenceFA)+"', N'"+Esc(RelativeValue)+"', N'"+Esc(LastUpdate)+"', N'"+Esc(CalUnit)+"', N'"+Esc(Dore)+"', N'"+Esc(Storage)+"', N'"+Esc(Transport)+"', N'"+Esc(Qualification)+"', N'"+Esc(Technical)+"', N'"+Esc(Professional)+"')");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+Esc(eventname)+"', N'"+Esc(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
				// The key is stored as text inside an outer literal, so Code is escaped twice. O'X
				// becomes O''X and then O''''X, and the stored text holds O''X, which is itself a
				// valid literal.
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Test','WHERE        (Test_Code = N''"+Esc(Esc(Code))+"'')','i')");
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Tcode is the code of the row to change, and Code is its new value. The batch runs
		/// between BeginTransaction and EndTransaction. If BeginTransaction returns false, nothing
		/// is built and the result of EndTransaction is returned.
		/// </summary>
		public Boolean Update(string OnlineUser,string Code,string   MeliCode,string Group,string ShortName,string FullName,string FarsiName,string RelatedTest,string SubTest,string SOP,string Emergency,string SampleType,string SampleVolume,string Unit,string AntiCoag,string PTub,string PTemp,string PTime,string Limitation,string ATube,string ATemp,string ATime,string ADO,string Mekanizm,string Instrument,string Reject,string GlanceEN,string GlanceFA,string TheTestSampleEN,string TheTestSampleFA,string RefrenceEN,string RefrenceFA,string RelativeValue,string LastUpdate,string CalUnit,string Dore,string Storage,string Transport,string Qualification,string Professional,string Technical,string Tcode)
		{
			try
			{
				if(DLSQLC.DLSQLC.BeginTransaction())
				{
					eventname="ویرایش تستی به کد:"+Tcode.ToString();
					command =new System.Data.SqlClient.SqlCommand[3];
					// Every column, including Test_Code itself, is overwritten. The WHERE clause
					// matches the old code Tcode.
					command[0]=new System.Data.SqlClient.SqlCommand("UPDATE       Test SET              Test_Code = N'"+Esc(Code)+"',Test_MeliCode = N'"+Esc(MeliCode)+"', Test_Group = N'"+Esc(Group)+"', Test_ShortName = N'"+Esc(ShortName)+"', Test_FullName = N'"+Esc(FullName)+"', Test_FullNameFA = N'"+Esc(FarsiName)+"', Test_RelatedTest = N'"+Esc(RelatedTest)+"', Test_SubTest = N'"+Esc(SubTest)+"', Test_SOP = N'"+Esc(SOP)+"', Test_Emergency = N'"+Esc(Emergency)+"',  Test_SampleType = N'"+Esc(SampleType)+"', Test_SampleVolume = N'"+Esc(SampleVolume)+"', Test_Unit = N'"+Esc(Unit)+"', Test_AntiCoag = N'"+Esc(AntiCoag)+"', Test_PTub = N'"+Esc(PTub)+"', Test_PTemp = N'"+Esc(PTemp)+"', Test_PTime = N'"+Esc(PTime)+"',  Test_Limitation = N'"+Esc(Limitation)+"', Test_ATube = N'"+Esc(ATube)+"', Test_ATemp = N'"+Esc(ATemp)+"', Test_ATime = N'"+Esc(ATime)+"', Test_ADO = N'"+Esc(ADO)+"', Test_Mekanizm = N'"+Esc(Mekanizm)+"', Test_Instrument = N'"+Esc(Instrument)+"',  Test_Reject = N'"+Esc(Reject)+"', Test_GlanceEN = N'"+Esc(GlanceEN)+"', Test_GlanceFA = N'"+Esc(GlanceFA)+"', Test_TheTestSampleEN = N'"+Esc(TheTestSampleEN)+"', Test_TheTestSampleFA = N'"+Esc(TheTestSampleFA)+"', Test_RefrenceEN = N'"+Esc(RefrenceEN)+"', Test_RefrenceFA = N'"+Esc(RefrenceFA)+"',  Test_RelativeValue = N'"+Esc(RelativeValue)+"', Test_LastUpdate = N'"+Esc(LastUpdate)+"' , Test_CalUnit=N'"+Esc(CalUnit)+"', Test_Dore=N'"+Esc(Dore)+"', Test_Storage=N'"+Esc(Storage)+"', Test_Transport=N'"+Esc(Transport)+"', Test_Qualification=N'"+Esc(Qualification)+"', Test_Professional=N'"+Esc(Professional)+"', Test_Technical=N'"+Esc(Technical)+"'  WHERE        (Test_Code = N'"+Esc(Tcode)+"')");
					command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+Esc(eventname)+"', N'"+Esc(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
					command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Test','WHERE        (Test_Code = N''"+Esc(Esc(Tcode))+"'')','u')");
					// Returns false straight away when the batch fails, so the code-change step
					// below is skipped.
					if(!DLSQLC.DLSQLC.ExecuteSql(command))
					{
						return false;
					}
					// When the code was changed, Delete is also run for the old code. It adds its
					// own Event row and 'd' EventLog row, and its result is not checked.
					if(Code!=Tcode)
					{
						Delete(OnlineUser,Tcode);
					}
					
				}
				
				return DLSQLC.DLSQLC.EndTransaction();
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Marks the row instead of removing it. It writes a Persian "deleted by" note followed by
		/// the user name into DeleteDescribtion, and logs the change as an update ('u').
		/// </summary>
		public Boolean DeleteLogical(string OnlineUser,string Code)
		{
			try
			{
				eventname="حذف تستی به کد:"+Code.ToString();
				command =new System.Data.SqlClient.SqlCommand[3];
				command[0]=new System.Data.SqlClient.SqlCommand("UPDATE Test SET DeleteDescribtion = N'حذف شده توسط "+Esc(OnlineUser)+"' WHERE        (Test_Code = N'"+Esc(Code)+"')");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+Esc(eventname)+"', N'"+Esc(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Test','WHERE        (Test_Code = N''"+Esc(Esc(Code))+"'')','u')");
				
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Removes the Test row for Code and logs it with 'd'. Update also calls this method after
		/// the code changes.
		/// </summary>
		public Boolean Delete(string OnlineUser,string Code)
		{
			try
			{
				eventname="حذف تستی به کد:"+Code.ToString();
				command =new System.Data.SqlClient.SqlCommand[3];
				command[0]=new System.Data.SqlClient.SqlCommand("DELETE FROM Test WHERE        (Test_Code = N'"+Esc(Code)+"')");
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+Esc(eventname)+"', N'"+Esc(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Test','WHERE        (Test_Code = N''"+Esc(Esc(Code))+"'')','d')");
				
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Active true inserts a TActive row linking the test code, local code and lab code, and
		/// logs 'i'. False deletes the row matching both the test code and the lab code, and logs
		/// 'd'. LastUpdate is not used.
		/// </summary>
		public Boolean TestActive(string OnlineUser,string Code,string   LocalCode,bool Active,string LastUpdate,string LabCode)
		{
			try
			{
				
				command =new System.Data.SqlClient.SqlCommand[3];
				string comm="";
				if(Active)
				{
					eventname="قابل پذیرش کردن تستی به کد:"+Code.ToString();
					command[0]=new System.Data.SqlClient.SqlCommand("INSERT INTO TActive (TActive_TestCode, TActive_LocalCode,TActive_LabCode) VALUES     (N'"+Esc(Code)+"', N'"+Esc(LocalCode)+"', N'"+Esc(LabCode)+"')");			
					comm="i";
				}
				else
				{
					eventname="غیر قابل پذیرش کردن تستی به کد:"+Code.ToString();
					command[0]=new System.Data.SqlClient.SqlCommand("DELETE FROM TActive WHERE        (TActive_TestCode = N'"+Esc(Code)+"' and TActive_LabCode=N'"+Esc(LabCode)+"')");
					comm="d";
				}
					
			
				command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+Esc(eventname)+"', N'"+Esc(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
				// The stored key includes both the test code and the lab code, because a TActive
				// row is identified by the pair.
				command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TActive','WHERE        (TActive_TestCode = N''"+Esc(Esc(Code))+"'' and TActive_LabCode=N''"+Esc(Esc(LabCode))+"'')','"+comm+"')");
				
				return DLSQLC.DLSQLC.ExecuteSql(command);
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// option picks the action: 1 inserts, 2 updates the row whose TID equals TID2, and 3
		/// deletes by TID. Any other value returns false without touching the database.
		/// </summary>
		public Boolean TestSent(string OnlineUser,string TID,string   TestCode,string LabrotaryCode,string ToLabrotaryCode,string LabrotaryName,string   Date,string Persent,string Tariff,string LastUpdate,int option,string TID2)
		{
			try
			{
				if (option==1)
				{
					eventname="انتقال دادن تستی به کد :"+TestCode.ToString();
					command =new System.Data.SqlClient.SqlCommand[3];
					command[0]=new System.Data.SqlClient.SqlCommand("INSERT INTO TSent (TID,TSent_TestCode, TSent_LabratoryCode,TSent_ToLabratoryCode, TSent_LabratoryName, TSent_Date, TSentPesent, TSent_Tariff) VALUES        (N'"+Esc(TID)+"', N'"+Esc(TestCode)+"', N'"+Esc(LabrotaryCode)+"', N'"+Esc(ToLabrotaryCode)+"', N'"+Esc(LabrotaryName)+"', N'"+Esc(Date)+"', N'"+Esc(Persent)+"', N'"+Esc(Tariff)+"')");
					command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+Esc(eventname)+"', N'"+Esc(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
					// For every option, the EventLog key is built from TID2, while the option 3
					// delete matches TID.
					command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSent','WHERE        (TID = N''"+Esc(Esc(TID2))+"'')','i')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				if(option==2)
				{

					eventname="ویرایش اطلاعات انتقال تستی به کد:"+TestCode.ToString();
					command =new System.Data.SqlClient.SqlCommand[3];
					command[0]=new System.Data.SqlClient.SqlCommand("UPDATE       TSent SET               TID = N'"+Esc(TID)+"', TSent_TestCode = N'"+Esc(TestCode)+"', TSent_LabratoryCode = N'"+Esc(LabrotaryCode)+"', TSent_ToLabratoryCode = N'"+Esc(ToLabrotaryCode)+"', TSent_LabratoryName = N'"+Esc(LabrotaryName)+"', TSent_Date = N'"+Esc(Date)+"', TSentPesent = N'"+Esc(Persent)+"', TSent_Tariff = N'"+Esc(Tariff)+"' WHERE        (TID = N'"+Esc(TID2)+"')");
					command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+Esc(eventname)+"', N'"+Esc(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
					command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSent','WHERE        (TID = N''"+Esc(Esc(TID2))+"'')','u')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				if(option==3)
				{
					eventname="حذف اطلاعات انتقال تستی به کد:"+TestCode.ToString();
					command =new System.Data.SqlClient.SqlCommand[3];
					command[0]=new System.Data.SqlClient.SqlCommand("DELETE FROM TSent WHERE        (TID = N'"+Esc(TID)+"')");
					command[1]=new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'"+Esc(eventname)+"', N'"+Esc(OnlineUser)+"', N'"+System.DateTime.Now.ToShortDateString()+"','"+System.DateTime.Now.ToShortTimeString()+"')");
					command[2]=new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'TSent','WHERE        (TID = N''"+Esc(Esc(TID2))+"'')','d')");
					return DLSQLC.DLSQLC.ExecuteSql(command);
				}
				return false;
			}
			catch
			{
				return false;
			}
		}


		/// <summary>
		/// Prefix match on the group: "A" matches any group starting with A, and an empty string
		/// matches every non-null group.
		/// </summary>
		public System.Data.DataSet GetAllList(string OnlineUser,string group)
		{
			try
			{
				eventname="گزارش گیری کل از تست ها:";

				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            VTest WHERE        (TestGroup_Group like N'"+Esc(group)+"%'  )");
			}
			catch
			{
				return null;
			}
		}
		public System.Data.DataSet GetAllListbyMetude(string OnlineUser)
		{
			try
			{
				eventname="گزارش گیری کل از تست ها:";

				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            VTestMetudeAll");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// The where argument must be empty or a full WHERE clause. An empty value is replaced by
		/// the group filter alone. A non-empty value has the group filter and TSent_TestCode IS NOT
		/// NULL appended.
		/// </summary>
		public System.Data.DataSet GetTestSentAllList(string OnlineUser,string group,string where)
		{
			try
			{

				if(where=="")
				{
					where=" where  (Test_Group like N'"+Esc(group)+"%')";
				}
				else
				{
					where=where +" and   (Test_Group like N'"+Esc(group)+"%' and TSent_TestCode  IS NOT NULL)";
				}
				
				eventname="گزارش گیری کل از قرارداد ها:";

				// Appends the group prefix filter once more, so the query ends up with it twice.
				// This is harmless because both copies match the same rows.
				return DLSQLC.DLSQLC.sqlselect("SELECT        * FROM            TSentR "+where+" and (Test_Group like N'"+Esc(group)+"%'  )");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Concatenated with no space after TSentR, so where must begin with a space, for example "
		/// where ...". GetSentNextCode uses it to scan TSentR rows.
		/// </summary>
		private System.Data.DataSet GetTestSentAllList(string where)
		{
			try
			{

				return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            TSentR"+where+"  ");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Returns at most one row: the Test row first in descending Test_Code order. GetNextCode
		/// uses it.
		/// </summary>
		private System.Data.DataSet GetAllListNext()
		{
			try
			{

				return DLSQLC.DLSQLC.sqlselect("SELECT top(1)* FROM            Test order by Test_Code desc");
			}
			catch
			{
				return null;
			}
		}
		public System.Data.DataSet GetKhastListByCode(string Code,string OnlineUser)
		{
			try
			{
				eventname="گزارش تستی به کد بین المللی:"+Code.ToString();

				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            Test WHERE        (Test_Code = N'"+Esc(Code)+"' )");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// When no row matches, Rows[0] throws, and the catch returns an empty string.
		/// </summary>
		public string GetShortTestNameByCode(string Code)
		{
			try
			{
				return DLSQLC.DLSQLC.sqlselect("SELECT Test_ShortName FROM            Test WHERE        (Test_Code = N'"+Esc(Code)+"')").Tables[0].Rows[0]["Test_ShortName"].ToString();
				
			}
			catch
			{
				return "";
			}
		}
		/// <summary>
		/// Appends " and" straight after where, so where must be a WHERE clause that is not empty.
		/// </summary>
		public System.Data.DataSet GetTestSentKhastList(string TID,string where)
		{
			try
			{
				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TSentR "+where+" and (TID = N'"+Esc(TID)+"') ");
			}
			catch
			{
				return null;
			}
		}
         /// <summary>
         /// Same precondition on where as above. Rows are filtered by destination lab code.
         /// </summary>
         public System.Data.DataSet GetTestSentKhastListbyLab(string Tolabcode,string OnlineUser,string where)
		{
			try
			{
				eventname="گزارش قرارداد تستی به شماره قرارداد:"+Tolabcode.ToString();
				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TSentR "+where+" and (TSent_ToLabratoryCode = N'"+Esc(Tolabcode)+"') ");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// TActive_Id must match exactly, while LabCode is a prefix match.
		/// </summary>
		public System.Data.DataSet GetTestActiveKhastList(string TID,string OnlineUser,string LabCode)
		{
			try
			{
				eventname="گزارش قرارداد تستی به شماره قرارداد:"+TID.ToString();

				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TActive WHERE        (TActive_Id = N'"+Esc(TID)+"') and (TActive_LabCode like N'"+Esc(LabCode)+"%' )");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Code and Group are prefix matches. The name, local code and lab code are substring
		/// matches. Rows without a TActive_TestCode are excluded.
		/// </summary>
		public System.Data.DataSet GetTestActiveLiketList(string Code,string Group,string ShortName,string FullName,string LocalCode,string LabCode)
		{
			try
			{
				
				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TActiveR WHERE        (Test_Code like N'"+Esc(Code)+"%' and Test_Group like N'"+Esc(Group)+"%' and Test_ShortName like N'%"+Esc(ShortName)+"%' and Test_FullName like N'%"+Esc(FullName)+"%'  and TActive_LocalCode like N'%"+Esc(LocalCode)+"%' and TActive_LabCode like N'%"+Esc(LabCode)+"%' and TActive_TestCode is not null)");
			}
			catch
			{
				return null;
			}
		}
		public System.Data.DataSet GetTestSentLiketList(string Code,string Group,string FullName,string LabCode)
		{
			try
			{
				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TSentR WHERE        (TSent_TestCode like N'"+Esc(Code)+"%' and Test_Group like N'"+Esc(Group)+"%' and Test_FullName like N'%"+Esc(FullName)+"%'  and TSent_LabratoryCode like N'%"+Esc(LabCode)+"%')");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// option selects the column matched by value: 1 is TActive_Id, 2 is TActive_TestCode, 3 is
		/// TActive_LocalCode. LabCode is compared with LIKE but has no %, so it matches exactly
		/// unless it contains wildcards. Any other option returns null.
		/// </summary>
		public System.Data.DataSet GetTestActiveKhastList(string value,int option,string LabCode)
		{
			try
			{
				if(option ==1)
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TActive WHERE        (TActive_Id = N'"+Esc(value)+"' and TActive_LabCode like N'"+Esc(LabCode)+"')");
				}
				if(option ==2)
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            TActive WHERE        (TActive_TestCode = N'"+Esc(value)+"' and TActive_LabCode like N'"+Esc(LabCode)+"')");
				}
				if(option ==3)
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TActive WHERE        (TActive_LocalCode = N'"+Esc(value)+"' and TActive_LabCode like N'"+Esc(LabCode)+"')");
				}
				return null;
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Exact match on the TID, lab code and test code. IsTestSent uses it to check that one
		/// exact row exists.
		/// </summary>
		private System.Data.DataSet GetTestSentKhastList(string TID,string testCode,string Labcode)
		{
			try
			{
				return DLSQLC.DLSQLC.sqlselect("SELECT       * FROM            TSentR where   (TID = N'"+Esc(TID)+"') and Laboratory_Code=N'"+Esc(Labcode)+"' and TSent_TestCode=N'"+Esc(testCode)+"'");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// option 1 searches Test by code, and option 2 searches TSent by test code. Any other
		/// option returns null, which makes the callers' .Tables access throw and return false.
		/// </summary>
		public System.Data.DataSet GetKhastListByCode(string Value,int option)
		{
			try
			{
				if(option==1)
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            Test WHERE        (Test_Code = N'"+Esc(Value)+"')");
				}
				if(option ==2)
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT  * FROM            TSent WHERE        (TSent_TestCode = N'"+Esc(Value)+"')");
				}
				return null;
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Active true returns rows that have a local code, combining the group filter with where
		/// in the same way as GetTestSentAllList. Active false ignores where and returns rows with
		/// no local code.
		/// </summary>
		public System.Data.DataSet GetActiveTestAllList(bool Active,string Group,string where)
		{
			try
			{
				if(Active)
				{
					if(where=="")
					{
						where=" where (Test_Group like N'"+Esc(Group)+"%' and TActive_LocalCode  IS NOT NULL)";
					}
					else
					{
						where=where+" and   (Test_Group like N'"+Esc(Group)+"%' and TActive_LocalCode  IS NOT NULL)";
					}
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TActiveR"+where);
				}
				
					
				
				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TActiveR WHERE        (Test_Group like N'"+Esc(Group)+"%' and TActive_LocalCode  IS NULL)");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Active true adds a lab-code prefix filter. False filters on the group only.
		/// </summary>
		public System.Data.DataSet GetActiveTest(string Group,string LabCode,bool Active)
		{
			try
			{
				if(Active)
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TActiveR WHERE        (TestGroup_Group like N'"+Esc(Group)+"%' and (Laboratory_Code like N'"+Esc(LabCode)+"%') )");
					
				}
				else
				{
					return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            TActiveR WHERE        (TestGroup_Group like N'"+Esc(Group)+"%')");
				}
				
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Looks up the Test row by Test_LocalCode rather than by Test_Code.
		/// </summary>
		public System.Data.DataSet GetKhastListByLocalCode(string LocalCode,string OnlineUser)
		{
			try
			{
				eventname="گزارش تستی به کد آزمایشگاهی:"+LocalCode.ToString();

				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            Test WHERE        (Test_LocalCode = N'"+Esc(LocalCode)+"')");
			}
			catch
			{
				return null;
			}
		}
		public System.Data.DataSet GetMekanizmList()
		{
			try
			{
				return DLSQLC.DLSQLC.sqlselect("SELECT  Distinct Test_Mekanizm FROM            Test");
			}
			catch
			{
				return null;
			}
		}
		public System.Data.DataSet GetLikeKhastList(string Code,string Group,string ShortName,string FullName)
		{
			try
			{
				return DLSQLC.DLSQLC.sqlselect("SELECT * FROM            Test WHERE        (Test_Code like N'"+Esc(Code)+"%' and Test_Group like N'"+Esc(Group)+"%' and Test_ShortName like N'%"+Esc(ShortName)+"%' and Test_FullName like N'%"+Esc(FullName)+"%')");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Has no catch, so a failed query (a null DataSet) or a non-numeric code throws to the
		/// caller. If the top row's code is 125, the result is "126". If the table is empty, the
		/// result is "0".
		/// </summary>
		public string GetNextCode()
		{
			System.Data.DataSet ds=GetAllListNext();
			long Code=0;
			for(int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				// Takes the maximum plus one across the rows. Codes 3, 7 and 5 give 4, then 8, and
				// then it stays at 8, because 5 is below 8.
				if(System.Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= Code)
				{
					Code=System.Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) +1;
				}
			}
			return Code.ToString();

		}
		/// <summary>
		/// Same max-plus-one scan over column 0 of TSentR rows filtered by where. Like GetNextCode,
		/// it does not catch exceptions.
		/// </summary>
		public string GetSentNextCode(string where)
		{
			System.Data.DataSet ds=GetTestSentAllList(where);
			long Code=0;
			for(int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				if(System.Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= Code)
				{
					Code=System.Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) +1;
				}
			}
			return Code.ToString();
			
		}
		/// <summary>
		/// True only when exactly one row matches. No row, several rows, a null result or an
		/// exception all give false.
		/// </summary>
		public  Boolean IsTest(string Code,int option)
		{
			try
			{
				if(GetKhastListByCode(Code,option).Tables[0].Rows.Count==1)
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
		/// Needs exactly one TSentR row matching the TID, test code and lab code.
		/// </summary>
		public  Boolean IsTestSent(string TId,string TestCode,string labcode)
		{
			try
			{
				if(GetTestSentKhastList(TId,TestCode,labcode).Tables[0].Rows.Count==1)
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
		/// Unlike the other checks, this one accepts one or more rows. Option 1 looks in TSentR by
		/// TID with the where clause, and option 2 looks in TSent by test code.
		/// </summary>
		public Boolean IsTestSent(string Value,int Option,string where)
		{
			try
			{
				if(Option==1)
				{
					if(GetTestSentKhastList(Value,where).Tables[0].Rows.Count >=1)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				if(Option==2)
				{
					if(GetKhastListByCode(Value,2).Tables[0].Rows.Count >=1)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				return false;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Passes Option on to GetTestActiveKhastList (1 is id, 2 is test code, 3 is local code)
		/// and needs exactly one matching row.
		/// </summary>
		public Boolean IsTestActive(string Value,int Option,string LabCode)
		{
			try
			{
				if(GetTestActiveKhastList(Value,Option,LabCode).Tables[0].Rows.Count==1)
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
	}
}

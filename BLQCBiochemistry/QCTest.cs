/*
 * Maintains QCCILATest rows and provides read helpers over QCCILATest, QCTest and QCBioTestLog.
 * Insert, Update and Delete each build three commands: the data change, an Event row with the user
 * and the current local time, and an EventLog row. That EventLog row stores a WHERE clause on
 * QCTest_Id plus the letter 'i', 'u' or 'd'. All three commands go to DLSQLC.ExecuteSql, and its
 * result is returned. Readers pass SQL to DLSQLC.sqlselect and return null on an exception.
 * GetNextCode and IsQCTest build on the private overloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;
namespace BLQCBiochemistry
{
    public class QCTest
    {
        /// <summary>
        /// These two fields are replaced on every Insert, Update and Delete call and are not read
        /// elsewhere.
        /// </summary>
        private SqlCommand[] command;
        private string eventname = "";

        public QCTest()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles single quotes for use inside SQL literals and treats null as an empty string;
        /// for example it's becomes it''s.
        /// </summary>
        private static string Esc(string s)
        {
            return (s == null ? "" : s).Replace("'", "''");
        }

        /// <summary>
        /// A null TestCode throws on ToString before any SQL is built, and the method returns
        /// false. Id is written as a non-Unicode literal, while the other columns use N'' literals.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string TestCode, string Standard, string Analytetype, string Analyte, string ShortName, string VITest, string TestMetudeBias, string TestMetudeCV, string CVI, string CVg,string I,string B,string TE)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + TestCode.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO QCCILATest (QCTest_Id ,QCTest_TestCode ,QCTest_Standard ,QCTest_Analytetype ,QCTest_Analyte ,QCTest_ShortName,QCTEST_VITest ,QCTest_TestMetudeBias ,QCTest_TestMetudeCV ,QCTest_CVI ,QCTest_CVg ,QCTest_I ,QCTest_B ,QCTest_TE) VALUES ('" + Esc(Id) + "',N'" + Esc(TestCode) + "',N'" + Esc(Standard) + "',N'" + Esc(Analytetype) + "',N'" + Esc(Analyte) + "',N'" + Esc(ShortName) + "',N'" + Esc(VITest) + "',N'" + Esc(TestMetudeBias) + "',N'" + Esc(TestMetudeCV) + "',N'" + Esc(CVI) + "',N'" + Esc(CVg) + "',N'" + Esc(I) + "',N'" + Esc(B) + "',N'" + Esc(TE) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname.ToString()) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCILATest',' Where (QCTest_Id=''" + Esc(Id) + "'')','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Id2 selects the row and Id is its new key, so the key itself can change. The EventLog
        /// row is keyed by Id2, the id the row had before the update.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string TestCode, string Standard, string Analytetype, string Analyte, string ShortName, string VITest, string TestMetudeBias, string TestMetudeCV, string CVI, string CVg, string I, string B, string TE,string Id2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + TestCode.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE QCCILATest SET QCTest_Id='" + Esc(Id) + "',QCTest_TestCode=N'" + Esc(TestCode) + "',QCTest_Standard=N'" + Esc(Standard) + "',QCTest_Analytetype=N'" + Esc(Analytetype) + "',QCTest_Analyte=N'" + Esc(Analyte) + "',QCTest_ShortName=N'" + Esc(ShortName) + "',QCTEST_VITest=N'" + Esc(VITest) + "',QCTest_TestMetudeBias=N'" + Esc(TestMetudeBias) + "',QCTest_TestMetudeCV=N'" + Esc(TestMetudeCV) + "', QCTest_CVI=N'" + Esc(CVI) + "' ,QCTest_CVg=N'" + Esc(CVg) + "' ,QCTest_I=N'" + Esc(I) + "' ,QCTest_B=N'" + Esc(B) + "' ,QCTest_TE=N'" + Esc(TE) + "' Where (QCTest_Id='" + Esc(Id2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname.ToString()) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCILATest',' Where (QCTest_Id=''" + Esc(Id2) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The Event text uses the id rather than the test code; a null Id makes ToString throw,
        /// and the method returns false.
        /// </summary>
        public bool Delete(string OnlineUser, string Id)
        {
            try
            {
                eventname = "حذف  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCCILATest Where (QCTest_Id='" + Esc(Id) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Esc(eventname.ToString()) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCILATest',' Where (QCTest_Id=''" + Esc(Id) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reads from the QCTest table, not QCCILATest, and returns each distinct pair of test code
        /// and short name.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT DISTINCT QCTest_TestCode, QCTest_ShortName FROM QCTest");
                
            }
            catch
            {
                return null;
            }
        }
        public DataSet QCCILATestGetAllList(string OnlineUser)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCILATest");

            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns QCBioTestLog rows matching all three of QC id, test and method.
        /// </summary>
        public DataSet QCLogTestGetAllList(string OnlineUser,string QCID,string Test,string Metude)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBioTestLog Where (QCBioLog_QCID='" + Esc(QCID) + "' and QCBioLog_Test='" + Esc(Test) + "' and QCBioLog_TestMetude='" + Esc(Metude) + "')");

            }
            catch
            {
                return null;
            }
        }
        

        /// <summary>
        /// Returns the unfiltered QCCILATest list used by GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCILATest");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Despite the parameter name, it matches on QCTest_Id.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string TestCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCILATest Where (QCTest_Id='" + Esc(TestCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private copy of the lookup above, used by IsQCTest.
        /// </summary>
        private DataSet GetKhastList(string TestCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCILATest Where (QCTest_Id='" + Esc(TestCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns one more than the largest value in the first column of QCCILATest. Example:
        /// values 3, 7 and 5 give "8", and an empty table gives "0". There is no try block, so a
        /// null list or a non-numeric value throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet List;
            Int64 Next = 0;
            List = GetAllList();
            for (int i = 0; i < List.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(List.Tables[0].Rows[i][0].ToString()) >= Next)
                {
                    Next = Convert.ToInt64(List.Tables[0].Rows[i][0].ToString()) + 1;
                }

            }
            return Next.ToString();
        }
        /// <summary>
        /// Returns true only when exactly one row has that QCTest_Id; zero rows, several rows, or a
        /// failed lookup (null DataSet) give false.
        /// </summary>
        public bool IsQCTest(string TestCode2)
        {
            try
            {
                if (GetKhastList(TestCode2).Tables[0].Rows.Count == 1)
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

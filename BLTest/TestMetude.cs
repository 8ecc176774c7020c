/*
 * Stores and reads test method rows in TestMetude, each keyed by TestMetude_Id alone and linked to
 * a test by TestMetude_TestCode. Insert, Update and Delete each send one three-command batch to
 * DLSQLC.DLSQLC.ExecuteSql and return its result, with no transaction calls of their own: the row
 * change, an Event row and an EventLog row holding a WHERE clause for the key. Reads go through
 * sqlselect and return null on exceptions. GetNextCode derives the next id from the single highest
 * row, and IsTestMetude checks that an id matches exactly one row.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace BLTest
{
    public class TestMetude
    {

        #region Variables SQL
        private SqlCommand[] command;
        private string eventname = "";
        #endregion

        #region TestMetude Methodes

        /* Constructor */
        public TestMetude()
        {
            eventname = "";
        }

        /* Insert TestMetude Info To Db */
        public bool Insert(string OnlineUser, string Id, string TestCode,string Title, string CV, string Bias)
        {
            // Any exception, including a null Id at ToString, is caught and returned as false.
            try
            {
                this.eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                // Id and TestCode are plain literals. Title, CV and Bias are sent as Unicode
                // string literals, not numbers, whatever text they hold.
                command[0] = new SqlCommand("INSERT INTO TestMetude (TestMetude_Id,TestMetude_TestCode,TestMetude_Title,TestMetude_CV,TestMetude_Bias) VALUES " +
                                                "('" + SqlText.Quote(Id) + "','"+SqlText.Quote(TestCode)+"',N'" + SqlText.Quote(Title) + "',N'" + SqlText.Quote(CV) + "',N'" + SqlText.Quote(Bias) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // The key clause uses QuoteNested because it sits inside the EventColumnKey
                // literal. An id of 1'2 is written as 1''''2 and stored as the text
                // TestMetude_Id='1''2'.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                "        (0,0,'TestMetude',' Where (TestMetude_Id=''" + SqlText.QuoteNested(Id) + "'')" + "','i')");


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch (Exception melError)
            {
                return false;
            }
        }

        /*update TestMetude Info To Db */
        public bool Update(string OnlineUser, string Id, string TestCode, string Title, string CV, string Bias, string Id2)
        {
            // Finds the row by its old id, Id2, and may assign it a new id along with the other
            // four columns.
            try
            {
                this.eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE TestMetude SET TestMetude_Id='"
                                            + SqlText.Quote(Id) + "',TestMetude_TestCode='" +SqlText.Quote(TestCode) + "'," +
                                            "TestMetude_Title=N'" + SqlText.Quote(Title) + "',"+
                                            "TestMetude_CV=N'" + SqlText.Quote(CV) + "'," +
                                            "TestMetude_Bias=N'" + SqlText.Quote(Bias)+ "'" +
                                            " Where (TestMetude_Id='" + SqlText.Quote(Id2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                // Unlike TGroup, this clause names Id2, the key the row had before the update.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                               "        (0,0,'TestMetude',' Where (TestMetude_Id=''" + SqlText.QuoteNested(Id2) + "'')" + "','u')");


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /*delete TestMetude Info From Db */
        public bool Delete(string OnlineUser, string Id2)
        {
            // Deletes the single method row with id Id2 and logs the same key with the 'd' marker.
            try
            {
                this.eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM TestMetude Where (TestMetude_Id='" + SqlText.Quote(Id2)+ "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                "        (0,0,'TestMetude',' Where (TestMetude_Id=''" + SqlText.QuoteNested(Id2) + "'')" + "','d')");


                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /*get List of TestMetude Infoes From Db */
        public DataSet GetAllList(string OnlineUser)
        {
            // Returns every TestMetude row, or null if sqlselect throws.
            try
            {
                this.eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetude");


            }
            catch
            {
                return null;
            }
        }

        /*get List of TestMetude Infoes From Db */
        private DataSet GetAllList()
        {
            // Copy without event text. Nothing in this class calls it, since GetNextCode uses
            // GetAllListNext.
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetude");


            }
            catch
            {
                return null;
            }
        }

        /*get TestMetude Info From Db */
        public DataSet GetKhastList(string OnlineUser, string Id2)
        {
            // Looks up one method by id and returns null on any exception, including a null Id2.
            try
            {
                this.eventname = "گزارش کارمندی به کد:" + Id2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetude Where (TestMetude_Id='" + SqlText.Quote(Id2) + "')");
            }
            catch
            {
                return null;
            }
        }


        public DataSet GetKhastListbyTestCode(string OnlineUser, string code)
        {
            // Returns every method of one test. The three-argument overload below also narrows the
            // result to one method id.
            try
            {
                this.eventname = "گزارش کارمندی به کد:" + code.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetude Where (TestMetude_TestCode='" + SqlText.Quote(code) + "')");
            }
            catch
            {
                return null;
            }
        }

        public DataSet GetKhastListbyTestCode(string OnlineUser, string code, string Metude)
        {
            // Both conditions must hold, so the result has at most the rows with this test code
            // and this method id.
            try
            {
                this.eventname = "گزارش کارمندی به کد:" + code.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetude Where (TestMetude_TestCode='" + SqlText.Quote(code) + "') AND (TestMetude_Id='" + SqlText.Quote(Metude) + "')");
            }
            catch
            {
                return null;
            }
        }


        /*get TestMetude Info From Db */
        private DataSet GetKhastList(string Id2)
        {
            // Copy without event text, used by IsTestMetude.
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetude Where (TestMetude_Id='" + SqlText.Quote(Id2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /*get List of TestMetude Infoes From Db */
        private DataSet GetAllListNext()
        {
            try
            {
                // Returns at most one row: the one with the highest TestMetude_Id under SQL
                // Server's ordering for that column. GetNextCode reads that row.
                return DLSQLC.DLSQLC.sqlselect("SELECT    top(1)* FROM            TestMetude order by TestMetude_Id desc");


            }
            catch
            {
                return null;
            }
        }
        /*Generate Barcode*/
        public string GetNextCode()
        {
            // GetAllListNext returns at most one row, so the loop runs once or not at all. A top
            // value of 41 gives 42, and an empty table gives 0. There is no catch, so a null
            // DataSet or a non-numeric first column throws from here.
            DataSet ds = GetAllListNext();
            Int64 max = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= max)
                {
                    max = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return max.ToString();
        }
        /* Check Barcode  Avaliabel*/
        public bool IsTestMetude(string Id2)
        {
            try
            {

                // Returns true only when exactly one row has this id. Zero rows give false, and a
                // null DataSet makes Tables throw into the catch.
                if (GetKhastList(Id2).Tables[0].Rows.Count == 1)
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
        #endregion
    }
}

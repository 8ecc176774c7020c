/*
 * Stores and reads limit rows in TestMetudeLimit, each holding Lower, Upper and TextValue and
 * linked to a method by TestMetudeLimit_MetudeId. Insert, Update and Delete each send one
 * three-command batch to DLSQLC.DLSQLC.ExecuteSql: the row change, an Event row, and an EventLog
 * row. Unlike the other classes, that EventLog row keeps the full text of the first command as a
 * parameter rather than a table name and key clause. The public GetKhastList lists limits by
 * method id, while the private one, used by IsTestMetudeLimit, looks up a single limit id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace BLTest
{
    public class TestMetudeLimit
    {

        #region Variables SQL
        private SqlCommand[] command;
        private string eventname = "";
        #endregion

        #region TestMetudeLimit Methodes

        /* Constructor */
        public TestMetudeLimit()
        {
            eventname = "";
        }

        /* Insert TestMetudeLimit Info To Db */
        public bool Insert(string OnlineUser, string id, string MetudeId,string Lower, string Upper,string TextValue)
        {
            try
            {
                this.eventname = "اضافه شدن  به کد :" + id.ToString();
                command = new SqlCommand[3];
                // Lower and Upper are sent as Unicode string literals, not numbers, so any text
                // reaches the table unchanged apart from quote doubling.
                command[0] = new SqlCommand("INSERT INTO TestMetudeLimit (TestMetudeLimit_id,TestMetudeLimit_MetudeId,TestMetudeLimit_Lower,TestMetudeLimit_Upper,TestMetudeLimit_TextValue) VALUES " +
                                                "('" + SqlText.Quote(id) + "','"+SqlText.Quote(MetudeId)+"',N'" + SqlText.Quote(Lower) + "',N'" + SqlText.Quote(Upper) + "',N'" + SqlText.Quote(TextValue) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                "        (@com,0,0,'','','i')");
                // The parameter carries command[0]'s finished SQL text, with its quotes already
                // doubled by Quote, so the log row holds exactly the statement that runs. As a
                // parameter it needs no further escaping, and EventTableName and EventColumnKey
                // are left empty.
                command[2].Parameters.AddWithValue("com", command[0].CommandText);

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch 
            {
                return false;
            }
        }

        /*update TestMetudeLimit Info To Db */
        public bool Update(string OnlineUser, string id, string MetudeId, string Lower, string Upper, string TextValue, string id2)
        {
            // Matches the row by its old id, id2, and overwrites all five columns, including the
            // id itself.
            try
            {
                this.eventname = "ویرایش  به کد:" + id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE TestMetudeLimit SET TestMetudeLimit_id='"
                                            + SqlText.Quote(id) + "',TestMetudeLimit_MetudeId='" +SqlText.Quote(MetudeId) + "'," +
                                            "TestMetudeLimit_Lower=N'" + SqlText.Quote(Lower) + "',"+
                                            "TestMetudeLimit_Upper=N'" + SqlText.Quote(Upper) + "'," +
                                            "TestMetudeLimit_TextValue=N'" + SqlText.Quote(TextValue) + "'" +
                                            " Where (TestMetudeLimit_id='" + SqlText.Quote(id2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                               "        (@com,0,0,'','','i')");
                // Reads CommandText only after command[0] is fully built, so the logged text
                // includes both the new values and the WHERE clause.
                command[2].Parameters.AddWithValue("com", command[0].CommandText);

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /*delete TestMetudeLimit Info From Db */
        public bool Delete(string OnlineUser, string id2)
        {
            // Deletes the single limit with id id2. The logged command text carries that WHERE
            // clause.
            try
            {
                this.eventname = "حذف  به کد:" + id2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM TestMetudeLimit Where (TestMetudeLimit_id='" + SqlText.Quote(id2)+ "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                                                "       (N'" + SqlText.Quote(eventname) + "', N'" + SqlText.Quote(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES " +
                                                "        (@com,0,0,'','','i')");
                command[2].Parameters.AddWithValue("com", command[0].CommandText);

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /*get List of TestMetudeLimit Infoes From Db */
        public DataSet GetAllList(string OnlineUser)
        {
            // Returns every TestMetudeLimit row, or null if sqlselect throws.
            try
            {
                this.eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeLimit");


            }
            catch
            {
                return null;
            }
        }

        /*get List of TestMetudeLimit Infoes From Db */
        private DataSet GetAllList()
        {
            // Copy without event text, used by GetNextCode.
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeLimit");


            }
            catch
            {
                return null;
            }
        }
        public DataSet GetKhastList(string OnlineUser, string id2)
        {
            try
            {
                this.eventname = "گزارش کارمندی به کد:" + id2.ToString();
                // The parameter is named like an id, but the filter is on
                // TestMetudeLimit_MetudeId, so this returns every limit of one method.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeLimit Where (TestMetudeLimit_MetudeId='" + SqlText.Quote(id2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /*get TestMetudeLimit Info From Db */
        private DataSet GetKhastList(string id2)
        {
            try
            {
                // Filters on the limit's own id, unlike the public overload above.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM TestMetudeLimit Where (TestMetudeLimit_id='" + SqlText.Quote(id2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /*Generate Barcode*/
        public string GetNextCode()
        {
            // Reads every limit row, with no catch around it. For first-column values 2, 9 and 4
            // the result is 10, and for an empty table it is 0. A null DataSet or a value
            // Convert.ToInt64 cannot parse throws to the caller.
            DataSet ds = GetAllList();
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
        public bool IsTestMetudeLimit(string id2)
        {
            try
            {

                // Returns true only when exactly one row has this limit id. Zero or several rows
                // give false, and a null DataSet throws into the catch, which also returns false.
                if (GetKhastList(id2).Tables[0].Rows.Count == 1)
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

/*
 * Builds SQL text to add, change, remove and read rows of the QCSSAQual table, keyed by the pair
 * of Id and LabCode. Each write method fills the shared command array with three statements and
 * hands them together to DLSQLC.ExecuteSql. The three are the table change, an Event row naming
 * the user with the current date and time, and an EventLog row holding a WHERE fragment for the
 * affected key plus a one-letter type. Read methods pass one SELECT to DLSQLC.sqlselect. Most
 * public methods turn any exception into false or null.
 */
using System;

using System.Data;
using System.Data.SqlClient;
using DLSQLC;

namespace BLQCSSAQual
{
public class QCSSAQual
    {
        /// <summary>
        /// Rebuilt by each write method and kept until it is passed to ExecuteSql. Its order is the
        /// table change, then the Event row, then the EventLog row.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// Text stored in the Event row. Each write method sets it from its key before building the
        /// Event command.
        /// </summary>
        private string eventname = "";
       

        public QCSSAQual()
        {
             eventname = "";
        }

        private static string Esc(string value)
        {
            // Doubles single quotes so a value can sit inside a SQL string literal, e.g. O'B
            // becomes O''B. Null stays null.
            return value == null ? null : value.Replace("'", "''");
        }
        
        //ثبت اطلاعات
        public bool Insert(string OnlineUser, string Id , string LabCode , string Date , string SSA , string FormType)
        {
            try
            {
                // Id.ToString() throws on a null Id, and the catch below turns that into false.
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO QCSSAQual (QCSSAQual_Id,QCSSAQual_LabCode,QCSSAQual_Date,QCSSAQual_SSA,QCSSAQual_FormType) VALUES (" +
                "'" + Esc(Id) + "'," +
                "N'" + Esc(LabCode) + "'," +
                "N'" + Esc(Date) + "'," +
                "N'" + Esc(SSA) + "'," +
                "N'" + Esc(FormType) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                "       (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                "VALUES        " +
                "(0,0,'QCSSAQual',' Where (QCSSAQual_Id=''" + Esc(Esc(Id)) + "'' and QCSSAQual_LabCode=N''" + Esc(Esc(LabCode)) + "'')'" + ",'i')");

                // The returned bool is passed straight through. An exception while building the
                // commands gives false instead.
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }

        }
        // ویرایش اطلاعات
        public bool Update(string OnlineUser, string Id , string LabCode , string Date , string SSA , string FormType , string Id2 , string LabCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                // Id2 and LabCode2 select the existing row, while Id and LabCode may give that row
                // a new key.
                command[0] = new SqlCommand("UPDATE QCSSAQual" +
                 " SET QCSSAQual_Id='" + Esc(Id) + "',QCSSAQual_LabCode=N'" + Esc(LabCode) + "',QCSSAQual_Date=N'" + Esc(Date) + "',QCSSAQual_SSA=N'" + Esc(SSA) + "',QCSSAQual_FormType=N'" + Esc(FormType) + "' Where (QCSSAQual_Id='" + Esc(Id2) + "' and QCSSAQual_LabCode=N'" + Esc(LabCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                "       (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                "VALUES        " +
                "(0,0,'QCSSAQual',' Where (QCSSAQual_Id=''" + Esc(Esc(Id2)) + "'' and QCSSAQual_LabCode=N''" + Esc(Esc(LabCode2)) + "'')'" + ",'u')");

                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }

        }
        // حذف اطلاعات
        public bool Delete(string OnlineUser, string Id2 , string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];
                // Removes only the row whose Id and LabCode both match. The log entry below uses
                // the same key with type d.
                command[0] = new SqlCommand("DELETE  FROM QCSSAQual Where (QCSSAQual_Id='" + Esc(Id2) + "' and QCSSAQual_LabCode=N'" + Esc(LabCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES " +
                "       (N'" + Esc(eventname) + "', N'" + Esc(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) " +
                "VALUES        " +
                "(0,0,'QCSSAQual',' Where (QCSSAQual_Id=''" + Esc(Esc(Id2)) + "'' and QCSSAQual_LabCode=N''" + Esc(Esc(LabCode2)) + "'')'" + ",'d')");

                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }


        }
        // گزارش گیری همه اطلاعات
        public DataSet GetAllList(string OnlineUser , string FormType)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                // Returns only rows with a matching form type. An exception gives null.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSSAQual Where (QCSSAQual_FormType='" + Esc(FormType) + "')");
                
            }
            catch
            {
                return null;
            }


        }
        /// <summary>
        /// Unfiltered read across all form types, used by GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSSAQual");

            }
            catch
            {
                return null;
            }


        }
        // گزارش گیری یک اطلاعات
        public DataSet GetKhastList(string OnlineUser , string Id2 , string LabCode2)
        {
            try
            {                
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();
                // Exact match on both key parts, so a caller gets zero or more rows in the first
                // table.
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSSAQual Where (QCSSAQual_Id='" + Esc(Id2) + "' and QCSSAQual_LabCode=N'" + Esc(LabCode2) + "')");
            }
            catch
            {
                return null;
            }


        }
        private DataSet GetKhastList(string Id2 , string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCSSAQual Where (QCSSAQual_Id='" + Esc(Id2) + "' and QCSSAQual_LabCode=N'" + Esc(LabCode2) + "')");
            }
            catch
            {
                return null;
            }


        }
        // برای بدست اوردن کد بعدی
        public string GetNextCode()
        {
            // Finds the largest value in the first column of every row and returns one more. For
            // example, ids 3, 7, 5 give 8, and an empty table gives 0. A non-numeric value makes
            // Convert throw, and nothing here catches it.
            DataSet ds = GetAllList();
            Int64 num = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= num)
                {
                    num = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return num.ToString();
        }
        // بدست اوردن حقیقت یا عدم حقیقت وجود یک اطلاعات
     public bool IsQCSSAQual( string Id2 , string LabCode2)
        {
            try
            {
                // True only for exactly one matching row. No rows, several rows, or any exception,
                // including a null result, give false.
                if (GetKhastList(Id2 , LabCode2).Tables[0].Rows.Count == 1)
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

    }//End Class
}//End NameSpace

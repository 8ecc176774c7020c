/*
 * Stores QC records (Id, LabCode, Date, InsCode, Form) in the QCCentrifiug table and keeps their
 * value rows in QCCentrifiugValue in line with them. Every write builds three SQL commands and
 * passes them together to DLSQLC.DLSQLC.ExecuteSql: the change itself, an Event row with the event
 * text and user, and an EventLog row that stores the record's key as a WHERE clause with 'i', 'u'
 * or 'd'. Insert and Update run between DLSQLC's BeginTransaction and EndTransaction calls. They
 * then replace the child value rows by deleting every row stored under the record and inserting
 * the rows passed in. Lookups return DataSets, and GetNextCode proposes the next numeric Id.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BLQCCentrifiug
{
    public class QCCentrifiug
    {
        /// <summary>
        /// Command batch for the current write; each write method replaces it with a new
        /// three-element array before filling it.
        /// </summary>
        private SqlCommand[] command;

        /// <summary>
        /// Text for the Event row; each write method sets it before building command[1], because
        /// that command copies the text when it is built.
        /// </summary>
        private string eventname = "";

        public QCCentrifiug()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles every single quote so a value can sit inside a T-SQL string literal, e.g. O'Neil
        /// becomes O''Neil; null stays null, and C# concatenates null as an empty string.
        /// </summary>
        private static string Sql(string s)
        {
            return s == null ? null : s.Replace("'", "''");
        }

        /// <summary>
        /// Each entry of value is a '|'-separated row: field 0 is the value Id, then Type, Value1,
        /// Value2, Bias and Status. Returns false at the first failed step or on any exception,
        /// otherwise the result of EndTransaction.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string LabCode, string Date, string InsCode, string QCForm, string[] value)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id;
                command = new SqlCommand[3];
                QCCentrifiugValue qcb = new QCCentrifiugValue();
                if ((DLSQLC.DLSQLC.BeginTransaction()))
                {
                    command[0] = new SqlCommand("INSERT INTO QCCentrifiug (QCCentrifiug_Id,QCCentrifiug_LabCode,QCCentrifiug_Date,QCCentrifiug_InsCode,QCCentrifiug_Form) VALUES ('" + Sql(Id) + "','" + Sql(LabCode) + "',N'" + Sql(Date) + "',N'" + Sql(InsCode) + "',N'" + Sql(QCForm) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Sql(eventname) + "', N'" + Sql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The key is escaped twice because it sits two literals deep: Id A'B becomes
                    // A''''B in the SQL text, the outer literal stores A''B, and the stored clause
                    // reads QCCentrifiug_Id='A''B', which is itself valid SQL.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiug','Where (QCCentrifiug_Id=''" + Sql(Sql(Id)) + "'' and QCCentrifiug_LabCode=''" + Sql(Sql(LabCode)) + "'')','i')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Removes every value row stored under this LabCode and Id first, so only the
                    // rows passed in value remain under the record afterwards.
                    if (!qcb.Delete(OnlineUser, LabCode, Id))
                    {
                        return false;
                    }
                    for (int i = 0; i < value.Length; i++)
                    {
                        // Example: "3|Speed|1500|1490|0.6|OK" becomes Insert(OnlineUser, "3", Id,
                        // LabCode, "Speed", "1500", "1490", "0.6", "OK"), with the record's Id as
                        // the value's QCBId.
                        string[] row = value[i].Split(new char[]{'|'});
                        // Rows whose Value1 is empty are skipped. A row with fewer than six fields
                        // throws IndexOutOfRangeException, which the catch turns into false.
                        if ((row[2] != "")&&(!qcb.Insert(OnlineUser, row[0], Id, LabCode, row[1], row[2], row[3], row[4], row[5])))
                        {
                            return false;
                        }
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
        /// Id2 and LabCode2 find the existing record; Id and LabCode are its new key. Value rows
        /// are deleted under the old key and reinserted under the new one, so a key change carries
        /// the values with it.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string LabCode, string Date, string InsCode, string QCForm, string[] value, string Id2, string LabCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id;
                command = new SqlCommand[3];
                QCCentrifiugValue qcb = new QCCentrifiugValue();
                if ((DLSQLC.DLSQLC.BeginTransaction()))
                {
                    command[0] = new SqlCommand("UPDATE QCCentrifiug SET QCCentrifiug_Id='" + Sql(Id) + "',QCCentrifiug_LabCode='" + Sql(LabCode) + "',QCCentrifiug_Date=N'" + Sql(Date) + "',QCCentrifiug_InsCode=N'" + Sql(InsCode) + "',QCCentrifiug_Form=N'" + Sql(QCForm) + "' Where (QCCentrifiug_Id='" + Sql(Id2) + "' and QCCentrifiug_LabCode='" + Sql(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Sql(eventname) + "', N'" + Sql(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The log key uses the old key Id2/LabCode2, the one the UPDATE matched on.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiug','Where (QCCentrifiug_Id=''" + Sql(Sql(Id2)) + "'' and QCCentrifiug_LabCode=''" + Sql(Sql(LabCode2)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    if (!qcb.Delete(OnlineUser, LabCode2, Id2))
                    {
                        return false;
                    }
                    for (int i = 0; i < value.Length; i++)
                    {
                        string[] row = value[i].Split(new char[]{'|'});
                        if ((row[2] != "")&&(!qcb.Insert(OnlineUser, row[0], Id, LabCode, row[1], row[2], row[3], row[4], row[5])))
                        {
                            return false;
                        }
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
        /// Deletes only the record row; value rows are not touched here, and no
        /// BeginTransaction/EndTransaction pair is used.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2;
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM QCCentrifiug Where (QCCentrifiug_Id='" + Sql(Id2) + "' and QCCentrifiug_LabCode='" + Sql(LabCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Sql(eventname) + "', N'" + Sql(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCCentrifiug','Where (QCCentrifiug_Id=''" + Sql(Sql(Id2)) + "'' and QCCentrifiug_LabCode=''" + Sql(Sql(LabCode2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the InsCode of the row with the highest Id for this LabCode and Form. It returns
        /// "" when no row matches, because Rows[0] then throws, or when the query fails.
        /// </summary>
        public string GetOldIns(string LabCode,string Form)
        {
            try
            {
              return   DLSQLC.DLSQLC.sqlselect("SELECT top(1)QCCentrifiug_InsCode FROM QCCentrifiug Where (QCCentrifiug_LabCode='"+ Sql(LabCode) + "' and QCCentrifiug_Form='"+ Sql(Form) + "') order by QCCentrifiug_Id desc").Tables[0].Rows[0]["QCCentrifiug_InsCode"].ToString();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Reads the VQCCentrifiug view filtered by Form; returns null on any exception.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string QcForm)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQCCentrifiug where QCCentrifiug_Form=N'" + Sql(QcForm) + "'");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unfiltered read of the whole table, used only by GetNextCode.
        /// </summary>
        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiug");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the rows that match both Id2 and LabCode2; null on any exception.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string Id2, string LabCode2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2;
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiug Where (QCCentrifiug_Id='" + Sql(Id2) + "' and QCCentrifiug_LabCode='" + Sql(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same query without a user argument; IsQCCentrifiug relies on it.
        /// </summary>
        private DataSet GetKhastList(string Id2, string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCCentrifiug Where (QCCentrifiug_Id='" + Sql(Id2) + "' and QCCentrifiug_LabCode='" + Sql(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one more than the largest value in the first column. Example: values 4, 9, 7
        /// give 5, then 10, then stay at 10, so the result is "10". An empty table gives "0". There
        /// is no try block, so a non-numeric value or a null DataSet throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            long nextcode = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >=  nextcode)
                {
                    nextcode = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return nextcode.ToString();
        }

        /// <summary>
        /// True only when exactly one row matches; zero rows, several rows or an exception give
        /// false.
        /// </summary>
        public bool IsQCCentrifiug(string Id2, string LabCode2)
        {
            try
            {
                if (GetKhastList(Id2,LabCode2).Tables[0].Rows.Count == 1)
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

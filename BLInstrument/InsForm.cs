/*
 * Manages InsForm rows, each tying a code and lab code to a form name, form code and language.
 * Insert, Update and Delete send DLSQLC.ExecuteSql three commands. These are the fully
 * parameterized data statement, an Event row with the user and the local short date and time, and
 * an EventLog row marked 'i', 'u' or 'd'. That row's key is a WHERE clause on InsForm_Code alone.
 * Reads other than GetAllListByLanguage filter by code only or not at all, so they span every lab.
 * GetNextCode and IsInsForm build on the private read overloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using DLSQLC;
using System.Data.OleDb;

namespace BLInstrument
{
    public class InsForm
    {
        /// <summary>
        /// Each write method replaces this with a new three-element array in the order data
        /// statement, Event row, EventLog row.
        /// </summary>
        private SqlCommand[] command;
        private string eventname = "";

        public InsForm()
        {
            eventname = "";
        }
        #region *** manipulate ***


        public bool Insert(string OnlineUser,
            string Code,
            string LabCode,
            string FormName,
            string FormCode,string Language)
        {
            try
            {
                // Code.ToString() throws for a null code, so that call returns false through the
                // catch before any SQL is built.
                eventname = "اضافه شدن  به کد :" + Code.ToString();

                command = new SqlCommand[3];

                command[0] = new SqlCommand("INSERT INTO InsForm (InsForm_Code,InsForm_LabCode,InsForm_FormName,InsForm_FormCode,InsForm_Language) VALUES (@Code,@LabCode,@FormName,@FormCode,@Language)");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@LabCode", LabCode ?? "");
                command[0].Parameters.AddWithValue("@FormName", FormName ?? "");
                command[0].Parameters.AddWithValue("@FormCode", FormCode ?? "");
                command[0].Parameters.AddWithValue("@Language", Language ?? "");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'InsForm',@Key,'i')");
                // The logged key selects by code only, so the lab code given to Insert does not
                // appear in the EventLog row.
                command[2].Parameters.AddWithValue("@Key", "WHERE        (InsForm_Code = N'" + (Code ?? "").Replace("'", "''") + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Finds the row by old code Code2 within LabCode. LabCode is also written back, so the
        /// row's lab stays the same.
        /// </summary>
        public bool Update(string OnlineUser,
            string Code,
            string LabCode,
            string FormName,
            string FormCode,string Language,
            string Code2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Code.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE InsForm SET InsForm_Code=@Code,InsForm_LabCode=@LabCode,InsForm_FormName=@FormName,InsForm_FormCode=@FormCode,InsForm_Language=@Language Where (InsForm_Code=@Code2 and InsForm_LabCode=@LabCode)");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@LabCode", LabCode ?? "");
                command[0].Parameters.AddWithValue("@FormName", FormName ?? "");
                command[0].Parameters.AddWithValue("@FormCode", FormCode ?? "");
                command[0].Parameters.AddWithValue("@Language", Language ?? "");
                command[0].Parameters.AddWithValue("@Code2", Code2 ?? "");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                // The letter is 'u' even when the code changes, and the key names the new code.
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'InsForm',@Key,'u')");
                command[2].Parameters.AddWithValue("@Key", "WHERE        (InsForm_Code = N'" + (Code ?? "").Replace("'", "''") + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Deletes the row matching code and lab; the 'd' log key names only the code.
        /// </summary>
        public bool Delete(string OnlineUser,
            string Code,
            string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + Code.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM InsForm Where (InsForm_Code=@Code and InsForm_LabCode=@LabCode)");
                command[0].Parameters.AddWithValue("@Code", Code ?? "");
                command[0].Parameters.AddWithValue("@LabCode", LabCode ?? "");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'InsForm',@Key,'d')");
                command[2].Parameters.AddWithValue("@Key", "WHERE        (InsForm_Code = N'" + (Code ?? "").Replace("'", "''") + "')");

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region *** get ***

        /// <summary>
        /// Returns every InsForm row of every lab and language. OnlineUser does not reach the
        /// query.
        /// </summary>
        public DataSet GetAllList( string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsForm");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Filters by language only, across all labs; returns null if the query throws.
        /// </summary>
        public DataSet GetAllListByLanguage(string OnlineUser,string Language)
        {
            try
            {
                eventname = "گزارش گیری کل از :";

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsForm where InsForm_Language=@Language",
                    new List<SqlParameter> { new SqlParameter("@Language", Language ?? "") });
            }
            catch
            {
                return null;
            }
        }

        private DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsForm");
            }
            catch
            {
                return null;
            }
        }

        public DataSet GetKhastList(string OnlineUser,
            string Code)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code.ToString();

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsForm Where (InsForm_Code=@Code)",
                    new List<SqlParameter> { new SqlParameter("@Code", Code ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns InsForm_FormCode from the first row with this code. It returns null when no such
        /// row exists, the code is null or the query fails, because Rows[0] and Code.ToString()
        /// throw into the catch.
        /// </summary>
        public string GetInsFormCode(string OnlineUser, string Code)
            {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code.ToString();

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsForm Where (InsForm_Code=@Code )",
                    new List<SqlParameter> { new SqlParameter("@Code", Code ?? "") }).Tables[0].Rows[0]["InsForm_FormCode"].ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up by code only, across all labs; IsInsForm reads it.
        /// </summary>
        private DataSet GetKhastList(string Code)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM InsForm Where (InsForm_Code=@Code)",
                    new List<SqlParameter> { new SqlParameter("@Code", Code ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one more than the largest first-column value over all InsForm rows of every lab,
        /// or "0" for an empty table. For example, values 1, 2, 9 give "10". A null dataset or a
        /// non-integer value throws to the caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet DS = GetAllList();
            Int64 code = 0;
            for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) >=
                    code)
                    code = Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return code.ToString();
        }
        /// <summary>
        /// True only when exactly one row carries this code in any lab. The same code in two labs
        /// gives false, as does a failed query.
        /// </summary>
        public bool IsInsForm(string Code)
        {
            try
            {
                if (GetKhastList(Code).Tables[0].Rows.Count == 1)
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

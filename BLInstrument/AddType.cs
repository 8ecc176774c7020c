/*
 * Manages SabtType rows keyed by a code plus a lab code. Insert, Update and Delete each build
 * three SqlCommand objects and pass them together to DLSQLC.ExecuteSql. The first is the data
 * statement, the second an Event row with the user, the event text and the local short date and
 * time, and the third an EventLog row holding the data statement's own SQL text. Reads go through
 * DLSQLC.sqlselect with parameters. Private overloads without the user argument feed GetNextCode
 * and IsAddType. Every public method except GetNextCode catches exceptions and turns them into
 * false or null.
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
    public class AddType
    {
        /// <summary>
        /// Replaced by a new three-element array in each of Insert, Update and Delete. The order is
        /// always data statement, then Event row, then EventLog row.
        /// </summary>
        private SqlCommand[] command;
        /// <summary>
        /// Event text for the current write. Each method sets it before the Event row that reads it
        /// is built.
        /// </summary>
        private string eventname = "";

        public AddType()
        {
            eventname = "";
        }
        #region *** manipulate ***


        /// <summary>
        /// Returns whatever DLSQLC.ExecuteSql reports for the three-command batch, or false if
        /// building or running the batch throws.
        /// </summary>
        public bool Insert(string OnlineUser,
            string Code,
            string LabCode,
            string Name)
        {
            try
            {
                // Code.ToString() throws when Code is null, so a null code lands in the catch and
                // returns false before any SQL is built.
                eventname = "اضافه شدن  به کد :" + Code.ToString();

                command = new SqlCommand[3];

                // Values are inlined as N'...' literals with each single quote doubled, so a name
                // O'Neil becomes N'O''Neil'. This literal text is also what the EventLog row
                // stores.
                command[0] = new SqlCommand("INSERT INTO SabtType (SabtType_Code,SabtType_LabCode,SabtType_Name) VALUES (N'" + (Code ?? "").Replace("'", "''") + "',N'" + (LabCode ?? "").Replace("'", "''") + "',N'" + (Name ?? "").Replace("'", "''") + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                // Date and time are stored as strings in the current culture's short formats, not
                // as date values.
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName) VALUES        (@com,0,0,'Personel')");
                // The EventLog row keeps the full SQL text of command[0], with its values already
                // inlined, rather than a key to the row.
                command[2].Parameters.AddWithValue("com", command[0].CommandText);

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        public bool Update(string OnlineUser,
            string Code,
            string LabCode,
            string Name,
            string Code2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Code.ToString();

                command = new SqlCommand[3];
                // The row is found by the old code Code2 within LabCode. LabCode is both the
                // filter and the value written, so this update can change the code and name but
                // cannot move a row to another lab.
                command[0] = new SqlCommand("UPDATE SabtType SET SabtType_Code=N'" + (Code ?? "").Replace("'", "''") + "',SabtType_LabCode=N'" + (LabCode ?? "").Replace("'", "''") + "',SabtType_Name=N'" + (Name ?? "").Replace("'", "''") + "' Where (SabtType_Code=N'" + (Code2 ?? "").Replace("'", "''") + "' and SabtType_LabCode=N'" + (LabCode ?? "").Replace("'", "''") + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName) VALUES        (@com,0,0,'Personel')");
                command[2].Parameters.AddWithValue("com", command[0].CommandText);

                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        public bool Delete(string OnlineUser,
            string Code,
            string LabCode)
        {
            try
            {
                eventname = "حذف  به کد:" + Code.ToString();

                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM SabtType Where (SabtType_Code=N'" + (Code ?? "").Replace("'", "''") + "' and SabtType_LabCode=N'" + (LabCode ?? "").Replace("'", "''") + "')");

                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@Name, @User, @Date, @Time)");
                command[1].Parameters.AddWithValue("@Name", eventname);
                command[1].Parameters.AddWithValue("@User", OnlineUser ?? "");
                command[1].Parameters.AddWithValue("@Date", DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@Time", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventCommand,EventType,EventStatus,EventTableName) VALUES        (@com,0,0,'Personel')");
                command[2].Parameters.AddWithValue("com", command[0].CommandText);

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
        /// Returns every SabtType row of one lab, or null if the query throws. OnlineUser does not
        /// reach the query.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string LabCode)
        {
            try
            {
                eventname = "گزارش گیری کل از :";

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SabtType where  SabtType_LabCode=@LabCode",
                    new List<SqlParameter> { new SqlParameter("@LabCode", LabCode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same query as the public overload, without the user argument; GetNextCode reads it.
        /// </summary>
        private DataSet GetAllList(string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SabtType where  SabtType_LabCode=@LabCode",
                    new List<SqlParameter> { new SqlParameter("@LabCode", LabCode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        public DataSet GetKhastList(string OnlineUser,
            string Code,
            string LabCode)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code.ToString();

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SabtType Where (SabtType_Code=@Code and SabtType_LabCode=@LabCode)",
                    new List<SqlParameter> { new SqlParameter("@Code", Code ?? ""), new SqlParameter("@LabCode", LabCode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        private DataSet GetKhastList(string Code, string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM SabtType Where (SabtType_Code=@Code and SabtType_LabCode=@LabCode)",
                    new List<SqlParameter> { new SqlParameter("@Code", Code ?? ""), new SqlParameter("@LabCode", LabCode ?? "") });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one more than the largest value in the first column of this lab's rows, or "0"
        /// when the lab has none. Nothing here catches errors: a null dataset or a non-integer
        /// first column raises an exception to the caller.
        /// </summary>
        public string GetNextCode(string LabCode)
        {

            DataSet DS = GetAllList(LabCode);
            Int64 code = 0;
            // Example: first-column values 3, 7, 5 move code from 0 to 4, then to 8. Since 5 is
            // below 8, the result stays "8".
            for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) >=
                    code)
                    code = Convert.ToInt64(DS.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return code.ToString();
        }
        /// <summary>
        /// True only when exactly one row matches Code and LabCode. No row, several rows, or a
        /// failed query (the null dataset is dereferenced and caught) all give false.
        /// </summary>
        public bool IsAddType(string Code, string LabCode)
        {
            try
            {
                if (GetKhastList(Code, LabCode).Tables[0].Rows.Count == 1)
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

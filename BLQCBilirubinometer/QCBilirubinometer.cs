/*
 * Stores bilirubinometer quality-control records in SQL Server through the static DLSQLC helper,
 * which has three classes: header rows (QCBilirubinometer), their reading rows
 * (QCBilirubinometerValue), and a per-lab bias setting (QCBilirubinometerSetting). Each write
 * sends an array of commands to DLSQLC.ExecuteSql: the table change, a row in Event naming the
 * user and time, and a row in EventLog holding a WHERE-clause string that points back at the
 * affected row. Header Insert and Update run inside DLSQLC's BeginTransaction/EndTransaction and,
 * after writing the header, replace every reading row under it. Readings arrive as pipe-separated
 * strings. Most failures are caught and turned into false, null or an empty string rather than
 * thrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using DLSQLC;
namespace BLQCBilirubinometer
{
    /// <summary>
    /// Keeps one header row per (Id, LabCode) pair; the pair is the key in every WHERE clause and
    /// EventLog entry it writes.
    /// </summary>
    public class QCBilirubinometer
    {
        #region Var
        /// <summary>
        /// Event text for the next Event row; each write method sets it before building its
        /// commands.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Rebuilt by every write method, so a call overwrites whatever the previous call on this
        /// instance left here.
        /// </summary>
        SqlCommand[] command;
        #endregion
        public QCBilirubinometer()
        {
            eventname = "";
        }
        /// <summary>
        /// Escapes a value for a single-quoted SQL literal by doubling its quotes and turns null
        /// into an empty string, e.g. a'b becomes a''b; used wherever text is concatenated into SQL
        /// rather than passed as a parameter.
        /// </summary>
        private static string Literal(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        #region Methods
        #region Insert
        /// <summary>
        /// Each string in value must hold at least five '|'-separated fields: value Id, ReadAuto,
        /// ReadBili, Bias, Status, e.g. "1|12.4|12.1|0.3|OK"; fewer fields throw
        /// IndexOutOfRangeException, which the catch turns into false.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string LabCode, string Date, string InsCode, string[] value)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];
                BLQCBilirubinometer.QCBilirubinometerValue QCBV = new BLQCBilirubinometer.QCBilirubinometerValue();
                // When BeginTransaction returns false the whole block is skipped and the method
                // returns whatever EndTransaction reports.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new SqlCommand("INSERT INTO QCBilirubinometer (QCBilirubinometer_Id,QCBilirubinometer_LabCode,QCBilirubinometer_Date,QCBilirubinometer_InsCode) VALUES (@Id,@LabCode,@Date,@InsCode)");
                    command[0].Parameters.AddWithValue("@Id", Id);
                    command[0].Parameters.AddWithValue("@LabCode", LabCode);
                    command[0].Parameters.AddWithValue("@Date", Date);
                    command[0].Parameters.AddWithValue("@InsCode", InsCode);
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                    command[1].Parameters.AddWithValue("@EventName", eventname);
                    command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                    command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                    command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                    // The 'i' marks an insert; the key string is the text of a WHERE clause on the
                    // new Id and LabCode, with quotes doubled by Literal so an Id like a'b stays
                    // one literal.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometer',@EventColumnKey,'i')");
                    command[2].Parameters.AddWithValue("@EventColumnKey", "Where (QCBilirubinometer_Id='" + Literal(Id) + "' and QCBilirubinometer_LabCode='" + Literal(LabCode) + "')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Clears every reading already stored under this LabCode and header Id (the
                    // three-argument Delete) before the new set goes in, so the readings end up
                    // exactly those in value.
                    if (!QCBV.Delete(OnlineUser,LabCode, Id))
                    { return false; }
                    for (int i = 0; i < value.Length; i++)
                    {
                        // Readings are inserted one by one with the header's Id and LabCode as
                        // their parent key; the first failure stops the loop and returns false.
                        string[] QCBVal = value[i].Split('|');
                        if (!QCBV.Insert(OnlineUser,QCBVal[0],Id, LabCode, QCBVal[1], QCBVal[2], QCBVal[3], QCBVal[4]))
                        { return false; }
                    }

                }

                // Reached only when every step above succeeded.
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region Update
        /// <summary>
        /// Id2 and LabCode2 are the current key and Id and LabCode the new one, so the row can be
        /// re-keyed; readings are moved to the new key by deleting under the old one and
        /// re-inserting.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string LabCode, string Date, string InsCode, string[] value, string Id2, string LabCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];
                BLQCBilirubinometer.QCBilirubinometerValue QCBV = new BLQCBilirubinometer.QCBilirubinometerValue();
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // Matches on the old key and may overwrite both key columns with the new
                    // values.
                    command[0] = new SqlCommand("UPDATE QCBilirubinometer SET QCBilirubinometer_Id=@Id,QCBilirubinometer_LabCode=@LabCode,QCBilirubinometer_Date=@Date,QCBilirubinometer_InsCode=@InsCode Where (QCBilirubinometer_Id=@Id2 and QCBilirubinometer_LabCode=@LabCode2)");
                    command[0].Parameters.AddWithValue("@Id", Id);
                    command[0].Parameters.AddWithValue("@LabCode", LabCode);
                    command[0].Parameters.AddWithValue("@Date", Date);
                    command[0].Parameters.AddWithValue("@InsCode", InsCode);
                    command[0].Parameters.AddWithValue("@Id2", Id2);
                    command[0].Parameters.AddWithValue("@LabCode2", LabCode2);
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                    command[1].Parameters.AddWithValue("@EventName", eventname);
                    command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                    command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                    command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometer',@EventColumnKey,'u')");
                    // The 'u' entry records the old key, not the new one.
                    command[2].Parameters.AddWithValue("@EventColumnKey", "Where (QCBilirubinometer_Id='" + Literal(Id2) + "' and QCBilirubinometer_LabCode='" + Literal(LabCode2) + "')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Deletes readings by the old key; passing the new key here would leave the
                    // old readings behind after a key change.
                    if (!QCBV.Delete(OnlineUser,LabCode2, Id2))
                    { return false; }
                    for (int i = 0; i < value.Length; i++)
                    {
                        string[] QCBVal = value[i].Split('|');
                        // Re-inserts readings under the new Id and LabCode, in the same five-field
                        // format as Insert.
                        if (!QCBV.Insert(OnlineUser,QCBVal[0],Id, LabCode, QCBVal[1], QCBVal[2], QCBVal[3], QCBVal[4]))
                        { return false; }
                    }

                }

                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region Delete
        /// <summary>
        /// Removes only the header row, with its Event and EventLog rows, in one ExecuteSql call
        /// and without BeginTransaction; reading rows under this key are not touched here.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("DELETE  FROM QCBilirubinometer Where (QCBilirubinometer_Id=@Id2 and QCBilirubinometer_LabCode=@LabCode2)");
                command[0].Parameters.AddWithValue("@Id2", Id2);
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometer',@EventColumnKey,'d')");
                command[2].Parameters.AddWithValue("@EventColumnKey", "Where (QCBilirubinometer_Id='" + Literal(Id2) + "' and QCBilirubinometer_LabCode='" + Literal(LabCode2) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region Show
        /// <summary>
        /// Reads the VQCBilirubinometer view rather than the table; eventname is set but no Event
        /// row is written.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {
                eventname = "گزارش گیری کل از :";

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM VQCBilirubinometer");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private table read used by GetNextCode; returns null if the select throws.
        /// </summary>
        DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometer");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns every header row with this Id and LabCode; an empty table means no match.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string Id2, string LabCode2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Id2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometer Where (QCBilirubinometer_Id='" + Literal(Id2) + "' and QCBilirubinometer_LabCode='" + Literal(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private overload without a user, used by IsQCBilirubinometer.
        /// </summary>
        DataSet GetKhastList(string Id2, string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometer Where (QCBilirubinometer_Id='" + Literal(Id2) + "' and QCBilirubinometer_LabCode='" + Literal(LabCode2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the InsCode of the row with the highest Id for this lab, or "" when the lab has
        /// no rows, because Rows[0] then throws and the catch returns the empty string.
        /// </summary>
        public string GetOldIns(string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT top(1)QCBilirubinometer_InsCode FROM QCBilirubinometer Where (QCBilirubinometer_LabCode='" + Literal(LabCode) + "') order by QCBilirubinometer_Id desc").Tables[0].Rows[0]["QCBilirubinometer_InsCode"].ToString();
            }
            catch
            {
                return "";
            }
        }
        #endregion
        #region Code
        /// <summary>
        /// Returns one more than the largest value in the first column of the table, or "0" for an
        /// empty table; e.g. ids 3, 7, 5 give 4, then 8, then stay at 8, so "8". It has no
        /// try/catch: a non-numeric or empty id, or a null DataSet from GetAllList, throws to the
        /// caller.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            Int64 temp = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                // Because temp starts at 0, negative ids never pass this test, so a table holding
                // only negative ids also yields "0".
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= temp)
                {
                    temp = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return temp.ToString();
        }
        #endregion
        #region Is
        /// <summary>
        /// True only when exactly one row matches; zero rows, several rows, or a null DataSet
        /// (caught as an exception) all give false.
        /// </summary>
        public bool IsQCBilirubinometer(string Id2, string LabCode2)
        {
            try
            {
                if (GetKhastList(Id2, LabCode2).Tables[0].Rows.Count == 1)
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
        #endregion

    }

    /// <summary>
    /// Holds the reading rows of a header, keyed by (Id, LabCode, QCBId), where QCBId is the parent
    /// header's Id; QCBilirubinometer calls Insert and the per-header Delete from inside its
    /// transaction.
    /// </summary>
    public class QCBilirubinometerValue
    {
        #region Var
        string eventname = "";
        SqlCommand[] command;
        #endregion
        public QCBilirubinometerValue()
        {
            eventname = "";
        }
        private static string Literal(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        #region Methods
        #region Insert
        /// <summary>
        /// Writes one reading plus its Event and EventLog rows in a single ExecuteSql call; it
        /// opens no transaction of its own, so when called from QCBilirubinometer it runs inside
        /// that class's transaction.
        /// </summary>
        public bool Insert(string OnlineUser, string Id, string QCBId, string LabCode, string ReadAuto, string ReadBili, string Bias, string Status)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Id.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("INSERT INTO QCBilirubinometerValue (QCBilirubinometerValue_Id,QCBilirubinometerValue_QCBId,QCBilirubinometerValue_LabCode,QCBilirubinometerValue_ReadAuto,QCBilirubinometerValue_ReadBili,QCBilirubinometerValue_Bias,QCBilirubinometerValue_Status) VALUES (@Id,@QCBId,@LabCode,@ReadAuto,@ReadBili,@Bias,@Status)");
                command[0].Parameters.AddWithValue("@Id", Id);
                command[0].Parameters.AddWithValue("@QCBId", QCBId);
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                command[0].Parameters.AddWithValue("@ReadAuto", ReadAuto);
                command[0].Parameters.AddWithValue("@ReadBili", ReadBili);
                command[0].Parameters.AddWithValue("@Bias", Bias);
                command[0].Parameters.AddWithValue("@Status", Status);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometerValue',@EventColumnKey,'i')");
                // The logged key holds all three key columns so the EventLog entry names exactly
                // this reading.
                command[2].Parameters.AddWithValue("@EventColumnKey", "Where (QCBilirubinometerValue_Id='" + Literal(Id) + "' and QCBilirubinometerValue_LabCode='" + Literal(LabCode) + "' and QCBilirubinometerValue_QCBId='" + Literal(QCBId) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region Update
        /// <summary>
        /// Id2, LabCode2 and QCBId2 locate the row; Id, QCBId and LabCode may move it to a new key,
        /// while EventLog records the old one.
        /// </summary>
        public bool Update(string OnlineUser, string Id, string QCBId, string LabCode, string ReadAuto, string ReadBili, string Bias, string Status, string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Id.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("UPDATE QCBilirubinometerValue SET QCBilirubinometerValue_Id=@Id,QCBilirubinometerValue_QCBId=@QCBId,QCBilirubinometerValue_LabCode=@LabCode,QCBilirubinometerValue_ReadAuto=@ReadAuto,QCBilirubinometerValue_ReadBili=@ReadBili,QCBilirubinometerValue_Bias=@Bias,QCBilirubinometerValue_Status=@Status Where (QCBilirubinometerValue_Id=@Id2 and QCBilirubinometerValue_LabCode=@LabCode2 and QCBilirubinometerValue_QCBId=@QCBId2)");
                command[0].Parameters.AddWithValue("@Id", Id);
                command[0].Parameters.AddWithValue("@QCBId", QCBId);
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                command[0].Parameters.AddWithValue("@ReadAuto", ReadAuto);
                command[0].Parameters.AddWithValue("@ReadBili", ReadBili);
                command[0].Parameters.AddWithValue("@Bias", Bias);
                command[0].Parameters.AddWithValue("@Status", Status);
                command[0].Parameters.AddWithValue("@Id2", Id2);
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2);
                command[0].Parameters.AddWithValue("@QCBId2", QCBId2);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometerValue',@EventColumnKey,'u')");
                command[2].Parameters.AddWithValue("@EventColumnKey", "Where (QCBilirubinometerValue_Id='" + Literal(Id2) + "' and QCBilirubinometerValue_LabCode='" + Literal(LabCode2) + "' and QCBilirubinometerValue_QCBId='" + Literal(QCBId2) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region Delete
        /// <summary>
        /// Removes one reading by its full three-part key.
        /// </summary>
        public bool Delete(string OnlineUser, string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                eventname = "حذف  به کد:" + Id2.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("DELETE  FROM QCBilirubinometerValue Where (QCBilirubinometerValue_Id=@Id2 and QCBilirubinometerValue_LabCode=@LabCode2 and QCBilirubinometerValue_QCBId=@QCBId2)");
                command[0].Parameters.AddWithValue("@Id2", Id2);
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2);
                command[0].Parameters.AddWithValue("@QCBId2", QCBId2);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometerValue',@EventColumnKey,'d')");
                command[2].Parameters.AddWithValue("@EventColumnKey", "Where (QCBilirubinometerValue_Id='" + Literal(Id2) + "' and QCBilirubinometerValue_LabCode='" + Literal(LabCode2) + "' and QCBilirubinometerValue_QCBId='" + Literal(QCBId2) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes every reading of one header (all Ids under this LabCode and QCBId); the EventLog
        /// key therefore names only those two columns, and eventname carries QCBId2 because no
        /// single reading Id applies.
        /// </summary>
        public bool Delete(string OnlineUser, string LabCode2, string QCBId2)
        {
            try
            {
                eventname = "حذف  به کد:" + QCBId2.ToString();
                command = new SqlCommand[3];

                command[0] = new SqlCommand("DELETE  FROM QCBilirubinometerValue Where (QCBilirubinometerValue_LabCode=@LabCode2 and QCBilirubinometerValue_QCBId=@QCBId2)");
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2);
                command[0].Parameters.AddWithValue("@QCBId2", QCBId2);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometerValue',@EventColumnKey,'d')");
                command[2].Parameters.AddWithValue("@EventColumnKey", "Where (QCBilirubinometerValue_LabCode='" + Literal(LabCode2) + "' and QCBilirubinometerValue_QCBId='" + Literal(QCBId2) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region Show
        /// <summary>
        /// The user argument is not used; the result matches the private overload.
        /// </summary>
        public DataSet GetAllList(string OnlineUser)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometerValue");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private read of every reading, used by GetNextCode.
        /// </summary>
        DataSet GetAllList()
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometerValue");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Three-argument lookup on the full key; used by IsQCBilirubinometerValue.
        /// </summary>
        public DataSet GetKhastList(string Id2, string LabCode2, string QCBId2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometerValue Where (QCBilirubinometerValue_Id='" + Literal(Id2) + "' and QCBilirubinometerValue_LabCode='" + Literal(LabCode2) + "' and QCBilirubinometerValue_QCBId='" + Literal(QCBId2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns all readings of one header; note the argument order (QCBId first, then LabCode),
        /// unlike the three-argument Delete which takes LabCode first.
        /// </summary>
        public DataSet GetKhastList(string QCBId2, string LabCode2)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometerValue Where (QCBilirubinometerValue_LabCode='" + Literal(LabCode2) + "' and QCBilirubinometerValue_QCBId='" + Literal(QCBId2) + "')");
            }
            catch
            {
                return null;
            }
        }
        #endregion
        #region Code
        /// <summary>
        /// Computes the maximum first-column value plus one over all readings of all headers, not
        /// per header; an empty table gives "0", and bad ids or a null DataSet throw.
        /// </summary>
        public string GetNextCode()
        {
            DataSet ds = GetAllList();
            Int64 temp = 0;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) >= temp)
                {
                    temp = Convert.ToInt64(ds.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return temp.ToString();
        }
        #endregion
        #region Is
        /// <summary>
        /// True only for exactly one row under the full key; anything else, including a failed
        /// query, gives false.
        /// </summary>
        public bool IsQCBilirubinometerValue(string Id2, string LabCode2, string QCBId2)
        {
            try
            {
                if (GetKhastList(Id2, LabCode2,QCBId2).Tables[0].Rows.Count == 1)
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
        #endregion

    }

    /// <summary>
    /// Keeps one bias row per lab; reads and updates first repair a lab that does not have exactly
    /// one row by deleting its rows and inserting a default bias of "5".
    /// </summary>
    public class QCBilirubinometerSetting
    {
        #region Var
        string eventname = "";
        SqlCommand[] command;
        #endregion
        public QCBilirubinometerSetting()
        {
            eventname = "";
        }
        private static string Literal(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        #region Methods
        #region Insert
        /// <summary>
        /// Does not set eventname, so the Event row carries whatever the field last held: "" on a
        /// fresh instance, or the text set by Update or GetAllList when they call this during
        /// repair.
        /// </summary>
        public bool Insert(string OnlineUser, string LabCode, string Bias)
        {
            try
            {
                command = new SqlCommand[3];

                command[0] = new SqlCommand("INSERT INTO QCBilirubinometerSetting (QCBilirubinometerSetting_LabCode,QCBilirubinometerSetting_Bias) VALUES (@LabCode,@Bias)");
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                command[0].Parameters.AddWithValue("@Bias", Bias);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometerSetting',@EventColumnKey,'i')");
                // Unlike the other tables, the logged key uses an N'' Unicode literal and a
                // lowercase where.
                command[2].Parameters.AddWithValue("@EventColumnKey", "where QCBilirubinometerSetting_LabCode=N'" + Literal(LabCode) + "'");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region Update
        /// <summary>
        /// If the lab does not have exactly one row (none or duplicates), its rows are deleted and
        /// a default row with bias "5" is inserted, so the UPDATE below always hits exactly one
        /// row; e.g. two rows for lab 10 become one row with bias "5", then Bias is written into
        /// it.
        /// </summary>
        public bool Update(string OnlineUser, string LabCode, string Bias)
        {
            try
            {
                eventname = "ویرایش  تنظیمات QCBilirubinometer";
                if (!IsQCBilirubinometerSetting(LabCode))
                {
                    if (!Delete(LabCode))
                    {
                        return false;
                    }
                    // This Insert and the Delete above both replace the shared command field,
                    // which is why the update's array is built only after them.
                    if (!Insert(OnlineUser, LabCode, "5"))
                    {
                        return false;
                    }
                }
                command = new SqlCommand[3];

                command[0] = new SqlCommand("UPDATE QCBilirubinometerSetting SET QCBilirubinometerSetting_Bias=@Bias where QCBilirubinometerSetting_LabCode=@LabCode");
                command[0].Parameters.AddWithValue("@Bias", Bias);
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                command[1].Parameters.AddWithValue("@EventName", eventname);
                command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'QCBilirubinometerSetting',@EventColumnKey,'u')");
                command[2].Parameters.AddWithValue("@EventColumnKey", "where QCBilirubinometerSetting_LabCode=N'" + Literal(LabCode) + "'");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region Delete
        /// <summary>
        /// Removes the settings of every lab in a single command, writing no Event or EventLog row;
        /// eventname is set but not used here.
        /// </summary>
        public bool Delete()
        {
            try
            {
                eventname = "حذف  تنظیمات QCBilirubinometer";
                command = new SqlCommand[1];

                command[0] = new SqlCommand("DELETE  FROM QCBilirubinometerSetting");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Removes all rows of one lab without logging; used only by the repair step in Update and
        /// GetAllList.
        /// </summary>
        private bool Delete(string LabCode)
        {
            try
            {
                eventname = "حذف  تنظیمات QCBilirubinometer";
                command = new SqlCommand[1];

                command[0] = new SqlCommand("DELETE  FROM QCBilirubinometerSetting where QCBilirubinometerSetting_LabCode=@LabCode");
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        #region Show
        /// <summary>
        /// Runs the same one-row repair as Update before reading, so a lab seen for the first time
        /// comes back with a fresh row at bias "5"; a failed repair returns null.
        /// </summary>
        public DataSet GetAllList(string OnlineUser, string LabCode)
        {
            try
            {
                if (!IsQCBilirubinometerSetting(LabCode))
                {
                    if (!Delete(LabCode))
                    {
                        return null;
                    }
                    if (!Insert(OnlineUser, LabCode, "5"))
                    {
                        return null;
                    }
                }
                // Set after the repair, so a repair Insert logs the previous eventname value, not
                // this one.
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometerSetting where QCBilirubinometerSetting_LabCode=N'" + Literal(LabCode) + "'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Private read with no repair, so IsQCBilirubinometerSetting sees the real row count.
        /// </summary>
        DataSet GetAllList(string LabCode)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM QCBilirubinometerSetting where QCBilirubinometerSetting_LabCode=N'" + Literal(LabCode) + "'");
            }
            catch
            {
                return null;
            }
        }
        #endregion
        #region Is
        /// <summary>
        /// True only when the lab has exactly one settings row; Update and GetAllList treat false
        /// as a signal to rebuild the lab's row.
        /// </summary>
        public bool IsQCBilirubinometerSetting(string LabCode)
        {
            try
            {
                if (GetAllList(LabCode).Tables[0].Rows.Count == 1)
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
        #endregion

    }
}

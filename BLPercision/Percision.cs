/*
 * Stores precision records for a lab: one header row in Percision keyed by code and lab code, plus
 * numbered value rows in PercisionValue under the same key. Every write method builds its SQL text
 * by joining values passed through Escape, and sends it to DLSQLC.DLSQLC.ExecuteSql together with
 * an Event row and an EventLog row whose column key holds the matching where clause. Insert and
 * Update call BeginTransaction and EndTransaction around their work. They chain DeleteValue,
 * InsertValue and Delete, so a header change rewrites its whole value list. The read methods
 * return DataSets from DLSQLC.DLSQLC.sqlselect, or null when anything in them throws.
 */
using System;
using System.Data.SqlClient;
namespace BLPercision
{
    public class Percision 
    {
        /// <summary>
        /// Each write method replaces this with a new command batch. The nested calls from Insert
        /// and Update overwrite it only after the outer batch has been executed, and no method
        /// reads it again after calling another.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Each write method rebuilds this from a fixed prefix plus the code. The nested calls
        /// replace it too, so after Insert or Update it holds the text of the last inner call.
        /// </summary>
        string eventname = "";
//سازنده کلاس
        public Percision()
        {
            eventname = "";
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a single-quoted SQL literal; for
        /// example a'b becomes a''b. Null comes back as null, and joining null into the SQL text
        /// adds nothing, which leaves an empty literal.
        /// </summary>
        private static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Adds the header row, then replaces the value rows. DeleteValue first clears any rows
        /// already stored under this code and lab code. Each element of tvalue is then inserted
        /// with its array index as id, so {"3.1","3.4"} gives ids "0" and "1". Any step that
        /// returns false makes this return false at once. A null Code or tvalue throws, and the
        /// catch turns that into false.
        /// </summary>
        public bool Insert(string OnlineUser, string Code, string LabCode, string Date, string User, string Status, string Test, string Error, String[] tvalue)
        {
            try
            {
                eventname ="اضافه شدن  به کد :"+Code.ToString();
                command = new SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new SqlCommand("INSERT INTO Percision (Percision_Code,Percision_LabCode,Percision_Date,Percision_User,Percision_Status,Percision_Test,Percision_Error) VALUES ('" + Escape(Code) + "','" + Escape(LabCode) + "',N'" + Escape(Date) + "',N'" + Escape(User) + "',N'" + Escape(Status) + "',N'" + Escape(Test) + "',N'" + Escape(Error) + "')");
                    // The date and time are written as short strings in the format of the current
                    // culture.
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    // The where clause is itself stored inside a string literal, so each key is
                    // escaped twice. A code a'b becomes a''''b here, and the stored text reads
                    // Percision_Code='a''b', which is a valid literal again.
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Percision',' Where (Percision_Code=''" + Escape(Escape(Code)) + "'' and Percision_LabCode=''" + Escape(Escape(LabCode)) + "'')','i')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // The arguments go in as user, lab code, code, which is the order of
                    // DeleteValue's signature and not Insert's own.
                    if (!DeleteValue(OnlineUser, LabCode, Code))
                    {
                        return false;
                    }
                    // Ids restart at 0 on every call, and the delete above keeps them from mixing
                    // with the ids of an earlier list.
                    for (int i = 0; i < tvalue.Length; i++)
                    {
                        if (!InsertValue(OnlineUser ,i.ToString(), Code, LabCode, tvalue[i]))
                        {
                            return false;
                        }
                    }
                }
                return (DLSQLC.DLSQLC.EndTransaction());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites the header found under the old key Code2 and LabCode2 with the new values,
        /// which may include a new key. It then clears and reinserts the value rows under the new
        /// key, just as Insert does. When either part of the key changed, any header and value rows
        /// still stored under the old key are removed afterwards. For example, moving code 5 to 6
        /// in the same lab deletes the values left under 5.
        /// </summary>
        public bool Update(string OnlineUser, string Code, string LabCode, string Date, string User, string Status, string Test, string Error, String[] tvalue,string Code2,string LabCode2)
        {
            try
            {
                eventname ="ویرایش  به کد:"+Code.ToString();
                command = new SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new SqlCommand("UPDATE Percision SET Percision_Code='" + Escape(Code) + "',Percision_LabCode='" + Escape(LabCode) + "',Percision_Date=N'" + Escape(Date) + "',Percision_User=N'" + Escape(User) + "',Percision_Status=N'" + Escape(Status) + "',Percision_Test=N'" + Escape(Test) + "',Percision_Error=N'" + Escape(Error) + "' Where (Percision_Code='" + Escape(Code2) + "' and Percision_LabCode='" + Escape(LabCode2) + "')");
                    command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Percision',' Where (Percision_Code=''" + Escape(Escape(Code)) + "'' and Percision_LabCode=''" + Escape(Escape(LabCode)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    if (!DeleteValue(OnlineUser, LabCode, Code))
                    {
                        return false;
                    }
                    for (int i = 0; i < tvalue.Length; i++)
                    {
                        if (!InsertValue(OnlineUser, i.ToString(), Code, LabCode, tvalue[i]))
                        {
                            return false;
                        }
                    }
                    // Without this check the cleanup would delete the rows just written under an
                    // unchanged key.
                    if (Code != Code2 || LabCode != LabCode2)
                    {
                        if (!Delete(OnlineUser, Code2, LabCode2))
                        {
                            return false;
                        }
                        if (!DeleteValue(OnlineUser, LabCode2, Code2))
                        {
                            return false;
                        }
                    }
                }
                return (DLSQLC.DLSQLC.EndTransaction());
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Marks the header as deleted without removing it: DeleteDescribtion gets a fixed text
        /// followed by the user name. Value rows are left as they are. The method makes no
        /// transaction calls, and its EventLog entry carries 'u', the same letter Update writes.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string Code2, string LabCode2)
        {
            try
            {
                eventname ="حذف  به کد:"+Code2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE Percision SET DeleteDescribtion = N'حذف شده توسط " + Escape(OnlineUser) + "' Where (Percision_Code='" + Escape(Code2) + "' and Percision_LabCode='" + Escape(LabCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Percision',' Where (Percision_Code=''" + Escape(Escape(Code2)) + "'' and Percision_LabCode=''" + Escape(Escape(LabCode2)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes only the header row for the key; DeleteValue removes the value rows, as Update
        /// does after calling this. The EventLog entry carries 'd'.
        /// </summary>
        public bool Delete(string OnlineUser, string Code2, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Code2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM Percision Where (Percision_Code='" + Escape(Code2) + "' and Percision_LabCode='" + Escape(LabCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Percision',' Where (Percision_Code=''" + Escape(Escape(Code2)) + "'' and Percision_LabCode=''" + Escape(Escape(LabCode2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Adds one value row. Its EventLog where clause names all three key columns, so each row
        /// is logged on its own. When called directly it makes no transaction calls; Insert and
        /// Update call it between their BeginTransaction and EndTransaction.
        /// </summary>
        public bool InsertValue(string OnlineUser,string id, string PercisionCode, string LabCode, string Value)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + PercisionCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("INSERT INTO PercisionValue (PercisionValue_id,PercisionValue_PercisionCode,PercisionValue_LabCode,PercisionValue_Value) VALUES ('" + Escape(id) + "','" + Escape(PercisionCode) + "','" + Escape(LabCode) + "','" + Escape(Value) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'PercisionValue','where PercisionValue_PercisionCode=''" + Escape(Escape(PercisionCode)) + "'' and PercisionValue_LabCode=N''" + Escape(Escape(LabCode)) + "'' and PercisionValue_id=N''" + Escape(Escape(id)) + "''','i')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Moves the value row found by the old triple to a new id, code, lab code and value. The
        /// old-key parameters arrive as id2, LabCode2, PercisionCode2, an order that differs from
        /// the new ones.
        /// </summary>
        public bool UpdateValue(string OnlineUser,string id, string PercisionCode, string LabCode, string Value,string id2, string LabCode2, string PercisionCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + PercisionCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE PercisionValue SET PercisionValue_id='" + Escape(id) + "',PercisionValue_PercisionCode='" + Escape(PercisionCode) + "',PercisionValue_LabCode='" + Escape(LabCode) + "',PercisionValue_Value='" + Escape(Value) + "' Where (PercisionValue_id='" + Escape(id2) + "' and PercisionValue_LabCode='" + Escape(LabCode2) + "' and PercisionValue_PercisionCode='" + Escape(PercisionCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'PercisionValue','where PercisionValue_PercisionCode=''" + Escape(Escape(PercisionCode)) + "'' and PercisionValue_LabCode=N''" + Escape(Escape(LabCode)) + "'' and PercisionValue_id=N''" + Escape(Escape(id)) + "''','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes every value row of one code and lab code in a single statement, whatever their
        /// ids, which is why the logged where clause has no id condition. A key with no value rows
        /// still sends the Event and EventLog inserts.
        /// </summary>
        public bool DeleteValue(string OnlineUser ,string LabCode2, string PercisionCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + PercisionCode2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("DELETE  FROM PercisionValue Where (PercisionValue_LabCode='" + Escape(LabCode2) + "' and PercisionValue_PercisionCode='" + Escape(PercisionCode2) + "')");
                command[1] = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Escape(eventname) + "', N'" + Escape(OnlineUser) + "', N'" + DateTime.Now.ToShortDateString() + "','" + DateTime.Now.ToShortTimeString() + "')");
                command[2] = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'PercisionValue','where PercisionValue_PercisionCode=''" + Escape(Escape(PercisionCode2)) + "'' and PercisionValue_LabCode=N''" + Escape(Escape(LabCode2)) + "''','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Where is appended unchanged between the view name and the ordering, so it must be empty
        /// or a complete clause that begins with WHERE. Rows are sorted by Percision_Date
        /// descending.
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser,string Where)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return (DLSQLC.DLSQLC.sqlselect("SELECT * FROM VPercision "+Where+"   order by Percision_Date desc"));                
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads the value rows of one record from the VPercisionValue view; code, Laboratory_Code
        /// and Percision_Date must all match.
        /// </summary>
        public System.Data.DataSet GetAllListValue(string OnlineUser,string TBRcode,string LabCode,string Date)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return (DLSQLC.DLSQLC.sqlselect("SELECT * FROM VPercisionValue where PercisionValue_PercisionCode='"+Escape(TBRcode)+"' and Laboratory_Code=N'"+Escape(LabCode)+"' and Percision_Date=N'"+Escape(Date)+"' "));                
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Returns at most one header row for the lab: the one that sorts first by Percision_Code
        /// descending. GetNextCode reads it.
        /// </summary>
        private System.Data.DataSet GetAllListNext(string LabCode)
        {
            try
            {
                return (DLSQLC.DLSQLC.sqlselect("SELECT top(1)*  FROM Percision  where Percision_LabCode='" + Escape(LabCode) + "'  order by Percision_Code desc"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches the lab on the view's Laboratory_Code; the private overload below queries the
        /// Percision table and its Percision_LabCode column.
        /// </summary>
        public System.Data.DataSet GetKhastList(string OnlineUser,string Code2, string LabCode2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code2.ToString();
                return (DLSQLC.DLSQLC.sqlselect("SELECT * FROM VPercision Where (Percision_Code='" + Escape(Code2) + "' and Laboratory_Code='" + Escape(LabCode2) + "' )"));
            }
            catch
            {
                return null;
            }
        }
        private System.Data.DataSet GetKhastList( string Code2, string LabCode2)
        {
            try
            {
                return (DLSQLC.DLSQLC.sqlselect("SELECT * FROM Percision Where (Percision_Code='" + Escape(Code2) + "' and Percision_LabCode='" + Escape(LabCode2) + "' )"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Searches across all labs and codes for the single row with the highest
        /// PercisionValue_id.
        /// </summary>
        private System.Data.DataSet PercisionValueGetAllListNext()
        {
            try
            {
                return (DLSQLC.DLSQLC.sqlselect("SELECT top(1)* FROM PercisionValue order by PercisionValue_id desc"));
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns one more than the first column of that row, or "0" when the table is empty; a
        /// top row holding 41 gives "42". The loop sees at most one row, and a negative value fails
        /// the &gt;= test and leaves "0". This method has no catch, so a non-numeric value or a
        /// null DataSet throws to the caller.
        /// </summary>
        public  string PercisionValueGetNextCode()
        {
            System.Data.DataSet t =PercisionValueGetAllListNext ();
            long Code = 0;
            for (int i = 0; i < t.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(t.Tables[0].Rows[i][0].ToString()) >= Code)
                {
                    Code =Convert.ToInt64(t.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return (Code.ToString());
        }
        /// <summary>
        /// Applies the same rule per lab: the first column of the lab's top header row plus one, or
        /// "0" when the lab has no rows yet. A top value of 7 gives "8".
        /// </summary>
        public string GetNextCode(string LabCode)
        {
            System.Data.DataSet t = GetAllListNext(LabCode );
            long Code = 0;
            for (int i = 0; i < t.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(t.Tables[0].Rows[i][0].ToString()) >= Code)
                {
                    Code = Convert.ToInt64(t.Tables[0].Rows[i][0].ToString()) + 1;
                }
            }
            return (Code.ToString());
        }
       
        /// <summary>
        /// Returns true only when exactly one header row has this code and lab code. No rows,
        /// duplicate rows, or a null DataSet (whose Tables access throws into the catch) all give
        /// false.
        /// </summary>
        public bool IsPercision(string Code2, string LabCode2)
        {
            try
            {
                if (GetKhastList( Code2, LabCode2).Tables[0].Rows.Count == 1)
                {
                    return (true);
                }
                return (false);
            }
            catch
            {
                return (false);
            }

        }
    }
}

/*
 * Manages work groups and their member rows in a SQL Server database through the static DLSQLC
 * helper, and reads them back as DataSets or single values. Each write method builds a
 * three-command batch: the data change, an Event row with the user and the current date and time,
 * and an EventLog row. The EventLog row holds the table name, a WHERE text that identifies the
 * touched row, and a command index letter ('i', 'u' or 'd'). Group-level writes run between
 * BeginTransaction and EndTransaction, and Insert, the six-argument Update and Delete then call
 * the member methods, which reuse the shared command and eventname fields. Most public methods
 * catch their own exceptions and report failure as false, null or an empty string; GetNextCode
 * does not.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DLSQLC;

namespace BlWorkGroup
{
    public class WorkGroup
    {
        /// <summary>
        /// Each write method builds this array again before use, and a nested call such as
        /// DeleteWGPersonel replaces it. Insert, Update and Delete never read it again after such a
        /// call.
        /// </summary>
        private System.Data.SqlClient.SqlCommand[] command;

        /// <summary>
        /// Text for the Event row. Each write method sets it first, and the member methods it calls
        /// overwrite it with their own text.
        /// </summary>
        private String eventname = "";


        public WorkGroup()
        {

            eventname = "";
            
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a SQL string literal, and returns null
        /// unchanged. Example: O'Neil becomes O''Neil.
        /// </summary>
        private static string Q(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Inserts the group header, then replaces its member rows. Each wgpersonel entry has the
        /// form Pcode|Semat. An entry without '|' makes wgp[1] throw, and the catch turns that into
        /// false. A false from any step returns at once, before EndTransaction is reached.
        /// </summary>
        public bool Insert(string OnlineUser, string Code, string LabCode, string Name, string[] wgpersonel)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + Code.ToString();
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command = new System.Data.SqlClient.SqlCommand[3];
                    command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO workgroup (WG_Code,WG_LabCode,WG_Name) VALUES (@Code,@LabCode,@Name)");
                    command[0].Parameters.AddWithValue("@Code", Code);
                    command[0].Parameters.AddWithValue("@LabCode", LabCode);
                    command[0].Parameters.AddWithValue("@Name", Name);

                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                    command[1].Parameters.AddWithValue("@EventName", eventname);
                    command[1].Parameters.AddWithValue("@EventUser", OnlineUser);
                    command[1].Parameters.AddWithValue("@EventDate", System.DateTime.Now.ToShortDateString());
                    command[1].Parameters.AddWithValue("@EventTime", System.DateTime.Now.ToShortTimeString());
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'workgroup',@ColumnKey,'i')");
                    // The key text is passed as a parameter, so one Q pass is enough. Code O'Neil
                    // is stored as Where (WG_Code=N'O''Neil' and ...), which is valid SQL when
                    // read back as a WHERE clause.
                    command[2].Parameters.AddWithValue("@ColumnKey", "Where (WG_Code=N'" + Q(Code) + "' and WG_LabCode='" + Q(LabCode) + "')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Clears the member rows already stored under this code and lab, so the list
                    // below replaces the old members rather than adding to them.
                    if (!DeleteWGPersonel(OnlineUser, LabCode, Code))
                    {
                        return false;
                    }
                    // An empty wgpersonel array leaves the group with no member rows.
                    for (int i = 0; i < wgpersonel.Length; i++)
                    {
                        string[] wgp = wgpersonel[i].Split('|');
                        if (!InsertWGPersonel(OnlineUser, Code, wgp[0], LabCode, wgp[1]))
                        {
                            return false;
                        }
                    }
                }
                if (DLSQLC.DLSQLC.EndTransaction()) { return true; }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the header found by the old code Code2 and the lab, then rewrites the member
        /// rows under the new Code. LabCode is both the new value and part of the match, so a group
        /// stays in its lab.
        /// </summary>
        public bool Update(string OnlineUser, string Code, string LabCode, string Name, string[] wgpersonel, string Code2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Code.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("UPDATE workgroup SET WG_Code=@Code,WG_LabCode=@LabCode,WG_Name=@Name Where (WG_Code=@Code2 and WG_LabCode=@LabCode)");
                    command[0].Parameters.AddWithValue("@Code", Code);
                    command[0].Parameters.AddWithValue("@LabCode", LabCode);
                    command[0].Parameters.AddWithValue("@Name", Name);
                    command[0].Parameters.AddWithValue("@Code2", Code2);

                    // The Event row is built as literal text. Q escapes the event name and the
                    // user name.
                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" + Q(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    // Q is applied twice because the key text sits inside a literal and itself
                    // contains quoted literals. Example: Code2 O'Neil becomes O''''Neil here, so
                    // the stored text reads WG_Code=N'O''Neil', the same form Insert stores.
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'workgroup','Where (WG_Code=N''" + Q(Q(Code2)) + "'' and WG_LabCode=''" + Q(Q(LabCode)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    // Clears the member rows filed under the new Code before the list is written
                    // again.
                    if (!DeleteWGPersonel(OnlineUser, LabCode, Code))
                    {
                        return false;
                    }
                    for (int i = 0; i < wgpersonel.Length; i++)
                    {
                        string[] wgp = wgpersonel[i].Split('|');
                        if (!InsertWGPersonel(OnlineUser, Code, wgp[0], LabCode, wgp[1]))
                        {
                            return false;
                        }
                    }
                }
                if (DLSQLC.DLSQLC.EndTransaction()) { return true; }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same header update as the overload above, but member rows are left as they are.
        /// </summary>
        public bool Update(string OnlineUser, string Code, string LabCode, string Name, string Code2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + Code.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("UPDATE workgroup SET WG_Code=@Code,WG_LabCode=@LabCode,WG_Name=@Name Where (WG_Code=@Code2 and WG_LabCode=@LabCode)");
                    command[0].Parameters.AddWithValue("@Code", Code);
                    command[0].Parameters.AddWithValue("@LabCode", LabCode);
                    command[0].Parameters.AddWithValue("@Name", Name);
                    command[0].Parameters.AddWithValue("@Code2", Code2);

                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" + Q(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'workgroup','Where (WG_Code=N''" + Q(Q(Code2)) + "'' and WG_LabCode=''" + Q(Q(LabCode)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                }
                if (DLSQLC.DLSQLC.EndTransaction()) { return true; }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Soft delete: the row stays, and a note with the user's name is written into
        /// DeleteDescribtion. It is logged with index 'u' because the row is changed, not removed.
        /// Member rows are not touched.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string Code2, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Code2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("UPDATE workgroup SET DeleteDescribtion = @Desc Where (WG_Code=@Code2 and WG_LabCode=@LabCode2)");
                    command[0].Parameters.AddWithValue("@Desc", "حذف شده توسط " + OnlineUser);
                    command[0].Parameters.AddWithValue("@Code2", Code2);
                    command[0].Parameters.AddWithValue("@LabCode2", LabCode2);

                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" + Q(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'workgroup','Where (WG_Code=N''" + Q(Q(Code2)) + "'' and WG_LabCode=''" + Q(Q(LabCode2)) + "'')','u')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                }
                if (DLSQLC.DLSQLC.EndTransaction()) { return true; }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes the header row, then every member row of the group through the three-argument
        /// DeleteWGPersonel, inside one BeginTransaction/EndTransaction pair.
        /// </summary>
        public bool Delete(string OnlineUser, string Code2, string LabCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + Code2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM workgroup Where (WG_Code=@Code2 and WG_LabCode=@LabCode2)");
                    command[0].Parameters.AddWithValue("@Code2", Code2);
                    command[0].Parameters.AddWithValue("@LabCode2", LabCode2);

                    command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" + Q(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                    command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'workgroup','Where (WG_Code=N''" + Q(Q(Code2)) + "'' and WG_LabCode=''" + Q(Q(LabCode2)) + "'')','d')");
                    if (!DLSQLC.DLSQLC.ExecuteSql(command))
                    {
                        return false;
                    }
                    if (!DeleteWGPersonel(OnlineUser,LabCode2, Code2))
                    {
                        return false;
                    }
                }
                if (DLSQLC.DLSQLC.EndTransaction()) { return true; }
                return false;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Adds one member row. It opens no transaction of its own; Insert and Update call it
        /// between their BeginTransaction and EndTransaction.
        /// </summary>
        public bool InsertWGPersonel(string OnlineUser, string WGCode, string Pcode,string LabCode, string Semat)
        {
            try
            {
                eventname = "اضافه شدن  به کد :" + WGCode.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("INSERT INTO WGPersonel (WGPersonel_WGCode,WGPersonel_Pcode,WGPersonel_LabCode,WGPersonel_Semat) VALUES (@WGCode,@Pcode,@LabCode,@Semat)");
                command[0].Parameters.AddWithValue("@WGCode", WGCode);
                command[0].Parameters.AddWithValue("@Pcode", Pcode);
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                command[0].Parameters.AddWithValue("@Semat", Semat);

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" + Q(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                // The key names all three columns that identify a member row: lab, personnel code
                // and group code.
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'WGPersonel','Where (WGPersonel_LabCode=N''" + Q(Q(LabCode)) + "'' and WGPersonel_Pcode=''" + Q(Q(Pcode)) + "'' and WGPersonel_WGCode=''" + Q(Q(WGCode)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites one member row, found by its old lab, personnel and group codes (the arguments
        /// ending in 2). The log key records those old values.
        /// </summary>
        public bool UpdateWGPersonel(string OnlineUser, string WGCode, string Pcode, string LabCode, string Semat, string LabCode2, string Pcode2,string WGCode2)
        {
            try
            {
                eventname = "ویرایش  به کد:" + WGCode2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("UPDATE WGPersonel SET WGPersonel_WGCode=@WGCode,WGPersonel_Pcode=@Pcode,WGPersonel_LabCode=@LabCode,WGPersonel_Semat=@Semat Where (WGPersonel_LabCode=@LabCode2 and WGPersonel_Pcode=@Pcode2 and WGPersonel_WGCode=@WGCode2)");
                command[0].Parameters.AddWithValue("@WGCode", WGCode);
                command[0].Parameters.AddWithValue("@Pcode", Pcode);
                command[0].Parameters.AddWithValue("@LabCode", LabCode);
                command[0].Parameters.AddWithValue("@Semat", Semat);
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2);
                command[0].Parameters.AddWithValue("@Pcode2", Pcode2);
                command[0].Parameters.AddWithValue("@WGCode2", WGCode2);

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" + Q(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'WGPersonel','Where (WGPersonel_LabCode=N''" + Q(Q(LabCode2)) + "'' and WGPersonel_Pcode=''" + Q(Q(Pcode2)) + "'' and WGPersonel_WGCode=''" + Q(Q(WGCode2)) + "'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Removes one member row matched by all three old codes.
        /// </summary>
        public bool DeleteWGPersonel(string OnlineUser, string LabCode2, string Pcode2, string WGCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + WGCode2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM WGPersonel Where (WGPersonel_LabCode=@LabCode2 and WGPersonel_Pcode=@Pcode2 and WGPersonel_WGCode=@WGCode2)");
                command[0].Parameters.AddWithValue("@LabCode2", LabCode2);
                command[0].Parameters.AddWithValue("@Pcode2", Pcode2);
                command[0].Parameters.AddWithValue("@WGCode2", WGCode2);

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" + Q(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'WGPersonel','Where (WGPersonel_LabCode=N''" + Q(Q(LabCode2)) + "'' and WGPersonel_Pcode=''" + Q(Q(Pcode2)) + "'' and WGPersonel_WGCode=''" + Q(Q(WGCode2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Removes every member of one group in one lab. Insert and Update call it before writing a
        /// new list, and Delete calls it after removing the header.
        /// </summary>
        public bool DeleteWGPersonel(string OnlineUser, string LabCode2,  string WGCode2)
        {
            try
            {
                eventname = "حذف  به کد:" + WGCode2.ToString();
                command = new System.Data.SqlClient.SqlCommand[3];
                // Values go into the text through Q rather than as parameters, so this command
                // carries no parameters.
                command[0] = new System.Data.SqlClient.SqlCommand("DELETE  FROM WGPersonel Where (WGPersonel_LabCode='" + Q(LabCode2) + "' and WGPersonel_WGCode='" + Q(WGCode2) + "')");

                command[1] = new System.Data.SqlClient.SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (N'" + Q(eventname) + "', N'" + Q(OnlineUser) + "', N'" + System.DateTime.Now.ToShortDateString() + "','" + System.DateTime.Now.ToShortTimeString() + "')");
                command[2] = new System.Data.SqlClient.SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'WGPersonel','Where (WGPersonel_LabCode=N''" + Q(Q(LabCode2)) + "'' and WGPersonel_WGCode=''" + Q(Q(WGCode2)) + "'')','d')");
                return DLSQLC.DLSQLC.ExecuteSql(command);

            }
            catch
            {
                return false;
            }
        }




        /// <summary>
        /// where is appended as-is after the view name. It must be a complete clause starting with
        /// WHERE, or blank to return every row of workgroupR.
        /// </summary>
        public System.Data.DataSet GetAllList(string OnlineUser, string where)
        {
            try
            {
                eventname = "گزارش گیری کل از :";
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM workgroupR " + where + " ");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns at most one row: the lab's highest code. Ordering by length first makes numeric
        /// codes compare by value. Example: 10 sorts above 9, where text order alone would put 9
        /// first.
        /// </summary>
        private System.Data.DataSet GetAllListNext(string LabCode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("SELECT top(1)* FROM workgroup Where (WG_LabCode='" + LabCode + "') order by LEN(WG_Code) desc, WG_Code desc");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the header rows for one code in one lab. The values go into the literals as
        /// given.
        /// </summary>
        public System.Data.DataSet GetKhastList(string OnlineUser, string Code2, string LabCode2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Code2.ToString();
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM workgroup Where (WG_Code=N'" + Code2 + "' and WG_LabCode='" + LabCode2 + "' )");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the WG_Code of the first group with this exact name in the lab. With no match,
        /// Rows[0] throws and the result is an empty string.
        /// </summary>
        public string GetCodebyName(string name, string LabCode2)
        {
            try
            {
                
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM workgroup Where (WG_Name=N'" + name.Replace("'", "''") + "' and WG_LabCode='" + LabCode2.Replace("'", "''") + "' )").Tables[0].Rows[0]["WG_Code"].ToString();
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Same lookup as the public overload, without setting eventname. Isworkgroup uses it.
        /// </summary>
        private System.Data.DataSet GetKhastList(string Code2, string LabCode2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM workgroup Where (WG_Code=N'" + Code2 + "' and WG_LabCode='" + LabCode2 + "')");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the PersonelName of the first member whose Semat equals the fixed value in the
        /// query. It returns an empty string when no row matches or the query fails.
        /// </summary>
        public string GetWorkGroupBoss(string workGroup,string labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("select Personel_MeliCode, PersonelName from VWGPersonel where WG_Code=N'" + workGroup + "' and WGPersonel_Semat=N'مسئول بخش' and WG_Labcode=N'" + labcode + "'").Tables[0].Rows[0]["PersonelName"].ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Same as GetWorkGroupBoss with a different fixed Semat value. top(1) limits the result to
        /// one row.
        /// </summary>
        public string GetWorkGroupBossSurrogate(string workGroup, string labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("select top(1)Personel_MeliCode, PersonelName from VWGPersonel where WG_Code=N'" + workGroup + "' and WGPersonel_Semat=N'جانشین' and WG_Labcode=N'" + labcode + "'").Tables[0].Rows[0]["PersonelName"].ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// workGroupNameList goes into IN (...) unchanged, so the caller supplies quoted,
        /// comma-separated names, for example N'A',N'B'.
        /// </summary>
        public DataSet GetWorkGroupPlistByName(string workGroupNameList, string labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("select * from VWGPersonel where WG_Name in (" + workGroupNameList + ") and WG_Labcode=N'" + labcode + "'");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The list is wrapped in one pair of quotes, so it must be a single name or names already
        /// joined by ','. Returns the personel_meliCode value of each matching row. DataRow lookup
        /// by name falls back to a case-insensitive match, so the view's Personel_MeliCode column
        /// is found.
        /// </summary>
        public List<string> GetWorkGroupPersonelListByName(string workGroupNameList, string labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("select * from VWGPersonel where WG_Name in ('" + workGroupNameList + "') and WG_Labcode=N'" + labcode + "'").Tables[0].AsEnumerable().Select(row=> row["personel_meliCode"].ToString()).ToList();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns all view rows for the members of one group in one lab.
        /// </summary>
        public DataSet GetWorkGroupPlist(string workGroupCode, string labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("select * from VWGPersonel where WG_Code =N'" + workGroupCode + "' and WG_Labcode=N'" + labcode + "'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads only the personnel codes of one group's members, taken from the WGPersonel table
        /// rather than the view.
        /// </summary>
        public DataSet GetWorkGroupPersonelCodes(string workGroupCode, string labcode)
        {
            try
            {

                return DLSQLC.DLSQLC.sqlselect("select WGPersonel_Pcode from WGPersonel where WGPersonel_WGCode=N'"+workGroupCode+"' and WGPersonel_LabCode=N'"+labcode+"'");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the next free code for the lab: the highest existing code plus one. Example: a
        /// highest code of 10 gives 11, and a lab with no groups gives 0. There is no catch here,
        /// so a non-numeric code or a null DataSet throws to the caller.
        /// </summary>
        public string GetNextCode(string LabCode)
        {
            System.Data.DataSet dt = GetAllListNext(LabCode);
            Int64 nextCode = 0;
            // The loop runs at most once, because GetAllListNext uses top(1).
            for (int i = 0; i < dt.Tables[0].Rows.Count; i++)
            {
                if (Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) >= nextCode)
                    nextCode = Convert.ToInt64(dt.Tables[0].Rows[i][0].ToString()) + 1;
            }
            return nextCode.ToString();

        }

        /// <summary>
        /// Returns true only when exactly one header row matches. Zero rows, more than one row, or
        /// a failed query all give false.
        /// </summary>
        public bool Isworkgroup(string Code2, string LabCode2)
        {
            try
            {

                if (GetKhastList(Code2, LabCode2).Tables[0].Rows.Count == 1)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
    }
}

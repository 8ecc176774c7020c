/*
 * Manages user accounts and the login, password and per-user setting records tied to them, by
 * building SqlCommand batches and SQL queries that it passes to DLSQLC.DLSQLC. Insert, both Update
 * overloads, DeleteLogical and Delete fill the command field with three commands and submit them
 * in one ExecuteSql call: the UserAccount statement, an Event row from EventCommand and an
 * EventLog row from EventLogCommand. Insert, the full Update and Delete also run this batch and
 * the UserInRole role calls between BeginTransaction and EndTransaction. The static user field
 * holds whoever last passed Login. GetOnlineUser, ChangePassword, GetSetting, SaveSetting,
 * OpenLouk and GetRole key on it, so Login has to succeed before they are meaningful.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
namespace BLUser
{
    public class BLUser
    {
        /// <summary>
        /// Batch reused by the write methods; each call replaces it with a fresh three-slot array
        /// before filling it, so it only ever holds the latest call's commands.
        /// </summary>
        SqlCommand[] command = null;
        /// <summary>
        /// Event text for the current operation; write methods set it just before EventCommand
        /// reads it for the Event row.
        /// </summary>
        string eventname = "";
        /// <summary>
        /// Username from the last successful Login. It is shared by every instance because it is
        /// static, and it is empty until then.
        /// </summary>
        public static string user = "";
        /// <summary>
        /// Online user captured once in the constructor and not refreshed afterwards;
        /// ChangePassword records it as the Event user.
        /// </summary>
        string OUser = "";
        public BLUser()
        {
            eventname = "";
            OUser = GetOnlineUser();
        }
        /// <summary>
        /// Parameterised Event insert stamped with the current local date and time; a null name or
        /// user becomes an empty string. Internal, so UserGroup and UserGroupMember append the same
        /// audit row to their batches.
        /// </summary>
        internal static SqlCommand EventCommand(string eventName, string eventUser)
        {
            SqlCommand cmd = new SqlCommand("INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@eventname, @eventuser, @eventdate, @eventtime)");
            cmd.Parameters.AddWithValue("eventname", eventName ?? "");
            cmd.Parameters.AddWithValue("eventuser", eventUser ?? "");
            // Both stamps use the current culture's short patterns, so the stored text follows the
            // machine's regional settings.
            cmd.Parameters.AddWithValue("eventdate", DateTime.Now.ToShortDateString());
            cmd.Parameters.AddWithValue("eventtime", DateTime.Now.ToShortTimeString());
            return cmd;
        }
        /// <summary>
        /// EventLog row for a UserAccount change. EventColumnKey receives the text of a WHERE
        /// clause that picks the row by lab code and username, with quotes doubled by Q;
        /// EventCommandIndex receives the operation letter ('i', 'u' or 'd' below). Example:
        /// labCode 12 and username a'b give WHERE (User_LabCode='12' and User_Username='a''b').
        /// </summary>
        static SqlCommand EventLogCommand(string labCode, string username, string commandIndex)
        {
            SqlCommand cmd = new SqlCommand("INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        " +
            "(0,0,'UserAccount',@key,'" + commandIndex + "')");
            cmd.Parameters.AddWithValue("key", "WHERE        (User_LabCode='" + Q(labCode) + "' and User_Username='" + Q(username) + "')");
            return cmd;
        }
        /// <summary>
        /// Null becomes an empty string, so a missing argument is still sent as a value.
        /// </summary>
        static void AddParameter(SqlCommand cmd, string name, string value)
        {
            cmd.Parameters.AddWithValue(name, value ?? "");
        }
        /// <summary>
        /// Prepares text for a quoted SQL literal by doubling single quotes; null becomes empty.
        /// Example: it's becomes it''s.
        /// </summary>
        static string Q(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        /// <summary>
        /// Hashes nationalCode followed directly by mobile with SHA-256 over UTF-8. BitConverter
        /// renders the hash as dash-separated uppercase hex pairs; the dashes are removed and the
        /// first 16 hex digits (8 bytes) are kept. Because there is no separator, ("12","345") and
        /// ("123","45") hash the same string and give the same ID.
        /// </summary>
        public string GenerateUserID(string nationalCode, string mobile)
        {
            string inputString = nationalCode + mobile;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(inputString))).Replace("-", "").Substring(0, 16);
            }
        }
        /// <summary>
        /// Adds a user, or overwrites the row with the same lab code and username, then adds its
        /// roles. Only the part of each Role entry before the first '|' is passed on, e.g. "5|x"
        /// adds role 5. Any exception gives false.
        /// </summary>
        public bool Insert(string OnlineUser, string UserID, string Username, string LabCode, string Password, string WinPermision, string WebPermision, string MobPermision, string[] Role)
        {
            try
            {
                bool can = false;
                // The account and role writes happen only when BeginTransaction returns true;
                // either way the method ends with EndTransaction's result.
                if (DLSQLC.DLSQLC.BeginTransaction())
                {

                    // A null Username throws on ToString here, and the catch turns that into
                    // false.
                    eventname = "اضافه شدن  به کد :" + Username.ToString();
                    command = new SqlCommand[3];
                    // IsUserAccount is true only for exactly one matching row, so zero matches or
                    // a failed lookup both take the INSERT path.
                    if (!IsUserAccount(LabCode, Username))
                    {
                        command[0] = new SqlCommand("INSERT INTO UserAccount (User_Id,User_Username,User_LabCode,User_Password,User_WinPermision,User_WebPermision,User_MobPermision) " +
                       "VALUES (@id,@username,@labcode,@password,@win,@web,@mob)");

                    }
                    else
                    {
                        // On the overwrite path the WHERE uses the same @labcode and @username
                        // values being written, so only the other columns actually change.
                        command[0] = new SqlCommand("UPDATE UserAccount SET User_Id=@id,User_Username=@username,User_LabCode=@labcode,User_Password=@password,"
                        + "User_WinPermision=@win,User_WebPermision=@web,User_MobPermision=@mob Where (User_LabCode=@labcode and User_Username=@username)");

                    }
                    AddParameter(command[0], "id", UserID);
                    AddParameter(command[0], "username", Username);
                    AddParameter(command[0], "labcode", LabCode);
                    AddParameter(command[0], "password", Password);
                    AddParameter(command[0], "win", WinPermision);
                    AddParameter(command[0], "web", WebPermision);
                    AddParameter(command[0], "mob", MobPermision);
                    command[1] = EventCommand(eventname, OnlineUser);
                    command[2] = EventLogCommand(LabCode, Username, "i");
                    // Roles are touched only after the account batch reports success.
                    can = DLSQLC.DLSQLC.ExecuteSql(command);
                    if (!can)
                    {
                        return false;
                    }
                    // Unlike Update, no UserInRole.Delete runs before these inserts.
                    UserInRole u = new UserInRole();
                    // A null Role array throws here and ends in the catch; an empty array adds no
                    // roles.
                    for (int i = 0; i < Role.Length; i++)
                    {
                        string[] rolename = Role[i].Split('|');
                        can = u.Insert(OnlineUser, Username, LabCode, rolename[0]);
                        if (!can) { return false; }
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
        /// Locates the account by its previous identity (LabCode2, Username2), may rename it to
        /// LabCode and Username, and replaces its roles. The EventLog key uses the previous
        /// identity.
        /// </summary>
        public bool Update(string OnlineUser, string UserID, string Username, string LabCode, string Password, string WinPermision, string WebPermision, string MobPermision, string[] Role, string LabCode2, string Username2)
        {
            try
            {
                bool can = false;
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    eventname = "ویرایش  به کد:" + Username.ToString();
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("UPDATE UserAccount SET User_Id=@id,User_Username=@username,User_LabCode=@labcode,User_Password=@password,"
                    + "User_WinPermision=@win,User_WebPermision=@web,User_MobPermision=@mob Where (User_LabCode=@labcode2 and User_Username=@username2)");
                    AddParameter(command[0], "id", UserID);
                    AddParameter(command[0], "username", Username);
                    AddParameter(command[0], "labcode", LabCode);
                    AddParameter(command[0], "password", Password);
                    AddParameter(command[0], "win", WinPermision);
                    AddParameter(command[0], "web", WebPermision);
                    AddParameter(command[0], "mob", MobPermision);
                    AddParameter(command[0], "labcode2", LabCode2);
                    AddParameter(command[0], "username2", Username2);
                    command[1] = EventCommand(eventname, OnlineUser);

                    command[2] = EventLogCommand(LabCode2, Username2, "u");
                    // Only a username change triggers removal of roles under the old identity. !=
                    // is an ordinal, case-sensitive comparison, so a case-only change also counts.
                    if (Username != Username2)
                    {
                        new UserInRole().Delete(OnlineUser, LabCode2, Username2);
                    }
                    can = DLSQLC.DLSQLC.ExecuteSql(command);
                    if (!can)
                    {
                        return false;
                    }
                    UserInRole u = new UserInRole();
                    // Delete under the new identity runs before the inserts. This order lets the
                    // passed Role list replace the roles held under LabCode and Username.
                    can = u.Delete(OnlineUser, LabCode, Username);
                    if (!can) { return false; }
                    for (int i = 0; i < Role.Length; i++)
                    {
                        string[] rolename = Role[i].Split('|');
                        can = u.Insert(OnlineUser, Username, LabCode, rolename[0], true);
                        if (!can) { return false; }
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
        /// Moves an account whose lab code is literally '1000' to LabCode; any other lab code
        /// matches no row. Runs outside BeginTransaction, and the Event text is whatever eventname
        /// currently holds, which is empty on a fresh instance.
        /// </summary>
        public bool Update(string Username, string LabCode)
        {
            command = new SqlCommand[3];
            command[0] = new SqlCommand("UPDATE UserAccount SET User_LabCode=@labcode"
                + " Where (User_LabCode='1000' and User_Username=@username)");
            AddParameter(command[0], "labcode", LabCode);
            AddParameter(command[0], "username", Username);
            // The Event user here is the account being moved, not an online user.
            command[1] = EventCommand(eventname, Username);
            command[2] = EventLogCommand("1000", Username, "u");
            return DLSQLC.DLSQLC.ExecuteSql(command);
        }
        /// <summary>
        /// Marks the account instead of removing it. DeleteDescribtion gets a fixed prefix followed
        /// by OnlineUser, roles stay as they are, and EventLog records it as 'u'.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string LabCode2, string Username2)
        {
            try
            {
                eventname = "حذف  به کد:" + Username2.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand("UPDATE UserAccount SET DeleteDescribtion = @description "
                + "Where (User_LabCode=@labcode2 and User_Username=@username2)");
                AddParameter(command[0], "description", "حذف شده توسط " + OnlineUser);
                AddParameter(command[0], "labcode2", LabCode2);
                AddParameter(command[0], "username2", Username2);
                command[1] = EventCommand(eventname, OnlineUser);
                command[2] = EventLogCommand(LabCode2, Username2, "u");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes the account row, then its roles through UserInRole.Delete. The roles step runs
        /// only if the account batch succeeded.
        /// </summary>
        public bool Delete(string OnlineUser, string LabCode2, string Username2)
        {
            try
            {
                bool can = false;
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    eventname = "حذف  به کد:" + Username2.ToString();
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand("DELETE  FROM UserAccount Where (User_LabCode=@labcode2 and User_Username=@username2)");
                    AddParameter(command[0], "labcode2", LabCode2);
                    AddParameter(command[0], "username2", Username2);
                    command[1] = EventCommand(eventname, OnlineUser);
                    command[2] = EventLogCommand(LabCode2, Username2, "d");
                    can = DLSQLC.DLSQLC.ExecuteSql(command);
                    if (!can)
                    {
                        return false;
                    }
                    UserInRole u = new UserInRole();
                    can = u.Delete(OnlineUser, LabCode2, Username2);
                    if (!can) { return false; }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns VUser rows for the lab whose username appears as Person_MeliCode in Personel_R
        /// for the same lab with Personel_EmployEDate NULL, empty, '//' or '    /  /'. LabCode is
        /// placed into the query text as given.
        /// </summary>
        public DataSet GetAllList(string LabCode)
        {
            eventname = "گزارش گیری کل از لیست کاربران ";
            return DLSQLC.DLSQLC.sqlselect("select * from VUser where ((User_LabCode=N'" + LabCode + "') and (User_UserName in(select Person_MeliCode from Personel_R where " +
            "(Personel_EmployEDate in('//','    /  /','') OR (Personel_EmployEDate IS NULL)) and Laboratory_Code=N'" + LabCode + "'))) ");
        }
        /// <summary>
        /// UserList is spliced raw into IN(...), so the caller passes an already quoted,
        /// comma-separated list such as 'a','b'. An empty string yields IN(), which SQL Server
        /// rejects.
        /// </summary>
        public DataSet GetAllList(string LabCode, string UserList)
        {
            eventname = "گزارش گیری کل از لیست کاربران ";
            return DLSQLC.DLSQLC.sqlselect("select * from VUser where User_LabCode=N'" + LabCode + "' and User_Username in(" + UserList + ")");
        }
        /// <summary>
        /// Appends one line to event.dmc in the current working directory, creating the file if it
        /// is missing. The whole file is read and rewritten on each call, and every I/O error is
        /// swallowed.
        /// </summary>
        public static void addEvent(string Event)
        {
            try
            {
                if (!System.IO.File.Exists("event.dmc"))
                {
                    // File.Create returns an open stream; disposing it releases the file before
                    // ReadAllLines opens it.
                    System.IO.File.Create("event.dmc").Dispose();
                }
                string[] s = System.IO.File.ReadAllLines("event.dmc");
                string[] s1 = s;
                // Copies into an array one slot longer and puts Event last: 3 existing lines give
                // 4 elements with Event at index 3.
                s = new string[s.Length + 1];
                for (int i = 0; i < s1.Length; i++)
                {
                    s[i] = s1[i];
                }
                s[s.Length - 1] = Event;
                System.IO.File.WriteAllLines("event.dmc", s);
            }
            catch { }
        }
        /// <summary>
        /// A row must match username and password and have User_WinPermision 'True'. The first
        /// row's User_Username is then re-checked with culture-sensitive CompareTo. Only then is
        /// the static user set, which GetOnlineUser returns from then on.
        /// </summary>
        public bool Login(string username, string password)
        {
            eventname = "ورود به سیستم کاربری با نام کاربری :" + username;
            DataSet ds = DLSQLC.DLSQLC.sqlselect("select * from UserAccount WHERE (User_Username =N'" + Q(username) + "' and User_Password=N'" + Q(password) + "' and User_WinPermision='True' )");
            // Logs the match count to event.dmc before deciding. There is no catch here, so a
            // query result without a first table throws to the caller.
            addEvent("login ds=" + ds.Tables[0].Rows.Count.ToString());
            if (ds.Tables[0].Rows.Count != 0 && ds.Tables[0].Rows[0]["User_Username"].ToString().CompareTo(username) == 0)
            {
                addEvent("login user=" + ds.Tables[0].Rows[0]["User_Username"].ToString());
                user = username;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Re-checks the password of the already logged-in user, without the WinPermision
        /// condition. The first column of the returned row is compared, by position, with the
        /// online username.
        /// </summary>
        public bool OpenLouk(string password)
        {
            eventname = "باز کردن سیستم توسط :" + GetOnlineUser();
            DataSet ds = DLSQLC.DLSQLC.sqlselect("select * from UserAccount WHERE (User_Username =N'" + Q(GetOnlineUser()) + "' and User_Password=N'" + Q(password) + "' )");
            if (ds.Tables[0].Rows.Count != 0 && ds.Tables[0].Rows[0][0].ToString().CompareTo(GetOnlineUser()) == 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Converts column index 3 of the first matching UserAccount row to int. It throws when no
        /// row matches or that value is not numeric text.
        /// </summary>
        public int UserStatus(string username)
        {
            return Convert.ToInt32(DLSQLC.DLSQLC.sqlselect("select * from UserAccount WHERE (User_Username =N'" + username + "' )").Tables[0].Rows[0][3].ToString());
        }
        /// <summary>
        /// Checks the old password through Login, which also re-sets the static user, appends to
        /// event.dmc and needs User_WinPermision 'True'. The new password then goes to every row
        /// with that username, in any lab, and the Event row is credited to OUser.
        /// </summary>
        public bool ChangePassword(string oldpassword, string newpassword)
        {
            eventname = "تغییر رمز کاربری با نام کاربری :" + GetOnlineUser();
            if (this.Login(GetOnlineUser(), oldpassword))
            {
                SqlCommand cmd = new SqlCommand("UPDATE UserAccount SET User_Password = @password WHERE (User_Username = @username)");
                AddParameter(cmd, "password", newpassword);
                AddParameter(cmd, "username", GetOnlineUser());
                return DLSQLC.DLSQLC.ExecuteSql(new SqlCommand[] { cmd, EventCommand(eventname, OUser) });
            }
            return false;
        }
        public string[] GetSetting()
        {
            // Slot order, which SaveSetting expects back: 0 wallpaper, 1 music, 2 skin, 3 pan, 4
            // mskin.
            string[] st = new string[5];
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect("select * from UserSetting WHERE (Username =N'" + GetOnlineUser() + "')");
                if (ds.Tables[0].Rows.Count != 0)
                {
                    st[0] = ds.Tables[0].Rows[0]["wallpaper"].ToString();
                    st[1] = ds.Tables[0].Rows[0]["music"].ToString();
                    st[2] = ds.Tables[0].Rows[0]["skin"].ToString();
                    st[3] = ds.Tables[0].Rows[0]["pan"].ToString();
                    st[4] = ds.Tables[0].Rows[0]["mskin"].ToString();
                }
                else
                {
                    // No stored row yet: defaults are returned and inserted so later calls find a
                    // row. pan is written as a bare number, the others as N'' strings.
                    st[0] = "p1";
                    st[1] = "0";
                    st[2] = "Blue";
                    st[3] = "1";
                    st[4] = "OfficeMobile2014";
                    DLSQLC.DLSQLC.ExecuteSql(" INSERT INTO UserSetting                         (Username, wallpaper, music, skin, pan) VALUES        (N'" + GetOnlineUser() + "', N'" + st[0] + "', N'" + st[1] + "', N'" + st[2] + "', " + st[3] + ")");

                }
            }
            catch
            {
                // A failed query also falls back to defaults. This INSERT sits outside any try, so
                // an exception from it reaches the caller.
                st[0] = "p1";
                st[1] = "0";
                st[2] = "Blue";
                st[3] = "1";
                st[4] = "OfficeMobile2014";
                DLSQLC.DLSQLC.ExecuteSql(" INSERT INTO UserSetting                         (Username, wallpaper, music, skin, pan) VALUES        (N'" + GetOnlineUser() + "', N'" + st[0] + "', N'" + st[1] + "', N'" + st[2] + "', " + st[3] + ")");
            }
            return st;
        }
        /// <summary>
        /// Only updates an existing UserSetting row for the online user; for a new user GetSetting
        /// has to create that row first. setting needs at least five entries, or indexing throws.
        /// </summary>
        public bool SaveSetting(string[] setting)
        {
            SqlCommand cmd = new SqlCommand("UPDATE UserSetting SET wallpaper = @wallpaper ,music=@music ,skin=@skin ,pan=@pan ,mskin=@mskin WHERE (Username = @username)");
            AddParameter(cmd, "wallpaper", setting[0]);
            AddParameter(cmd, "music", setting[1]);
            AddParameter(cmd, "skin", setting[2]);
            AddParameter(cmd, "pan", setting[3]);
            AddParameter(cmd, "mskin", setting[4]);
            AddParameter(cmd, "username", GetOnlineUser());
            return DLSQLC.DLSQLC.ExecuteSql(new SqlCommand[] { cmd });
        }
        public static string GetOnlineUser()
        {
            return user;
        }
        /// <summary>
        /// Joins Person_Name and Person_LName with a space for the online user in the given lab. It
        /// returns an empty string when no row matches or the query fails.
        /// </summary>
        public static string GetOnlineUserFullName(string labcode)
        {
            try
            {
                DataSet ds = DLSQLC.DLSQLC.sqlselect("select * from UserFullInfo where User_Username=N'" + user + "' and Personel_LabCode=N'" + labcode + "'");
                return ds.Tables[0].Rows[0]["Person_Name"].ToString() + " " + ds.Tables[0].Rows[0]["Person_LName"].ToString();
            }
            catch { return ""; }
        }
        /// <summary>
        /// Reads User_Role from the online user's first UserAccount row; it throws when there is
        /// none.
        /// </summary>
        public string GetRole()
        {
            return DLSQLC.DLSQLC.sqlselect("select * from UserAccount WHERE (User_Username =N'" + GetOnlineUser() + "')").Tables[0].Rows[0]["User_Role"].ToString();
        }
        /// <summary>
        /// Forwards to a new BLRole.BLRole with the arguments swapped: (LabCode, RoleId) here
        /// becomes (RoleId, LabCode) there. GetSecurityCodeName does the same.
        /// </summary>
        public string[] GetSecurityCodeid(string LabCode, string RoleId)
        {
            BLRole.BLRole BLRole = new BLRole.BLRole();
            return BLRole.GetSecurityCodeId(RoleId, LabCode);
        }
        public string[] GetSecurityCodeName(string LabCode, string RoleId)
        {
            BLRole.BLRole BLRole = new BLRole.BLRole();
            return BLRole.GetSecurityCodeName(RoleId, LabCode);
        }
        /// <summary>
        /// Returns the account rows for a lab code and username, or null if the query throws.
        /// </summary>
        public DataSet GetKhastList(string OnlineUser, string LabCode2, string Username2)
        {
            try
            {
                eventname = "گزارش کارمندی به کد:" + Username2.ToString();

                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserAccount Where (User_LabCode='" + Q(LabCode2) + "' and User_Username='" + Q(Username2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same lookup without the event text; IsUserAccount relies on it.
        /// </summary>
        DataSet GetKhastList(string LabCode2, string Username2)
        {
            try
            {
                return DLSQLC.DLSQLC.sqlselect("SELECT * FROM UserAccount Where (User_LabCode='" + Q(LabCode2) + "' and User_Username='" + Q(Username2) + "')");
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// True only for exactly one matching row. None, several, or a null result whose access
        /// throws (absorbed by the catch) all give false.
        /// </summary>
        public bool IsUserAccount(string LabCode2, string Username2)
        {
            try
            {
                if (GetKhastList(LabCode2, Username2).Tables[0].Rows.Count == 1)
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

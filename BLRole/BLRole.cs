/*
 * Manages roles, role-permission links and permissions in a SQL Server database for a given lab
 * code, and reads role data back as DataSets. Each write method fills the shared command array
 * with its statements and hands the array to DLSQLC.ExecuteSql in one call. The batch is usually a
 * data change, then an Event row (name, user, date, time), then an EventLog row holding a WHERE
 * fragment that identifies the touched row. Insert and the five-argument Update open a transaction
 * and run their own batch. They then call DeleteRolePermission and AddRolePermission for the
 * permission links before EndTransaction. Read methods build SQL text with Quote and return what
 * DLSQLC.sqlselect gives, and the string[] and bool helpers are built on those reads.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;


namespace BLRole
{
    public class BLRole
    {

        /// <summary>
        /// Batch handed to DLSQLC.ExecuteSql. Every write method replaces it with a new array
        /// before filling it, so its contents belong to the most recent call. Insert and Update
        /// execute their own batch before AddRolePermission replaces it.
        /// </summary>
        SqlCommand[] command;
        /// <summary>
        /// Text written to Event.EventName. Insert, the five-argument Update and both delete
        /// methods set it, while the two-argument Update reads whatever value an earlier call left
        /// here.
        /// </summary>
        string eventname = "";
        public BLRole()
        {
            //
            //ایجاد اویجیت جدید
            //
            eventname = "";
        }

        /// <summary>
        /// Binds the value with AddWithValue, so the parameter type follows the value's type. A
        /// null value is sent as an empty string rather than SQL NULL, so a null Rolename stores
        /// ''.
        /// </summary>
        private static void AddParameter(SqlCommand cmd, string name, object value)
        {
            cmd.Parameters.AddWithValue(name, value ?? string.Empty);
        }

        private static string Quote(string value)
        {
            // Doubles each apostrophe so the value can sit inside a '...' SQL literal, turning
            // O'Neil into O''Neil. Null comes back as null, which string concatenation then turns
            // into nothing.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Adds a role with security code N'0', logs it, then links each comma-separated id in
        /// RoleSecurity through AddRolePermission. Returns false on a failed step or any exception
        /// (for example a null RoleCode or RoleSecurity); otherwise it returns the result of
        /// EndTransaction.
        /// </summary>
        public bool Insert(string OnlineUser, string RoleCode, string LabCode,
            string Rolename,string RoleSecurity)
        {
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    // A fixed Persian prefix followed by the role code, kept in the eventname
                    // field for the Event row.
                    eventname = "اضافه شدن نقشی با کد :" +
                        RoleCode.ToString();
                    command = new SqlCommand[3];
                    command[0] = new SqlCommand(
                      @"INSERT INTO Role (Role_id, Role_Name,Role_LabCode, Role_SecurityCode) VALUES        (@RoleCode, @Rolename, @LabCode, N'0')");
                    AddParameter(command[0], "@RoleCode", RoleCode.ToString());
                    AddParameter(command[0], "@Rolename", Rolename);
                    AddParameter(command[0], "@LabCode", LabCode);
                    command[1] = new SqlCommand(@"INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                    AddParameter(command[1], "@EventName", eventname);
                    AddParameter(command[1], "@EventUser", OnlineUser);
                    AddParameter(command[1], "@EventDate", DateTime.Now.ToShortDateString());
                    AddParameter(command[1], "@EventTime", DateTime.Now.ToShortTimeString());
                    // 'i' records the logged command as an insert, while the other write methods
                    // use 'u' or 'd'.
                    command[2] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Role',@ColumnKey,'i')");
                    // Stores a WHERE fragment naming the new row. With RoleCode 5 and LabCode 12
                    // it reads (Role_id = '5' and Role_LabCode=N'12'), using the spacing written
                    // in the code. Quote keeps the fragment well-formed when a code contains an
                    // apostrophe.
                    AddParameter(command[2], "@ColumnKey", " WHERE        (Role_id = '" + Quote(RoleCode.ToString()) + "'  and Role_LabCode=N'" + Quote(LabCode) + "')");
                    // Permission links are only attempted after the role batch reports success.
                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false) { return false; }

                    // RemoveEmptyEntries drops blank entries, so '3,,7,' yields 3 and 7, and an
                    // empty RoleSecurity adds no links. Entries are not trimmed, so ' 7' is passed
                    // on with its leading space.
                    string[] permissionIds = RoleSecurity.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 0; i < permissionIds.Length; i++)
                    {
                        // A failed link returns false at once, and the remaining ids are not
                        // processed.
                        if (AddRolePermission(LabCode, permissionIds[i], RoleCode) == false) { return false; }
                    }

                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch { return false; }
        }
        /// <summary>
        /// Renames a role, resets its security code to N'0' and replaces its permission links. The
        /// role batch runs first; then every link for the role and lab is deleted and the ids in
        /// RoleSecurity are added again.
        /// </summary>
        public bool Update(string OnlineUser, string RoleCode, string LabCode,
            string Rolename, string RoleSecurity)
        {
            try
            {
                if (DLSQLC.DLSQLC.BeginTransaction())
                {
                    eventname = "ویرایش کردن نقشی با کد :" + RoleCode.ToString();
                    command = new SqlCommand[3];
                    // Role_LabCode is set to the same value the WHERE clause matches on, so the
                    // row's lab code stays as it was.
                    command[0] = new SqlCommand(@"UPDATE       Role SET                Role_Name = @Rolename, Role_LabCode = @LabCode, Role_SecurityCode = N'0' WHERE        (Role_id = @RoleCode  and Role_LabCode=@LabCode)");
                    AddParameter(command[0], "@Rolename", Rolename);
                    AddParameter(command[0], "@LabCode", LabCode);
                    AddParameter(command[0], "@RoleCode", RoleCode.ToString());
                    command[1] = new SqlCommand(@"INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                    AddParameter(command[1], "@EventName", eventname);
                    AddParameter(command[1], "@EventUser", OnlineUser);
                    AddParameter(command[1], "@EventDate", DateTime.Now.ToShortDateString());
                    AddParameter(command[1], "@EventTime", DateTime.Now.ToShortTimeString());
                    command[2] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Role',@ColumnKey,'u')");
                    AddParameter(command[2], "@ColumnKey", " WHERE        (Role_id = '" + Quote(RoleCode.ToString()) + "'  and Role_LabCode=N'" + Quote(LabCode) + "')");
                    if (DLSQLC.DLSQLC.ExecuteSql(command) == false) { return false; }

                    string[] permissionIds = RoleSecurity.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // Deleting before re-adding makes RoleSecurity the complete new set. For
                    // example, old links 3,5 with a new list of 5,8 leave only 5 and 8.
                    if (DeleteRolePermission(RoleCode, LabCode) == false) { return false; }
                    for (int i = 0; i < permissionIds.Length; i++)
                    {
                        if (AddRolePermission(LabCode, permissionIds[i], RoleCode) == false) { return false; }
                    }
                }
                return DLSQLC.DLSQLC.EndTransaction();
            }
            catch { return false; }
        }

        /// <summary>
        /// Moves every role whose lab code is N'1000' to LabCode in one batch, without opening a
        /// transaction. The Event row takes whatever eventname holds from an earlier call on this
        /// instance, which is empty on a new instance.
        /// </summary>
        public bool Update(string OnlineUser, string LabCode)
        {
            try
            {
                command = new SqlCommand[3];
                command[0] = new SqlCommand(@"UPDATE       Role SET  Role_LabCode = @LabCode WHERE        (Role_LabCode=N'1000')");
                AddParameter(command[0], "@LabCode", LabCode);
                command[1] = new SqlCommand(@"INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddParameter(command[1], "@EventName", eventname);
                AddParameter(command[1], "@EventUser", OnlineUser);
                AddParameter(command[1], "@EventDate", DateTime.Now.ToShortDateString());
                AddParameter(command[1], "@EventTime", DateTime.Now.ToShortTimeString());
                // The WHERE fragment is a fixed literal, and its doubled quotes store N'1000' in
                // EventColumnKey.
                command[2] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Role',' WHERE        (Role_LabCode=N''1000'')','u')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        /// <summary>
        /// Marks a role as deleted by writing a Persian note plus OnlineUser into
        /// DeleteDescribtion. The row stays in Role, so the log records the command as an update,
        /// 'u'.
        /// </summary>
        public bool DeleteLogical(string OnlineUser, string RoleCode, string LabCode)
        {
            try
            {
                eventname = "حذف کردن نقشی با کد :" + RoleCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand(@"UPDATE Role SET DeleteDescribtion = @DeleteDescription WHERE        (Role_id = @RoleCode and Role_LabCode=@LabCode)");
                AddParameter(command[0], "@DeleteDescription", "حذف شده توسط " + OnlineUser);
                AddParameter(command[0], "@RoleCode", RoleCode.ToString());
                AddParameter(command[0], "@LabCode", LabCode);
                command[1] = new SqlCommand(@"INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddParameter(command[1], "@EventName", eventname);
                AddParameter(command[1], "@EventUser", OnlineUser);
                AddParameter(command[1], "@EventDate", DateTime.Now.ToShortDateString());
                AddParameter(command[1], "@EventTime", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Role',@ColumnKey,'u')");
                AddParameter(command[2], "@ColumnKey", " WHERE        (Role_id = '" + Quote(RoleCode.ToString()) + "'  and Role_LabCode=N'" + Quote(LabCode) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes the role row itself and logs a 'd' command. The role's RolePermissions rows are
        /// not touched here.
        /// </summary>
        public bool Delete(string OnlineUser, string RoleCode, string LabCode)
        {
            try
            {
                eventname = "حذف کردن نقشی با کد :" + RoleCode.ToString();
                command = new SqlCommand[3];
                command[0] = new SqlCommand(@"DELETE FROM Role WHERE        (Role_id = @RoleCode and Role_LabCode=@LabCode)");
                AddParameter(command[0], "@RoleCode", RoleCode.ToString());
                AddParameter(command[0], "@LabCode", LabCode);
                command[1] = new SqlCommand(@"INSERT INTO Event   (EventName, EventUser, EventDate, EventTime) VALUES        (@EventName, @EventUser, @EventDate, @EventTime)");
                AddParameter(command[1], "@EventName", eventname);
                AddParameter(command[1], "@EventUser", OnlineUser);
                AddParameter(command[1], "@EventDate", DateTime.Now.ToShortDateString());
                AddParameter(command[1], "@EventTime", DateTime.Now.ToShortTimeString());
                command[2] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Role',@ColumnKey,'d')");
                AddParameter(command[2], "@ColumnKey", " WHERE        (Role_id = '" + Quote(RoleCode.ToString()) + "'  and Role_LabCode=N'" + Quote(LabCode) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        /// <summary>
        /// Links one permission to a role for a lab and logs the insert, with no Event row. It
        /// replaces the shared command array, which is why Insert and Update execute their own
        /// batch before calling it.
        /// </summary>
        public bool AddRolePermission(string labCode, string PermissionID, string RoleID)
        {
            try
            {
                command = new SqlCommand[2];
                command[0] = new SqlCommand(@"INSERT INTO RolePermissions (RoleID, PermissionID, PermissionLabCode) VALUES (@RoleID, @PermissionID, @LabCode)");
                AddParameter(command[0], "@RoleID", RoleID);
                AddParameter(command[0], "@PermissionID", PermissionID);
                AddParameter(command[0], "@LabCode", labCode);
                command[1] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'RolePermissions',@ColumnKey,'i')");
                AddParameter(command[1], "@ColumnKey", " WHERE        (RoleID = '" + Quote(RoleID.ToString()) + "'  and PermissionID = N'" + Quote(PermissionID) + "'  and PermissionLabCode=N'" + Quote(labCode) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes every permission link of the role within the lab. A single 'd' log entry is
        /// written, and its fragment matches all of those links at once.
        /// </summary>
        public bool DeleteRolePermission(string RoleId, string labCode)
        {
            try
            {
                command = new SqlCommand[2];
                command[0] = new SqlCommand(@"DELETE FROM RolePermissions WHERE RoleID =@RoleID AND PermissionLabCode =@LabCode");
                AddParameter(command[0], "@RoleID", RoleId);
                AddParameter(command[0], "@LabCode", labCode);
                command[1] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'RolePermissions',@ColumnKey,'d')");
                AddParameter(command[1], "@ColumnKey", " WHERE        (RoleID = '" + Quote(RoleId.ToString()) + "'  and PermissionLabCode=N'" + Quote(labCode) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds a permission definition for a lab. The log identifies it by name and lab code
        /// because no PermissionID is supplied here.
        /// </summary>
        public bool AddPermission(string labCode, string permissionName, string description)
        {
            try
            {
                command = new SqlCommand[2];
                command[0] = new SqlCommand(@"INSERT INTO Permissions (LabCode, PermissionName, Description) VALUES (@LabCode, @PermissionName, @Description)");
                AddParameter(command[0], "@LabCode", labCode);
                AddParameter(command[0], "@PermissionName", permissionName);
                AddParameter(command[0], "@Description", description);
                command[1] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Permissions',@ColumnKey,'i')");
                AddParameter(command[1], "@ColumnKey", " WHERE        (PermissionName = '" + Quote(permissionName.ToString()) + "'  and LabCode=N'" + Quote(labCode) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs synchronously, like the other methods. The id is bound as text and written into the
        /// log fragment without Quote, since an int's text contains no apostrophe.
        /// </summary>
        public bool DeletePermissionAsync(int permissionId, string labCode)
        {
            try
            {
                command = new SqlCommand[2];
                command[0] = new SqlCommand(@"DELETE FROM Permissions WHERE PermissionID =@PermissionID AND LabCode =@LabCode");
                AddParameter(command[0], "@PermissionID", permissionId.ToString());
                AddParameter(command[0], "@LabCode", labCode);
                command[1] = new SqlCommand(@"INSERT INTO EventLog   (EventType,EventStatus,EventTableName,EventColumnKey,EventCommandIndex) VALUES        (0,0,'Permissions',@ColumnKey,'d')");
                AddParameter(command[1], "@ColumnKey", " WHERE        (PermissionID = '" + permissionId.ToString() + "'  and LabCode=N'" + Quote(labCode) + "')");
                return DLSQLC.DLSQLC.ExecuteSql(command);
            }
            catch { return false; }
        }

        public DataSet GetAllList(string LabCode)
        {



            // Returns all Role rows for the lab. This method has no try/catch, so exceptions from
            // sqlselect reach the caller.
            DataSet data = DLSQLC.DLSQLC.sqlselect(
                "select  * from Role where  Role_LabCode=N'" + Quote(LabCode) + @"' ");
            return data;
        }

        /// <summary>
        /// Returns at most one row: the Role with the highest Role_id for the lab under the
        /// column's sort order. It returns null if an exception occurs.
        /// </summary>
        private DataSet GetAllListNext(string LabCode)
        {
            try
            {



                DataSet data = DLSQLC.DLSQLC.sqlselect(
                    "select  top(1)* from Role where  Role_LabCode=N'" + Quote(LabCode) + @"' order by Role_id desc");
                return data;
            }
            catch { return null; }
        }

        
        /// <summary>
        /// Reads the vUserInRole rows for one user name within a lab.
        /// </summary>
        public DataSet GetUserRoleList(string UserName, string LabCode)
        {
            DataSet data = DLSQLC.DLSQLC.sqlselect(
                "SELECT     *   FROM            vUserInRole WHERE        (User_Username = N'" + Quote(UserName.ToString()) + "' and User_LabCode=N'" + Quote(LabCode) + "')");
            return data;
        }

        public DataSet GetKhasList(string RoleCode, string LabCode)
        {
            DataSet data = DLSQLC.DLSQLC.sqlselect(
                "SELECT     *   FROM            Role WHERE        (Role_id = N'" + Quote(RoleCode.ToString()) + "')");
            return data;
        }
        
        public DataSet GetKhasListByName(string Name, string LabCode)
        {
            DataSet data = DLSQLC.DLSQLC.sqlselect(
                "SELECT     *   FROM            Role WHERE        (Role_Name = N'" + Quote(Name.ToString()) + "')");
            return data;
        }

       

        public DataSet GetRolePermissionId(string RoleCode, string LabCode)
        {
            DataSet data = DLSQLC.DLSQLC.sqlselect(
                "SELECT     PermissionID  FROM            VRolePermission WHERE        (RoleID = N'" + Quote(RoleCode.ToString()) + "')");
            return data;
        }

        public DataSet GetRolePermissionName(string RoleCode, string LabCode)
        {
            DataSet data = DLSQLC.DLSQLC.sqlselect(
                "SELECT     PermissionName  FROM            VRolePermission WHERE        (RoleID = N'" + Quote(RoleCode.ToString()) + "' )");
            return data;
        }

        /// <summary>
        /// Flattens the PermissionID column of the first table into strings. A DBNull value becomes
        /// an empty string through ToString.
        /// </summary>
        public string[] GetSecurityCodeId(string RoleCode, string LabCode)
        {
            DataSet data = GetRolePermissionId(RoleCode, LabCode);
            return data.Tables[0].AsEnumerable().
                Select(row => row["PermissionID"].ToString()).
                ToArray();
        }

        /// <summary>
        /// Same projection as GetSecurityCodeId, applied to the PermissionName column.
        /// </summary>
        public string[] GetSecurityCodeName(string RoleCode, string LabCode)
        {
            DataSet data = GetRolePermissionName(RoleCode, LabCode);
            return data.Tables[0].AsEnumerable().
                Select(row => row["PermissionName"].ToString()).
                ToArray();
        }


        /// <summary>
        /// Derives the next role code as the highest existing Role_id plus one. A top row of 7
        /// yields "8", and an empty result yields "0". The loop sees at most one row because
        /// GetAllListNext uses top(1).
        /// </summary>
        public string GetNextCode(string Labcode)
        {
            DataSet data = GetAllListNext(Labcode);
           
                Int64 biggest = 0;
                for (int i = 0; i < data.Tables[0].Rows.Count; i++)
                {
                    // Convert.ToInt64 throws on a non-numeric Role_id, and because this method has
                    // no catch, the exception reaches the caller.
                    if (Convert.ToInt64(data.Tables[0].Rows[i][0].ToString()) >= biggest)
                    {
                        biggest = Convert.ToInt64(data.Tables[0].Rows[i][0].ToString()) + 1;
                    }
                }
                return biggest.ToString();
            
           
        }


        /// <summary>
        /// True when GetKhasList returns at least one row. Any exception, including a failed query,
        /// yields false.
        /// </summary>
        public bool IsRole(string RoleCode, string LabCode)
        {
            try
            {
                DataSet data = GetKhasList(RoleCode, LabCode);
                if (data.Tables[0].Rows.Count >= 1)
                {
                    return true;
                }
                return false;
            }
            catch { return false; }
        }


        public bool IsRoleByName(string RoleName, string LabCode)
        {
            try
            {
                DataSet data = GetKhasListByName(RoleName, LabCode);
                // Requires exactly one match, so a name found on two rows returns false, unlike
                // IsRole, which accepts one or more rows.
                if (data.Tables[0].Rows.Count == 1)
                {
                    return true;
                }
                return false;
            }
            catch { return false; }
        }
    }
}

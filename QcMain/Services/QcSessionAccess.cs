/*
 * Holds process-wide flags for the signed-in user's QC permissions and works them out from the
 * local role list through Facad, optionally widened by a web API. The Resolve methods set
 * IsOrganizationManager and HasAssignedRole. RestrictToTrainedDevicesOnly and QcWorkerDeviceFilter
 * read those flags afterwards. The flags are only as current as the last Resolve call or Clear;
 * until one runs, both are false and the user counts as restricted.
 */
using System;
using System.Data;
using System.Threading.Tasks;

namespace QcMain.Services
{
    /// <summary>
    /// محدودساز ثبت کنترل کیفیت
    /// و تشخیص مدیر سازمان (كاربر مدیریت).
    /// </summary>
    public static class QcSessionAccess
    {
        public const string OrganizationManagerRole = "organization-manager";

        public static bool IsOrganizationManager { get; private set; }

        public static bool HasAssignedRole { get; private set; }

        /// <summary>
        /// True when the user is neither a manager nor holds any role. QcWorkerDeviceFilter then
        /// limits such users to exactly their assigned instruments.
        /// </summary>
        public static bool RestrictToTrainedDevicesOnly
        {
            get { return !IsOrganizationManager && !HasAssignedRole; }
        }

        /// <summary>
        /// Falls back to a live role lookup on every read while the cached flag is false, so it can
        /// be true even before any Resolve call.
        /// </summary>
        public static bool CanManageDeviceProfile
        {
            get { return IsOrganizationManager || HasLocalOrganizationManagerRole(); }
        }

        public static void Clear()
        {
            IsOrganizationManager = false;
            HasAssignedRole = false;
        }

        public static void SetOrganizationManager(bool value)
        {
            IsOrganizationManager = value;
        }

        public static void SetHasAssignedRole(bool value)
        {
            HasAssignedRole = value;
        }

        /// <summary>
        /// A blank user name means the currently signed-in user from Facad. The role column may be
        /// named Role_Name or RoleName; if neither exists, or on any error, the result is false.
        /// </summary>
        public static bool HasLocalOrganizationManagerRole(string userName = null)
        {
            string user = (userName ?? "").Trim();
            if (string.IsNullOrEmpty(user))
            {
                try { user = (Facad.Facad.UserGetOnlineUser() ?? "").Trim(); }
                catch { }
            }
            if (string.IsNullOrEmpty(user))
                return false;

            try
            {
                DataSet ds = Facad.Facad.RoleGetUserRoleList(user);
                if (ds == null || ds.Tables.Count == 0)
                    return false;
                DataTable t = ds.Tables[0];
                string colName = t.Columns.Contains("Role_Name") ? "Role_Name"
                    : t.Columns.Contains("RoleName") ? "RoleName"
                    : null;
                if (colName == null)
                    return false;

                foreach (DataRow row in t.Rows)
                {
                    string roleName = (Convert.ToString(row[colName]) ?? "").Trim();
                    if (IsOrganizationManagerRoleName(roleName))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// True when the user has at least one role row of any kind.
        /// </summary>
        public static bool HasAnyLocalRole(string userName = null)
        {
            string user = (userName ?? "").Trim();
            if (string.IsNullOrEmpty(user))
            {
                try { user = (Facad.Facad.UserGetOnlineUser() ?? "").Trim(); }
                catch { }
            }
            if (string.IsNullOrEmpty(user))
                return false;

            try
            {
                DataSet ds = Facad.Facad.RoleGetUserRoleList(user);
                if (ds == null || ds.Tables.Count == 0)
                    return false;
                return ds.Tables[0].Rows.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive substring match on "organization-manager" or "organization manager".
        /// For example, "Lab Organization Manager" matches and "organization_manager" does not.
        /// </summary>
        public static bool IsOrganizationManagerRoleName(string roleName)
        {
            if (string.IsNullOrWhiteSpace(roleName))
                return false;
            string name = roleName.Trim();
            if (string.Equals(name, OrganizationManagerRole, StringComparison.OrdinalIgnoreCase))
                return true;
            if (name.IndexOf(OrganizationManagerRole, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (name.IndexOf("organization manager", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Sets both flags from local roles only; a manager always counts as having an assigned
        /// role.
        /// </summary>
        public static bool ResolveOrganizationManagerLocal(string userName = null)
        {
            string user = (userName ?? "").Trim();
            bool localMgr = HasLocalOrganizationManagerRole(user);
            SetOrganizationManager(localMgr);
            SetHasAssignedRole(HasAnyLocalRole(user) || localMgr);
            return localMgr;
        }

        /// <summary>
        /// سرور اختیاری است؛ منطق اصلی همان Facad لوکال است.
        /// </summary>
        public static async Task<bool> ResolveOrganizationManagerAsync(
            string userName, string labCode, LordetroWebApiClient api)
        {
            string user = (userName ?? "").Trim();
            string lab = (labCode ?? "").Trim();
            // A blank lab code is read from Facad.
            if (string.IsNullOrEmpty(lab))
            {
                try { lab = (Facad.Facad.GetLabCode() ?? "").Trim(); }
                catch { }
            }

            // Local resolution runs first and already sets the flags, so they hold the local
            // answer while the API calls are awaited.
            bool localMgr = ResolveOrganizationManagerLocal(user);

            bool fromApi = false;
            // The API is consulted only with a token and a non-empty user and lab. A blank user
            // name lets local resolution use the signed-in user, but it still skips the API here.
            if (api != null && api.HasToken && !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(lab))
            {
                try
                {
                    fromApi = await api.HasOrganizationManagerAsync(user, lab).ConfigureAwait(false);
                }
                catch
                {
                    fromApi = false;
                }
                // If the direct manager check throws or says no, the user's role names from the
                // API are tested with the same name rule.
                if (!fromApi)
                {
                    try
                    {
                        var roles = await api.GetUserRolesAsync(user, lab).ConfigureAwait(false);
                        if (roles != null)
                            foreach (var r in roles)
                                if (IsOrganizationManagerRoleName(r))
                                    fromApi = true;
                    }
                    catch { }
                }
            }

            // The API result can only add the manager flag; it never removes a local one.
            bool result = fromApi || localMgr;
            SetOrganizationManager(result);
            SetHasAssignedRole(HasAnyLocalRole(user) || result);
            return result;
        }

        /// <summary>
        /// Synchronous form that resolves from local roles only.
        /// </summary>
        public static bool ResolveOrganizationManager(
            string userName, string labCode, LordetroWebApiClient api)
        {
            return ResolveOrganizationManagerLocal(userName);
        }
    }
}

/*
 * Defines property classes for authentication results, laboratory lists and details, user
 * profiles, roles, personnel, work groups, instrument controls and avatar data. Nearly every
 * member is a plain get/set property. The only logic is in three computed flags: two on
 * WebAuthResult derived from the HTTP status, and one on WebLaboratoryInfo combining status text
 * with the active flag. Several members that read like flags or dates, such as IsMaster, StartDate
 * and the control Active values, are typed as strings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace QcMain.Models
{
    public class WebAuthResult
    {
        public bool Ok { get; set; }
        public int HttpStatus { get; set; }
        public string Message { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Nothing here initializes the list, so it stays null unless assigned.
        /// </summary>
        public List<WebLabShort> OrgList { get; set; }
        /// <summary>
        /// Status 402 marks a new user and 409 marks invalid credentials; any other status leaves
        /// both flags false.
        /// </summary>
        public bool IsNewUser { get { return HttpStatus == 402; } }
        public bool IsInvalidCredentials { get { return HttpStatus == 409; } }
    }

    public class WebLabShort
    {
        public string LaboratoryCode { get; set; }
        public string LaboratoryName { get; set; }
    }

    public class WebLabCatalogItem
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Province { get; set; }
        public string County { get; set; }
    }

    public class WebLaboratoryInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Fanni { get; set; }
        public string Madrak { get; set; }
        public string StartYear { get; set; }
        public string MNumber { get; set; }
        public string ActiveShift { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string PostalCode { get; set; }
        public string Province { get; set; }
        public string UniversityCode { get; set; }
        public string CountyCode { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string Type { get; set; }
        public string Rate { get; set; }
        public string Status { get; set; }
        public bool? Active { get; set; }

        public bool IsApprovedAndActive
        {
            get
            {
                // A null Active counts as inactive.
                bool active = Active.GetValueOrDefault();
                string status = (Status ?? "").Trim();
                // Status is trimmed and compared ignoring case against both spellings. So '
                // approved ' with Active true gives true, while 'Pending', or Active null, gives
                // false.
                bool approved = status.Equals("Approve", StringComparison.OrdinalIgnoreCase) ||
                    status.Equals("Approved", StringComparison.OrdinalIgnoreCase);
                return active && approved;
            }
        }
    }

    public class WebProfileInfo
    {
        public string MeliCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Mobile { get; set; }
        public string ImageUrl { get; set; }
        public string Password { get; set; }
    }

    public class WebRoleDto
    {
        public string RoleId { get; set; }
        public string LabCode { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null unless assigned; no constructor fills it.
        /// </summary>
        public List<string> PermissionIds { get; set; }
    }

    public class WebUserInRoleDto
    {
        public string UserName { get; set; }
        public string RoleId { get; set; }
        public string LabCode { get; set; }
    }

    public class WebPersonelDto
    {
        public string MeliCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Mobile { get; set; }
        public string Password { get; set; }
    }

    public class WebIWorkerDto
    {
        public string Code { get; set; }
        public string InstrumentCode { get; set; }
        public string PersonelCode { get; set; }
        /// <summary>
        /// These values are kept as text, so comparisons and date handling depend on the caller's
        /// parsing.
        /// </summary>
        public string IsMaster { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string LabCode { get; set; }
    }

    public class WebWorkGroupDto
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string LabCode { get; set; }
        public string DeleteDescribtion { get; set; }
    }

    public class WebWorkGroupPersonelDto
    {
        public string WorkGroupCode { get; set; }
        public string LabCode { get; set; }
        public string PersonnelMeliCode { get; set; }
        public string PersonnelName { get; set; }
        public string RoleTitle { get; set; }
    }

    public class WebInstrumentControlDto
    {
        public string EntityKind { get; set; }
        public string Code { get; set; }
        public string LabCode { get; set; }
        public string InstrumentCode { get; set; }
        public string Name { get; set; }
        public string ControlKind { get; set; }
        public string Level { get; set; }
        public string Interval { get; set; }
        public string Executor { get; set; }
        public string Active { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Nullable, so an absent order stays distinct from zero.
        /// </summary>
        public int? Order { get; set; }
        /// <summary>
        /// Null unless assigned, like PermissionIds on the role class.
        /// </summary>
        public List<WebInstrumentControlLevelDto> Levels { get; set; }
    }

    public class WebInstrumentControlLevelDto
    {
        public string Level { get; set; }
        public string Active { get; set; }
    }

    public class WebQcUserProfileWithAvatar
    {
        public string MeliCode { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Mobile { get; set; }
        public string PersonImageName { get; set; }
        /// <summary>
        /// The avatar image travels as Base64 text, with its MIME type and file name in the
        /// neighbouring properties.
        /// </summary>
        public string AvatarBase64 { get; set; }
        public string AvatarMimeType { get; set; }
        public string AvatarFileName { get; set; }
        public string AvatarId { get; set; }
        public string LocalAvatarFileName { get; set; }
    }
}

/*
 * Member models for user lists, hub membership and permissions. RegisteredMember adds display text
 * and an activation link on top of MemberDto, and PermissionUser and PermissionGroup add an access
 * flag and level. The page models carry a member array with page size and totals.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Security;

using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Logging;
using Velrania.Server.Core.Util;
using Velrania.Server.ControlPanel.Attributes;

namespace Velrania.Server.ControlPanel.Models
{
    public class RegisteredMember : MemberDto
    {
        public string RegistrationToken { get; set; }

        /// <summary>
        /// Accounts that are not yet active show "(Pending)" even when a username is present.
        /// </summary>
        public string UsernameCleaned
        {
            get
            {
                return (this.IsActive && !string.IsNullOrEmpty(this.Username)) ? this.Username : "(Pending)";
            }
        }

        public string ActivateQueryString
        {
            get
            {
                // Empty once the account is active and has a password; otherwise it is a relative
                // activation URL with the token and email URL-encoded, so characters such as + and
                // & in an email stay intact.
                return (this.IsActive && this.IsPasswordSet) ? "" : String.Format("Account/Activate?RegisterToken={0}&EmailAddress={1}", System.Web.HttpUtility.UrlEncode(RegistrationToken), System.Web.HttpUtility.UrlEncode(this.Email));
            }
        }

        /// <summary>
        /// Same condition and encoding as ActivateQueryString, but pointing to the activation
        /// action for already-registered accounts.
        /// </summary>
        public string ActivateRegisteredQueryString
        {
            get
            {
                return (this.IsActive && this.IsPasswordSet) ? "" : String.Format("Account/ActivateRegistered?RegisterToken={0}&EmailAddress={1}", System.Web.HttpUtility.UrlEncode(RegistrationToken), System.Web.HttpUtility.UrlEncode(this.Email));
            }
        }

        public string NameCleaned
        {
            get
            {
                // Inactive members show "n/a" in place of their name.
                return (this.IsActive && !string.IsNullOrEmpty(this.Name)) ? this.Name : "n/a";
            }
        }

        public bool IsMember { get; set; }
    }

    /// <summary>
    /// A member row in the permission editor, with an allow flag and an access level.
    /// </summary>
    public class PermissionUser : RegisteredMember
    {
        public bool AllowAccess { get; set; }
        public string AccessLevel { get; set; }
    }

    public class PermissionGroup
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public bool AllowAccess { get; set; }
        public string AccessLevel { get; set; }
    }

    /// <summary>
    /// Usernames arrives as one required string holding every name to add.
    /// </summary>
    public class AddToHubModel
    {
        [Required]
        public string Usernames { get; set; }
    }

    public class UsersModel
    {
        public RegisteredMember[] Members { get; set; }
        public string Message { get; set; }
        public int PageSize { get; set; }
        public int MemberCount { get; set; }
    }

    public class ServerUsersModel
    {
        public RegisteredMember[] Users { get; set; }
        public string Message { get; set; }
        public int PageSize { get; set; }
        public int UserCount { get; set; }
    }
}

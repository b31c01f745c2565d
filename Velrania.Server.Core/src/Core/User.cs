using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Security;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Raven.Bundles.Authorization.Model;
using Raven.Client.UniqueConstraints;
using Raven.Abstractions.Smuggler;
using System.ComponentModel.Composition;
using Raven.Imports.Newtonsoft.Json;
using Raven.Imports.Newtonsoft.Json.Converters;
using Velrania.Server.Core.Attributes;

namespace Velrania.Server.Core
{
    /// <summary>
    /// Server-side user object for authentication and authorization
    /// </summary>
    public class User : AuthorizationUser, IAuthorizableEntity, ISecurableEntity
    {
        /// <summary>
        /// Internal document Id of the user
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Internal user Name of the user
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Username of the user
        /// </summary>
        [UniqueConstraint(CaseInsensitive = true)]
        public string Username { get; set; }

        /// <summary>
        /// Email address of the user
        /// </summary>
        [UniqueConstraint(CaseInsensitive = true)]
        public string Email { get; set; }

        /// <summary>
        /// Timestamp of when this user was created
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Timestamp of when this user was last modified
        /// </summary>
        public DateTime Modified { get; set; }
        /// <summary>
        /// Timestamp of when this user was last logged in
        /// </summary>
        public DateTime LastLogin { get; set; }

        /// <summary>
        /// Whether this user is locked out of the system
        /// </summary>
        public bool IsLockedOut { get; set; }
        /// <summary>
        /// Base64-encoded PBKDF2 SHA1-salted password of this user
        /// </summary>
        public string PasswordHash { get; set; }

        /// <summary>
        /// Base64-encoded salt of the password
        /// </summary>
        public string PasswordSalt { get; set; }

        /// <summary>
        /// Metadata placeholder, can contain anything
        /// </summary>
        public ExpandoObject Profile { get; set; }

        /// <summary>
        /// Registration token used during initial activation
        /// </summary>
        [UniqueConstraint]
        public string RegistrationToken { get; set; }

        /// <summary>
        /// Reset token used during password reset
        /// </summary>
        [UniqueConstraint]
        public string PasswordResetToken { get; set; }

        /// <summary>
        /// Whether the user is allowed to access the system
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// A map of security groups to which this intance belongs (and at which level)
        /// </summary>
        public IDictionary<string, string> SecurityGroups { get; set; }

        public string AuthorizationPath { get; set; }

        public void UpdateAuthorizationPath()
        {
            AuthorizationPath = "/" + Id;
            AuthorizationTag = Username + ":" + Email + ":" + Name;
        }

        public string AuthorizationTag { get; set; }

        [JsonIgnore]
        public string SystemPermissionsScript
        {
            get
            {
                return
                    "this.AuthorizationsAllowed =\r\n" +
                    "                        [\r\n" +
                    "                            { 'Operator': __document_id, 'Path': '/' + __document_id, 'Operation': 'ManageUser', 'GrantedBy': 'system' },\r\n" +
                    "                            { 'Operator': __document_id, 'Path': '/' + __document_id, 'Operation': 'AccessUser', 'GrantedBy': 'system' },\r\n" +
                    "                            { 'Operator': __document_id, 'Path': '/', 'Operation': 'AccessInstance', 'GrantedBy': 'system' }\r\n" +
                    "                        ];";
            }
        }

        [JsonIgnore]
        public Dictionary<Enum, string[]> ExplicitOperationScripts
        {
            get
            {
                return new Dictionary<Enum, string[]>();
            }
        }

        public AuthorizationEntry[] AuthorizationsAllowed { get; set; }

        public User()
        {
            Id = "user/";
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;

            Roles = new List<string>();
            Permissions = new List<OperationPermission>();
            RegistrationToken = Guid.NewGuid().ToHexatridecimalString().Replace("-", "");

            SecurityGroups = new Dictionary<string, string>();
            AuthorizationsAllowed = new AuthorizationEntry[0];
        }


        public enum Operation
        {
            AccessUser,
            UpdateUser
        }

        public void SetPassword(SecureString password)
        {
            PasswordSalt = CryptoUtil.CreateRandomSalt();
            PasswordHash = CryptoUtil.HashPassword(password, PasswordSalt);
        }

        [JsonIgnore]
        public DocumentAuthorization AuthorizationMap
        {
            get
            {
                return new DocumentAuthorization
                {
                    Permissions =
                    {
                        new DocumentPermission
                        {
                            Allow = true,
                            Operation = User.Operation.AccessUser.ToAuthString()
                        },
                        new DocumentPermission
                        {
                            Allow = true,
                            Operation = User.Operation.UpdateUser.ToAuthString()
                        }
                    },
                    Tags =
                    {
                        Id + "/"
                    }
                };
            }
        }

        [JsonIgnore]
        public IDictionary<Enum, OperationPermission[]> PermissionMap
        {
            get
            {
                return null;
            }
        }
    }
}

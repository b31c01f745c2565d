/*
 * Extends SecurityGroup into a user group document that also carries authorization data. That data
 * is a path and tag built from OwningId and Id, a per-document permission map that grants the
 * group's two operations, and a script that empties AuthorizationsAllowed. Static helpers build
 * and recognise each hub's "Everyone" group purely by its id pattern.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Raven.Bundles.Authorization.Model;
using Raven.Imports.Newtonsoft.Json;

namespace Velrania.Server.Core
{
    public class UserGroup : SecurityGroup, IAuthorizableEntity, ISecurableEntity
    {
        public IDictionary<string, string> SecurityGroups { get; set; }

        public string AuthorizationPath { get; set; }

        public void UpdateAuthorizationPath()
        {
            // OwningId "hub/1" with Id "usergroup/5" gives "/hub/1/usergroup/5". Call this after
            // the full Id is set, because the constructor only sets the "usergroup/" prefix.
            AuthorizationPath = "/" + OwningId + "/" + Id;
            AuthorizationTag = OwningId;
        }

        public string AuthorizationTag { get; set; }
        public AuthorizationEntry[] AuthorizationsAllowed { get; set; }

        /// <summary>
        /// The SecurityGroup constructor runs first, so these lines replace its "security/" Id, its
        /// timestamps and its lists.
        /// </summary>
        public UserGroup()
        {
            Id = "usergroup/";
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;

            UserIds = new List<string>();
            RoleIds = new List<string>();

            SecurityGroups = new Dictionary<string, string>();
            AuthorizationsAllowed = new AuthorizationEntry[0];
        }

        public enum Operation
        {
            AccessUserGroup,
            UpdateUserGroup
        }

        /// <summary>
        /// JsonIgnore keeps these computed members out of the stored document. Each read builds a
        /// new map, tagged with both the group's id and its owner's id followed by "/".
        /// </summary>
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
                            Operation = Operation.AccessUserGroup.ToAuthString()
                        },
                        new DocumentPermission
                        {
                            Allow = true,
                            Operation = Operation.UpdateUserGroup.ToAuthString()
                        }
                    },
                    Tags =
                    {
                        Id + "/",
                        OwningId + "/"
                    },
                };
            }
        }

        [JsonIgnore]
        public string SystemPermissionsScript
        {
            get
            {
                return @"this.AuthorizationsAllowed = [];";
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

        [JsonIgnore]
        public IDictionary<Enum, OperationPermission[]> PermissionMap
        {
            get
            {
                return null;
            }
        }


        public static UserGroupDto GetEveryoneGroup(string hubid)
        {
            return new UserGroupDto
            {
                Id = "usergroup/" + hubid,
                Name = "Everyone",
                HubId = hubid
            };
        }

        /// <summary>
        /// Only ids of the form "usergroup/hub/..." match, so output from GetEveryoneGroup counts
        /// only when hubid itself starts with "hub/". A null groupid throws.
        /// </summary>
        public static bool IsEveryoneGroup(string groupid)
        {
            return groupid.StartsWith("usergroup/hub/");
        }

        public static string ParseHubIdFromEveryoneGroupId(string groupid)
        {
            // Strips the ten-character "usergroup/" prefix without checking that it is there.
            // "usergroup/hub/7" gives "hub/7", and an id shorter than ten characters throws.
            return groupid.Remove(0, "usergroup/".Length);
        }
    }
}

/*
 * Stores a group document that links user ids and role ids to an owner. It also holds a UniqueId,
 * which the RavenDB unique-constraint bundle uses to keep each owner's group names distinct.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Interfaces;
using Raven.Bundles.Authorization.Model;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;
using Raven.Imports.Newtonsoft.Json.Converters;

namespace Velrania.Server.Core
{
    public class SecurityGroup : AuthorizationRole, ICombinedConstraints
    {
        public string Id { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public string OwningId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// UniqueId is recomputed only by UpdateConstraints, so it goes stale if Name or OwningId
        /// changes without that call.
        /// </summary>
        [UniqueConstraint]
        public string UniqueId { get; set; }

        public IList<string> UserIds { get; set; }

        public IList<string> RoleIds { get; set; }

        public SecurityGroup()
        {
            Id = "security/";
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;

            UserIds = new List<string>();
            RoleIds = new List<string>();
        }

        public void UpdateConstraints()
        {
            // OwningId "hub/1" with Name "Admins" gives "hub/1:Admins", and a null OwningId leaves
            // just ":Admins".
            UniqueId = OwningId + ":" + Name;
        }
    }
}

/*
 * Stored KPI record with placement (hub, group, parent, index), free-form properties and two kinds
 * of derived values. UpdateConstraints joins hub, group, parent and name into UniqueId, which
 * RavenDB treats as a unique constraint, so two KPIs with the same four parts conflict.
 * UpdateAuthorizationPath builds the access path and tag. Both methods must be called again after
 * any of their inputs change, because nothing recomputes the values automatically.
 */
using System;
using System.Collections.Generic;

using Velrania.Server.Core.Interfaces;

using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core.Data
{
    public class Kpi : ICombinedConstraints, ISecurableEntity
    {
        public string Id { get; set; }

        public DateTime Created { get; set; }

        public DateTime Modified { get; set; }

        public string Name { get; set; }

        public string HubId { get; set; }

        public string GroupId { get; set; }

        public string ParentId { get; set; }

        public int Index { get; set; }

        public IDictionary<string, string> Properties { get; set; }

        [UniqueConstraint]
        public string UniqueId { get; set; }

        public void UpdateConstraints()
        {
            UniqueId = HubId + ":" + GroupId + ":" + ParentId + ":" + Name;
        }

        public Kpi()
        {
            // An Id ending in a slash lets RavenDB fill in the rest of the identifier when the
            // record is saved.
            Id = "kpi/";
            Created = DateTime.UtcNow;
            Modified = DateTime.UtcNow;
            Properties = new Dictionary<string, string>();
        }

        public void UpdateAuthorizationPath()
        {
            // Example: hub h1, group g2 and id kpi/5 give the path /h1/g2/kpi/5, and parent p3
            // gives the tag p3:g2.
            AuthorizationPath = "/" + HubId + "/" + GroupId + "/" + Id;
            AuthorizationTag = ParentId + ":" + GroupId;
        }


        public string AuthorizationPath
        {
            get;
            set;
        }


        public string AuthorizationTag
        {
            get;
            set;
        }

    }
}

/*
 * Links items to their owners' members by emitting index rows keyed by security group id from four
 * document types: dashboards, dashboard groups and hubs each emit one row per security group they
 * list, and security groups emit their member user ids. The reduce step merges rows with the same
 * group id, so one row carries the owning item's id, type and hub together with the group's users.
 * HubId and UserIds are then indexed so owned items can be queried by hub or by user.
 */
using System;
using System.Linq;
using Velrania.Server.Core;
using Velrania.Server.Core.Attributes;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(52)]
    public class OwnershipSearch : AbstractMultiMapIndexCreationTask<OwnershipSearch.Result>
    {
        /// <summary>
        /// Shared output shape for every map and for the reduce, so every map must fill all five
        /// fields.
        /// </summary>
        public class Result
        {
            public string EntityId { get; set; }
            public string EntityType { get; set; }
            public string HubId { get; set; }
            public string SecurityGroupId { get; set; }
            public string[] UserIds { get; set; }
        }

        public OwnershipSearch()
        {
            this.AddMap<Dashboard>(dashboards => from d in dashboards
                    from s in d.SecurityGroups
                    select new Result
                    {
                        // Item rows carry an empty user list so the reduce's SelectMany always has
                        // a sequence to flatten.
                        EntityId = d.Id,
                        HubId = d.HubId,
                        EntityType = "dashboard",
                        SecurityGroupId = s.Value,
                        UserIds = new string[] {}
                    }
            );

            this.AddMap<DashboardGroup>(dashboardgroups => from d in dashboardgroups
                    from s in d.SecurityGroups
                    select new Result
                    {
                        EntityId = d.Id,
                        HubId = d.HubId,
                        EntityType = "dashboardgroup",
                        SecurityGroupId = s.Value,
                        UserIds = new string[] {}
                    }
            );

            this.AddMap<Hub>(hubs => from h in hubs
                    from s in h.SecurityGroups
                    select new Result
                    {
                        // A hub's own id also serves as its HubId, so a query by hub id returns
                        // the hub itself too.
                        EntityId = h.Id,
                        HubId = h.Id,
                        EntityType = "hub",
                        SecurityGroupId = s.Value,
                        UserIds = new string[] {}
                    }
            );

            // Groups whose OwningId has none of these prefixes emit nothing, and their entity
            // fields stay null so the reduce takes them from item rows.
            this.AddMap<SecurityGroup>(securitygroups => from s in securitygroups
                    where s.OwningId.StartsWith("dashboard/") || s.OwningId.StartsWith("dashboardgroup/") || s.OwningId.StartsWith("hub/")
                    select new Result
                    {
                        EntityId = null,
                        HubId = null,
                        EntityType = null,
                        SecurityGroupId = s.Id,
                        UserIds = s.UserIds.ToArray()
                    }
            );

            this.Reduce = results => from r in results
                group r by r.SecurityGroupId
                into g
                select new Result()
                {
                    // Example: dashboard d1 with group sg1 and a group row for sg1 with users u1
                    // and u2 merge into one row of d1, dashboard, and users u1 and u2.
                    EntityId = g.FirstOrDefault(x => x.EntityId != null).EntityId,
                    HubId = g.FirstOrDefault(x => x.HubId != null).HubId,
                    EntityType = g.FirstOrDefault(x => x.EntityType != null).EntityType,
                    SecurityGroupId = g.Key,
                    UserIds = g.SelectMany(x => x.UserIds).ToArray()
                };

            // Only these two fields are set up for querying, for lookups by hub or by member user.
            this.Index(x => x.HubId, FieldIndexing.Default);
            this.Index(x => x.UserIds, FieldIndexing.Default);
        }
    }
}

/*
 * Counts user groups per owning id as a RavenDB map/reduce index. The map emits one row per group,
 * keyed by its OwningId with Count 1, and the reduce adds up the rows that share a HubId.
 */
namespace Velrania.Server.Indexes
{
    using System;
    using System.Linq;
    using Velrania.Server.Core;
    using Velrania.Server.Core.Attributes;
    using Raven.Abstractions.Indexing;
    using Raven.Client.Indexes;

    [IndexOrTransformDepricated(28)]
    public class UserGroupsCountByHub : AbstractIndexCreationTask<UserGroup, UserGroupsCountByHub.Result>
    {
        public class Result
        {
            public int Count { get; set; }
            public string HubId { get; set; }
        }

        public UserGroupsCountByHub()
        {
            // Each group adds exactly one unit, so the summed Count equals the number of groups
            // that have that OwningId.
            Map = usergroups => from ug in usergroups
                                select new Result
                                {
                                    HubId = ug.OwningId,
                                    Count = 1
                                };

            // The reduce returns the same Result shape it takes in, so RavenDB can re-reduce
            // partial totals. For example, (h1,1),(h1,1) becomes (h1,2), and (h1,2) plus (h1,1)
            // later gives (h1,3).
            Reduce = results => from r in results
                                group r by r.HubId into g
                                select new Result
                                {
                                    HubId = g.Key,
                                    Count = g.Sum(x => x.Count)
                                };

            // NotAnalyzed stores HubId as one exact term, so queries must match the whole id.
            Index(x => x.HubId, FieldIndexing.NotAnalyzed);
        }
    }
}

/*
 * Map-reduce index that gathers, for each owning id, the ids of the user groups it owns, stored as
 * HubId.
 */
using System.Linq;
using Velrania.Server.Core.Attributes;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(28)]
    public class UserGroupsByHub : AbstractIndexCreationTask<Core.UserGroup, UserGroupsByHub.Result>
    {
        public class Result
        {
            public string HubId { get; set; }
            public string[] UserGroupIds { get; set; }
        }

        public UserGroupsByHub()
        {
            // Each group becomes one entry that holds only its own id, so the reduce step can
            // merge entries just by concatenating their arrays.
            this.Map = groups => from g in groups
                                 select new Result
                                 {
                                     UserGroupIds = new [] { g.Id },
                                     HubId = g.OwningId,
                                 };
            // The output keeps the Result shape so it can be reduced again; for example, groups A
            // and B owned by H1 reduce to H1 with [A, B].
            this.Reduce = results => from r in results
                                     group r by r.HubId into g
                                     select new Result
                                     {
                                         HubId = g.Key,
                                         UserGroupIds = g.SelectMany(x => x.UserGroupIds).ToArray(),
                                     };

            this.Index(r => r.HubId, Raven.Abstractions.Indexing.FieldIndexing.Default);
        }
    }
}

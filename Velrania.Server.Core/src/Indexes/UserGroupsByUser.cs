/*
 * Map-reduce index listing, for each user id, the ids of every user group whose UserIds contains
 * that user.
 */
using System.Linq;
using Velrania.Server.Core.Attributes;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(28)]
    public class UserGroupsByUser : AbstractIndexCreationTask<Core.UserGroup, UserGroupsByUser.Result>
    {
        public class Result
        {
            public string[] UserGroupIds { get; set; }
            public string UserId { get; set; }
        }

        public UserGroupsByUser()
        {
            // The nested from emits one entry per member, so a group with three users yields three
            // entries and a group with no users yields none.
            Map = groups => from g in groups
                            from user in g.UserIds
                            select new Result
                            {
                                UserId = user,
                                UserGroupIds = new[] { g.Id },
                            };
            // Grouping on the anonymous UserId key merges the entries; for example, user U in
            // groups A and B gives U with [A, B].
            Reduce = results => from r in results
                                group r by new { r.UserId } into result
                                select new Result
                                {
                                    UserId = result.Key.UserId,
                                    UserGroupIds = result.SelectMany(x => x.UserGroupIds).ToArray(),
                                };
            Index(r => r.UserId, FieldIndexing.Default);
        }
    }
}

/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the UserGroup document the row names and
 * projects it as UserGroup, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;

namespace Velrania.Server.Core.Transformers
{
    public class UserGroupWithUsersTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public UserGroupWithUsersTransformer()
        {
            TransformResults = results => from r in results
                                          let d = LoadDocument<UserGroup>(r.EntityId)
                                          select d;
        }
    }
}

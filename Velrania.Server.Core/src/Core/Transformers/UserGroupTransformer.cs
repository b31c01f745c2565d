/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the UserGroup document the row names and
 * projects it as UserGroupDto, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Transformers
{
    public class UserGroupTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public UserGroupTransformer()
        {
            TransformResults = results => from r in results
                                          let d = LoadDocument<UserGroup>(r.EntityId)
                                          select new
                                          {
                                              Id = r.EntityId,
                                              Name = d.Name,
                                              HubId = d.OwningId
                                          };
        }
    }
}

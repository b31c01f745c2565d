/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the User document the row names and
 * projects it as UserDto, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Transformers
{
    public class UserTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public UserTransformer()
        {
            TransformResults = results => from r in results
                                          let d = LoadDocument<User>(r.EntityId)
                                          select new
                                          {
                                              Id = r.EntityId,
                                              Username = d.Username,
                                              Email = d.Email,
                                              Name = d.Name,
                                              IsActive = d.IsActive,
                                              IsLockedOut = d.IsLockedOut,
                                              Profile = d.Profile,
                                              IsPasswordSet = d.PasswordHash != null
                                          };
        }
    }
}

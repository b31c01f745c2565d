/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the Dashboard document the row names and
 * projects it as Dashboard, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;

namespace Velrania.Server.Core.Transformers
{
    public class DashboardTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public DashboardTransformer()
        {
            TransformResults = results => from r in results
                                          let d = LoadDocument<Dashboard>(r.EntityId)
                                          select d;
        }
    }
}

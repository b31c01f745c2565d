/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the DashboardGroup document the row names and
 * projects it as DashboardGroupDto, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Transformers
{
    public class DashboardGroupTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public DashboardGroupTransformer()
        {
            TransformResults = results => from r in results
                                          let d = LoadDocument<DashboardGroup>(r.EntityId)
                                          select new
                                          {
                                              Id = r.EntityId,
                                              Name = d.Name,
                                              HubId = d.HubId,
                                              Index = d.Index
                                          };
        }
    }
}

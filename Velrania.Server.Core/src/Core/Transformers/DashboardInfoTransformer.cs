/*
 * A RavenDB transformer over SecureItemsLookup rows: loads the Dashboard document the row names and
 * projects it as DashboardInfoDto, taking the id from the row.
 */
using System.Linq;
using Raven.Client.Indexes;
using Velrania.Server.Indexes;
using Velrania.Server.Core.Dto;

namespace Velrania.Server.Core.Transformers
{
    /// <summary>
    /// The light form for listing dashboards: DashboardTransformer returns the whole Dashboard
    /// document, while this one copies only the members named below.
    /// </summary>
    public class DashboardInfoTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>
    {
        public DashboardInfoTransformer()
        {
            // Hidden is copied, not tested, so hidden dashboards still come back and any filtering
            // on it falls to the caller.
            TransformResults = results => from r in results
                                          let d = LoadDocument<Dashboard>(r.EntityId)
                                          select new
                                          {
                                              // Index and DashboardGroupId are passed on as
                                              // stored; nothing here sorts or groups the results
                                              // by them.
                                              Id = r.EntityId,
                                              Guid = d.Guid,
                                              Name = d.Name,
                                              Description = d.Description,
                                              DashboardGroupId = d.DashboardGroupId,
                                              DefinitionVersion = d.DefinitionVersion,
                                              Index = d.Index,
                                              Hidden = d.Hidden
                                          };
        }
    }
}

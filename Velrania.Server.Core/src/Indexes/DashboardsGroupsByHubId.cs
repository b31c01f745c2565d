/*
 * Builds a RavenDB index whose map projects each DashboardGroup document to its HubId alone, so
 * queries can filter groups on that one field.
 */
using System.Linq;
using Velrania.Server.Core.Attributes;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(28)]
    public class DashboardsGroupsByHubId : AbstractIndexCreationTask<Core.DashboardGroup>
    {
        public DashboardsGroupsByHubId()
        {
            // Only HubId is mapped, so queries on any other field can't be served by this index.
            Map = groups => from g in @groups
                            select new
                                {
                                    g.HubId,
                                };

            Index(x => x.HubId, FieldIndexing.NotAnalyzed);
        }
    }
}

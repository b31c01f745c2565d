/*
 * Builds a RavenDB map index over data connections on their KPI flag, hub and container, so
 * queries can filter on these fields without reading each document.
 */
using Velrania.Server.Core.Data;
using Raven.Client.Indexes;
using System.Linq;

namespace Velrania.Server.Indexes
{
    public class DataConnectionsByKpiStatus : AbstractIndexCreationTask<DataConnection>
    {
        public DataConnectionsByKpiStatus()
        {
            Map = dataconnections => from dc in dataconnections
                                     select new
                                     {
                                         dc.IsKpi,
                                         dc.HubId,
                                         dc.ContainerId
                                     };

            Index(x => x.IsKpi, Raven.Abstractions.Indexing.FieldIndexing.Default);
            // Hub and container ids are indexed whole and untokenized, so they match only exactly;
            // HubId is also stored so queries can read it from the index.
            Index(x => x.HubId, Raven.Abstractions.Indexing.FieldIndexing.NotAnalyzed);
            Index(x => x.ContainerId, Raven.Abstractions.Indexing.FieldIndexing.NotAnalyzed);
            Store(x => x.HubId, Raven.Abstractions.Indexing.FieldStorage.Yes);
        }
    }
}

/*
 * Defines a map-only index with one entry per data view, holding its schedule, active flag, name
 * and the ids of its hub, connection and KPI, so views can be filtered on any of these.
 */
using Velrania.Server.Core.Data;
using Raven.Abstractions.Indexing;
using System.Linq;

namespace Velrania.Server.Indexes
{
    /// <summary>
    /// Represents an index used to find updateable data views.
    /// </summary>
    public class UpdatableDataViews : Raven.Client.Indexes.AbstractIndexCreationTask<DataView>
    {
        public UpdatableDataViews()
        {
            this.Map = views => from v in views
                                select new
                                {
                                    v.Id,
                                    v.NextRunTime,
                                    v.IsActive,
                                    v.HubId,
                                    v.Name,
                                    v.DataConnectionId,
                                    v.KpiId
                                };

            // Id fields are NotAnalyzed so they match whole and exactly rather than as split
            // terms.
            this.Index(x => x.Id, FieldIndexing.NotAnalyzed);
            this.Index(x => x.HubId, FieldIndexing.NotAnalyzed);
            this.Index(x => x.IsActive, FieldIndexing.Default);
            // NextRunTime is indexed so it can be compared against a cutoff time in range queries.
            this.Index(x => x.NextRunTime, FieldIndexing.Default);
            this.Index(x => x.Name, FieldIndexing.Default);
            this.Index(x => x.DataConnectionId, FieldIndexing.NotAnalyzed);
            this.Index(x => x.KpiId, FieldIndexing.NotAnalyzed);
        }
    }
}

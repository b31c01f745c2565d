/*
 * Counts dashboard groups per hub. The map emits Count 1 for each group, and the reduce sums these
 * per HubId, so a hub with three groups becomes one result with Count 3.
 */
using System;
using System.Linq;

using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using Velrania.Server.Core.Attributes;

namespace Velrania.Server.Indexes
{
    /// <summary>
    /// Number of dashboard groups in each hub
    /// </summary>
    [IndexOrTransformDepricated(28)]
    public class DashboardGroupCountByHub : AbstractIndexCreationTask<Core.DashboardGroup, DashboardGroupCountByHub.Result>
    {
        public class Result
        {
            public string HubId { get; set; }
            public int Count { get; set; }
        }

        public DashboardGroupCountByHub()
        {
            Map = dashboardgroups => from dg in dashboardgroups
                        select new Result {
                            HubId = dg.HubId,
                            Count = 1
                        };

            // The reduce emits the same shape as the map, because RavenDB can feed reduced results
            // back into the reduce.
            Reduce = results => from r in results
                                group r by r.HubId into g
                                select new Result {
                                    HubId = g.Key,
                                    Count = g.Sum(x => x.Count)
                                };

            // HubId is indexed as one whole term, so queries must give the exact id.
            Index(x => x.HubId, FieldIndexing.NotAnalyzed);
        }

    }
}

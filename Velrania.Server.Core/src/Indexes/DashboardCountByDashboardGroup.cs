/*
 * Counts dashboards per dashboard group: the map emits one row with Count 1 per dashboard, and
 * reduce sums them per group id into the shared Result shape.
 */
using Velrania.Server.Core;
using Velrania.Server.Core.Attributes;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using System.Linq;


namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(28)]
    public class DashboardCountByDashboardGroup : AbstractIndexCreationTask<Dashboard, DashboardCountByDashboardGroup.Result>
    {
        public DashboardCountByDashboardGroup()
        {
            Map = dashboards => from d in dashboards
                                select new Result
                                {
                                    DashboardGroupId = d.DashboardGroupId,
                                    Count = 1
                                };

            Reduce = results => from r in results
                                group r by r.DashboardGroupId into g
                                select new Result
                                {
                                    DashboardGroupId = g.Key,
                                    Count = g.Sum(x => x.Count)
                                };

            // Group id is one whole term for exact lookups.
            Index(x => x.DashboardGroupId, FieldIndexing.NotAnalyzed);
        }

        public class Result
        {
            public int Count { get; set; }
            public string DashboardGroupId { get; set; }
        }
    }
}

/*
 * Counts dashboards per hub: the map gives each dashboard a row with Count 1, and reduce adds
 * Count per hub id, using Result for both stages.
 */
using Velrania.Server.Core;
using Velrania.Server.Core.Attributes;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using System.Linq;


namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(28)]
    public class DashboardCountByHub : AbstractIndexCreationTask<Dashboard, DashboardCountByHub.Result>
    {
        public DashboardCountByHub()
        {
            Map = dashboards => from d in dashboards
                                select new Result
                                {
                                    HubId = d.HubId,
                                    Count = 1
                                };

            Reduce = results => from r in results
                                group r by r.HubId into g
                                select new Result
                                {
                                    // Reduce output must fit its own input, as it may be reduced
                                    // again; so Count is summed: rows 1, 1, 1 give 3, and 3 with 2
                                    // gives 5.
                                    HubId = g.Key,
                                    Count = g.Sum(x => x.Count)
                                };

            Index(x => x.HubId, FieldIndexing.NotAnalyzed);
        }

        public class Result
        {
            public int Count { get; set; }
            public string HubId { get; set; }
        }
    }
}

/*
 * Builds a map-reduce index with one entry per dashboard and related-KPI link, keeping the link's
 * position for ordering. The map fans each dashboard out over RelatedKpis, the reduce merges
 * entries equal in every field, and the remaining calls set sorting, storage and indexing on the
 * fields.
 */
using Velrania.Server.Core;
using Raven.Abstractions.Indexing;
using System.Linq;

namespace Velrania.Server.Indexes
{
    /// <summary>
    /// Orders the related dashboards by a KPI action by the index.
    /// </summary>
    public class OrderedRelatedDashboardsByKpi : Raven.Client.Indexes.AbstractIndexCreationTask<Dashboard, OrderedRelatedDashboardsByKpi.Result>
    {
        public class Result
        {
            public string DashboardId { get; set; }
            public string Guid { get; set; }
            public string KpiId { get; set; }
            public int Index { get; set; }
            public string Name { get; set; }
        }

        public OrderedRelatedDashboardsByKpi ()
        {
            // Three RelatedKpis entries give three results, and a dashboard with none has no entry
            // at all.
            this.Map = dashboards => from d in dashboards
                                     from kpi in d.RelatedKpis
                                     select new Result
                                     {
                                         DashboardId = d.Id,
                                         Guid = d.Guid,
                                         KpiId = kpi.KpiId,
                                         Index = kpi.Index,
                                         Name = d.Name
                                     };

            // Grouping by the whole record merges only exact duplicates, and each output is copied
            // from the key.
            this.Reduce = results => from r in results
                                     group r by r
                                         into g
                                     select new Result
                                     {
                                         Index = g.Key.Index,
                                         KpiId = g.Key.KpiId,
                                         DashboardId = g.Key.DashboardId,
                                         Guid = g.Key.Guid,
                                         Name = g.Key.Name
                                     };
            // Int sorting orders positions numerically, so 2 comes before 10, unlike text order.
            this.Sort(x => x.Index, SortOptions.Int);
            // Name is stored so queries can read it without loading the dashboard.
            this.Store(x => x.Name, FieldStorage.Yes);
            this.Index(x => x.Index, FieldIndexing.Default);
            this.Index(x => x.KpiId, FieldIndexing.Default);
        }
    }
}

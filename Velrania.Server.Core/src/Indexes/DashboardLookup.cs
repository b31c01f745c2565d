/*
 * Builds a map-reduce index with one entry per dashboard, holding its id, GUID, last change time
 * and data source list. The map repeats a dashboard once for each of its data source items. The
 * reduce folds those copies back together by id, GUID and Modified, keeping the list from the
 * first copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;
using Velrania.Server.Core;
using Velrania.Server.Core.Attributes;

namespace Velrania.Server.Indexes
{
    /// <summary>
    /// Represents index to find all dashboard instances, with main meta data, by dashboard GUID.
    /// This is used for faster lookup of dashboards for different operations
    /// </summary>
    [IndexOrTransformDepricated(28)]
    public class DashboardLookup : AbstractIndexCreationTask<Core.Dashboard, DashboardLookup.Result>
    {
        /// <summary>
        /// Represents the index result
        /// </summary>
        public class Result
        {
            public string DashboardId { set; get; }
            public DateTime Modified { set; get; }
            public string Guid { set; get; }
            public IList<DashboardDataSource> DataSources { set; get; }
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public DashboardLookup()
        {
            // Because the map walks DataSourceItems, padded to one element when empty, every
            // dashboard emits at least one entry. A dashboard with three items emits three identical entries.
            Map = dashboards =>
                 from d in dashboards
                 from ds in d.DataSourceItems.DefaultIfEmpty()
                 select new Result
                 {
                     DashboardId = d.Id,
                     Guid = d.Guid,
                     Modified = d.Modified,
                     DataSources = d.DataSourceItems
                 };

            // All copies from one dashboard share id, GUID and Modified, so they land in one
            // group. Each copy carries the same list, so taking the first loses nothing.
            Reduce = results => from r in results
                                group r by new Result
                                {
                                    DashboardId = r.DashboardId,
                                    Guid = r.Guid,
                                    Modified = r.Modified
                                } into g
                                select new Result
                                {
                                    DashboardId = g.Key.DashboardId,
                                    Guid = g.Key.Guid,
                                    Modified = g.Key.Modified,
                                    DataSources = g.First().DataSources
                                };

            Sort(x => x.Modified, SortOptions.String);
            Index(x => x.Guid, FieldIndexing.Default);
        }
    }
}

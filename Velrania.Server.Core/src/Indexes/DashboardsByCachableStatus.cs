/*
 * Builds a RavenDB multi-map index that gives one result per data view, keyed by "dataview:" plus
 * the view's Guid. Each dashboard contributes entries carrying its id. Each view contributes one
 * entry carrying its own cacheable flag. The reduce merges all entries that share a key.
 */
namespace Velrania.Server.Indexes
{
    using System;
    using System.Linq;
    using Raven.Client.Indexes;
    using Velrania.Server.Core;
    using Velrania.Server.Core.Data;

    public class DashboardsByCachableStatus : AbstractMultiMapIndexCreationTask<DashboardsByCachableStatus.Result>
    {
        public DashboardsByCachableStatus()
        {
            // Emits one entry per data source item, and only for dashboards with CanCacheData set.
            // These entries are always Cacheable, so they can never turn a group false.
            AddMap<Dashboard>(dashboards => from d in dashboards
                                            from ds in d.DataSourceItems
                                            where d.CanCacheData
                                            select new
                                            {
                                                DashboardIds = new[] { d.Id },
                                                ItemId = "dataview:" + ds.Guid,
                                                Cacheable = true
                                            });

            AddMap<DataView>(dataviews => from dv in dataviews
                                          select new
                                          {
                                              // The view entry adds no dashboard ids. Its fields
                                              // mirror the dashboard map so both can feed one
                                              // reduce.
                                              DashboardIds = (string[])null,
                                              ItemId = "dataview:" + dv.Guid,
                                              Cacheable = (dv.Parameters == null || dv.Parameters.Count() == 0) && dv.AllowClientCaching
                                          });

            // For example, a cacheable view entry plus two dashboard entries yields both ids and
            // true. A non-cacheable view entry makes All false.
            Reduce = results => from r in results
                                group r by r.ItemId into g
                                select new
                                {
                                    ItemId = g.Key,
                                    DashboardIds = g.SelectMany(x => x.DashboardIds).Distinct().ToArray(),
                                    Cacheable = g.All(x => x.Cacheable)
                                };
        }

        /// <summary>
        /// The property names must match the map and reduce output fields.
        /// </summary>
        public class Result
        {
            public string[] DashboardIds { get; set; }
            public string ItemId { get; set; }
            public bool Cacheable { get; set; }
        }
    }
}

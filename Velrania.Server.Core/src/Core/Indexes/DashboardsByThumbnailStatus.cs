/*
 * Indexes dashboards that have a thumbnail request pending. The map copies each dashboard's id,
 * Guid, Modified time and ThumbnailRequested flag. The reduce then drops rows whose flag is false
 * and groups the rest by Guid, so only flagged dashboards appear in the index results.
 */
namespace Velrania.Server.Core.Indexes
{
    using System;
    using System.Linq;
    using Raven.Abstractions.Indexing;
    using Raven.Client.Indexes;

    public class DashboardsByThumbnailStatus : AbstractIndexCreationTask<Dashboard, DashboardsByThumbnailStatus.Result>
    {
        public class Result
        {
            public string DashboardId { get; set; }
            public string DashboardGuid { get; set; }
            public DateTime Modified { get; set; }
            public bool ThumbnailRequested { get; set; }
        }

        public DashboardsByThumbnailStatus()
        {
            Map = dashboards => from d in dashboards
                                select new Result
                                {
                                    DashboardGuid = d.Guid,
                                    DashboardId = d.Id,
                                    Modified = d.Modified,
                                    ThumbnailRequested = d.ThumbnailRequested
                                };

            // Every dashboard is mapped, but rows whose flag is false are discarded here.
            Reduce = results => from r in results
                                where r.ThumbnailRequested
                                group r by r.DashboardGuid into g
                                select new Result
                                {
                                    DashboardGuid = g.Key,
                                    DashboardId = g.Single().DashboardId,
                                    Modified = g.Single().Modified,
                                    ThumbnailRequested = g.Single().ThumbnailRequested
                                };

            // The field is named by string, so renaming the DashboardGuid property in Result means
            // changing this string too.
            Index("DashboardGuid", FieldIndexing.Default);
        }
    }
}

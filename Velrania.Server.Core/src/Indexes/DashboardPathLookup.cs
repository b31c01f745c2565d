/*
 * Names an index over dashboards with a result shape that pairs a dashboard guid with its
 * dashboard, group and hub names.
 */
using System.Linq;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

using Velrania.Server.Core;

namespace Velrania.Server.Indexes
{
    /// <summary>
    /// Indexes each dashboard as a Result row with its guid and name plus the names of its group
    /// and hub, which the map loads through the dashboard's group and hub ids. Every field is
    /// stored, so queries can read these names from the index without loading the documents.
    /// </summary>
    public class DashboardPathLookup : AbstractIndexCreationTask<Dashboard, DashboardPathLookup.Result>
    {
        public DashboardPathLookup()
        {
            // LoadDocument makes the index track the group and hub documents, so renaming either
            // re-indexes the dashboards that point to it.
            Map = dashboards => from d in dashboards
                                let g = LoadDocument<DashboardGroup>(d.DashboardGroupId)
                                let h = LoadDocument<Hub>(d.HubId)
                                select new Result
                                {
                                    DashboardGuid = d.Guid,
                                    DashboardName = d.Name,
                                    GroupName = g.Name,
                                    HubName = h.Name
                                };

            StoreAllFields(FieldStorage.Yes);
        }

        public class Result
        {
            public string DashboardGuid { get; set; }
            public string DashboardName { get; set; }
            public string GroupName { get; set; }
            public string HubName { get; set; }
        }
    }
}

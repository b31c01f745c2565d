/*
 * Names an index over dashboards with a result shape that pairs a dashboard guid with its
 * dashboard, group and hub names.
 */
using Raven.Client.Indexes;

using Velrania.Server.Core;

namespace Velrania.Server.Indexes
{
    public class DashboardPathLookup : AbstractIndexCreationTask<Dashboard, DashboardPathLookup.Result>
    {
        public class Result
        {
            public string DashboardGuid { get; set; }
            public string DashboardName { get; set; }
            public string GroupName { get; set; }
            public string HubName { get; set; }
        }
    }
}

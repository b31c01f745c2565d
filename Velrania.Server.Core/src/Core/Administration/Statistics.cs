/*
 * Holds one snapshot of usage counts taken at Collected. Data connections and data views are also
 * broken down in dictionaries keyed by type name. No constructor runs, so both dictionaries stay
 * null until they are assigned.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Server.Core.Administration
{
    public class Statistics
    {
        public DateTime Collected { get; set; }
        public int TotalUsers { get; set; }
        public int ActivatedUsers { get; set; }
        public int TotalHubs { get; set; }
        public int TotalDashboardGroups { get; set; }
        public int TotalDashboards { get; set; }
        public int TotalUserGroups { get; set; }
        public int TotalDataConnections { get; set; }
        public Dictionary<string, int> DataConnectionsByType { get; set; }
        public int TotalDataViews { get; set; }
        public Dictionary<string, int> DataViewsByType { get; set; }

    }
}

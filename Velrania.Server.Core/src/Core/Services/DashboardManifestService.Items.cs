/*
 * GetManifestItems: what a user's manifest holds, as the dictionary GetManifestDto and the REST
 * manifest read. Hubs, DashboardGroups, Dashboards, the top-level Kpis of the hubs' KPI groups
 * (with group name, index and culture) and the Themes (the server's first theme asset and each
 * hub's). With permissions it adds the ids of the hubs where the user may publish (HubsPublish)
 * and manage groups (HubsManage), and the guids of the dashboards the user may update and delete
 * (DashboardsManage); without, those three are null.
 */
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Velrania.Server.Core.Services
{
    public partial class DashboardManifestService
    {
        /// <summary>
        /// Walks each hub the user can see, then that hub's groups, then each group's dashboards,
        /// so every list keeps that nesting order. withpermissions only gates the extra access
        /// checks and the three permission lists; the content lists are filled either way.
        /// </summary>
        public object GetManifestItems(string execid, bool withpermissions)
        {
            var sw = Stopwatch.StartNew();

            var hubs = _hubs.GetHubs(execid, false).ToArray();
            var groups = new List<DashboardGroupDto>();
            var dashboards = new List<Dashboard>();
            var kpis = new List<KpiDto>();
            var hubspublish = new List<string>();
            var hubsmanage = new List<string>();
            var dashboardsmanage = new List<string>();

            foreach (var hub in hubs)
            {
                var hubgroups = _groups.GetGroupsInHub(execid, hub.Id, false).ToArray();
                groups.AddRange(hubgroups);

                if (withpermissions)
                {
                    // CheckAccess returns a dictionary keyed by each operation's auth string, and
                    // indexing it with CrudDashboardGroup reads that one result.
                    if (_auth.CheckAccess(hub.Id, execid, Hub.Operation.CrudDashboardGroup)[Hub.Operation.CrudDashboardGroup.ToAuthString()])
                    {
                        hubsmanage.Add(hub.Id);
                    }
                }

                // Becomes true once the user may publish in at least one group of the hub, which
                // puts the hub in HubsPublish. It stays false when withpermissions is false,
                // because grouppublish is then false for every group.
                var publish = false;
                foreach (var group in hubgroups)
                {
                    var grouppublish = withpermissions && _auth.CheckAccess(group.Id, execid, DashboardGroup.Operation.PublishDashboard)[DashboardGroup.Operation.PublishDashboard.ToAuthString()];
                    publish |= grouppublish;

                    foreach (var dashboard in _dashboards.GetDashboardsInGroup(execid, group.Id))
                    {
                        dashboards.Add(dashboard);

                        // A dashboard counts as manageable when the user may publish in its group,
                        // or when every checked operation, UpdateDashboard and DeleteDashboard, is
                        // granted on it. Because grouppublish is tested first, the per-dashboard
                        // check runs only when the group grants no publishing.
                        if (withpermissions && (grouppublish || _auth.CheckAccess(dashboard.Id, execid, Dashboard.Operation.UpdateDashboard, Dashboard.Operation.DeleteDashboard).Values.All(x => x)))
                        {
                            dashboardsmanage.Add(dashboard.Guid);
                        }
                    }
                }

                if (publish)
                {
                    hubspublish.Add(hub.Id);
                }

                // The as cast gives null for any other result type, such as a message string, and
                // the hub then adds no KPIs.
                var kpigroups = _kpis.GetGroupsInHub(execid, hub.Id) as IEnumerable<DataConnectionDto>;
                if (kpigroups != null && kpigroups.Any())
                {
                    var hubkpis = _kpis.GetKpisInGroups(execid, kpigroups.Select(x => x.Id).ToArray()) as KpiDto[];
                    // Only KPIs with no ParentId are kept, and each is stamped with its hub and
                    // the name, index and culture of its KPI group. First throws if no KPI group
                    // has the KPI's GroupId.
                    foreach (var kpi in (hubkpis ?? new KpiDto[0]).Where(x => x.ParentId == null))
                    {
                        var group = kpigroups.First(x => x.Id == kpi.GroupId);
                        kpi.HubId = hub.Id;
                        kpi.GroupName = group.Name;
                        kpi.GroupIndex = group.Index;
                        kpi.Culture = group.Culture;
                        kpis.Add(kpi);
                    }
                }
            }

            int pages;
            // If the result is not this dictionary type the cast gives null and Themes becomes an
            // empty array; null entries in the dictionary are dropped.
            var themes = _assets.GetFirstForServerAndHubs(execid, "theme", Int32.MaxValue, 0, out pages) as Dictionary<string, AssetDto>;

            var items = new Dictionary<string, object>
            {
                { "Hubs", hubs },
                { "HubsPublish", withpermissions ? hubspublish.ToArray() : null },
                { "HubsManage", withpermissions ? hubsmanage.ToArray() : null },
                { "DashboardGroups", groups.ToArray() },
                { "Dashboards", dashboards.ToArray() },
                { "DashboardsManage", withpermissions ? dashboardsmanage.ToArray() : null },
                { "Kpis", kpis.ToArray() },
                { "Themes", themes == null ? new AssetDto[0] : themes.Values.Where(x => x != null).ToArray() }
            };

            _logger.Elapsed("GetManifestItems", sw);
            return items;
        }
    }
}

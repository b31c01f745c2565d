/*
 * Serializable bundle that gathers hubs, dashboard groups, dashboards, KPIs and theme assets into
 * one object. HubsPublish, HubsManage and DashboardsManage are plain string sequences, and
 * Dashboards holds Dashboard entities rather than a DTO.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class ManifestDto
    {
        public IEnumerable<HubDto> Hubs { get; set; }

        public IEnumerable<string> HubsPublish { get; set; }

        public IEnumerable<string> HubsManage { get; set; }

        public IEnumerable<DashboardGroupDto> DashboardGroups { get; set; }

        public IEnumerable<Dashboard> Dashboards { get; set; }

        public IEnumerable<string> DashboardsManage { get; set; }

        public IEnumerable<KpiDto> Kpis { get; set; }

        public IEnumerable<AssetDto> Themes { get; set; }
    }
}

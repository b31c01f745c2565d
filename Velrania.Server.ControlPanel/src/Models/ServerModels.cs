/*
 * View models for KPI pages and dashboard links: a KPI with its parent name and sub-KPIs, a KPI
 * being edited with its data connection, and a KPI with the dashboards it can be related to.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Administration;
using Velrania.Server.Core.Dto;
using Velrania.Server.ControlPanel.Controllers;
using System.Web;

namespace Velrania.Server.ControlPanel.Models {
    /// <summary>
    /// Marked Serializable, and extends the dashboard info DTO with a Url.
    /// </summary>
    [Serializable]
    public class MyDashboardInfoDto : DashboardInfoDto {
        public string Url { get; set; }
    }

    public class KpiModel {
        public string ParentName { get; set; }
        public KpiDto KPI { get; set; }
        public IEnumerable<KpiDto> SubKPIs { get; set; }
    }

    public class EditKpiModel {
        public KpiDto KPI { get; set; }
        public DataConnectionDto Group { get; set; }
        public string FinalizeText { get; set; }
    }

    public class RelatedDashboardsModel
    {
        public KpiDto KPI { get; set; }
        public IEnumerable<GroupAndDashboards> AvailableDashboards { get; set; }
        public IEnumerable<DashboardInfoDto> RelatedDashboards { get; set; }
    }
}

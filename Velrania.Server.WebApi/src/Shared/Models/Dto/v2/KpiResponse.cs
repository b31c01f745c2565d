/*
 * Response that can carry a list of KPIs, their related dashboards, or one KPI; each part is
 * optional.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class KpiResponse : Response
    {
        public IEnumerable<Kpi> Items { get; set; }

        public IEnumerable<KpiRelatedDashboard> RelatedDashboards { get; set; }

        public Kpi Kpi { get; set; }
     }
}

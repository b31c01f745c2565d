/*
 * Response that can carry a list of KPIs, a single KPI and dashboards listed as related, alongside
 * the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class KpiResponse : Response
    {
        public IEnumerable<Kpi> Items { get; set; }

        public IEnumerable<KpiRelatedDashboard> RelatedDashboards { get; set; }

        public Kpi Kpi { get; set; }
    }
}

/*
 * A v2 KPI group of a hub, per culture, with its KPIs.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class KpiGroup : ManifestItem
    {
        public IEnumerable<Kpi> Items { get; set; }
        public int Index { get; set; }
        public string Culture { get; set; }
    }
}

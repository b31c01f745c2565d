/*
 * A dashboard related to a v2 KPI, by guid and index.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class KpiRelatedDashboard
    {
        public string Guid { get; set; }
        public string Index { get; set; }
    }
}

/*
 * A v2 KPI: either its raw properties and items (dictionary format) or its display values, with its related and activity locations.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class Kpi : ManifestItem
    {
        public IDictionary<string, string> Properties { get; set; }
        public IEnumerable<KpiItem> Items { get; set; }
        public string ValueFormat { get; set; }
        public string Visualization { get; set; }
        public string Value { get; set; }
        public string Goal { get; set; }
        public int? Status { get; set; }
        public int? Trend { get; set; }
        public IEnumerable<double> TrendSet { get; set; }
        public string RelatedLocation { get; set; }
        public string ActivityLocation { get; set; }
        public int Index { get; set; }
    }
}

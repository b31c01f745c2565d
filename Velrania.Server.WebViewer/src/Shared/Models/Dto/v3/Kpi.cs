/*
 * A ManifestItem for one Kpi: Value and Goal as strings, nullable Status and Trend integers, a
 * TrendSet of doubles, format and visualization names, Properties, Items, locations and an Index.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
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

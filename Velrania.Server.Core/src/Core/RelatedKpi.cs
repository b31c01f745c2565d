/*
 * Serializable reference to a KPI by identifier, with an index for ordering.
 */
using System;

namespace Velrania.Server.Core
{
	[Serializable]
	public class RelatedKpi
	{
		public string KpiId { get; set; }
		public int Index { get; set; }
	}
}

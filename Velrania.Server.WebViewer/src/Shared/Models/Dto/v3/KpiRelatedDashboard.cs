/*
 * Links a dashboard Guid with an Index kept as a string.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class KpiRelatedDashboard
	{
		public string Guid { get; set; }

		public string Index { get; set; }
	}
}

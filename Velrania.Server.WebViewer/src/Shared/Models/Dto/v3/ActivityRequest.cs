/*
 * Carries activity query fields; only Entity (kpi/N, hub/N, N or a GUID) and Id (activity/N) are
 * format-checked.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	public class ActivityRequest : Request
	{
		public DateTime? After { get; set; }
		public DateTime? Before { get; set; }
		public string Comment { get; set; }

		[KpiOrHubOrGuid]
		public string Entity { get; set; }

		[RegularExpression("^activity/\\d+$")]
		public string Id { get; set; }

		public int Max { get; set; }
	}
}

/*
 * A ManifestItem holding Kpi entries, with its own Index and a Culture string.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class KpiGroup : ManifestItem
	{
		public IEnumerable<Kpi> Items { get; set; }

		public int Index { get; set; }

		public string Culture { get; set; }
	}
}

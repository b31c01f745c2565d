/*
 * One name-value pair, used as an entry in a Kpi's Items.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class KpiItem
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}

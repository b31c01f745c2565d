/*
 * Base for Hub, Group, Dashboard, Kpi and KpiGroup, giving each a Name, an Id and a Permissions
 * list.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class ManifestItem
	{
		public string Name { get; set; }
		public string Id { get; set; }
		public IEnumerable<Permission> Permissions { get; set; }
	}
}

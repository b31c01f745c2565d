/*
 * A ManifestItem holding a list of Dashboards and its Index among a Hub's Groups.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class Group : ManifestItem
	{
		public IEnumerable<Dashboard> Dashboards { get; set; }

		public int Index { get; set; }
	}
}

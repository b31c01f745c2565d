/*
 * A ManifestItem holding dashboard Groups and KpiGroups, plus data browse, asset browse and
 * activity locations and a Theme.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class Hub : ManifestItem
	{
		public IEnumerable<Group> Groups { get; set; }

		public IEnumerable<KpiGroup> KpiGroups { get; set; }

		public string DataBrowseLocation { get; set; }

		public string AssetBrowseLocation { get; set; }

		public string ActivityLocation { get; set; }

		public Theme Theme { get; set; }
	}
}

/*
 * One asset listed in a Dashboard's Assets: type, name, key, location and a Hash string.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class AssetItem
	{
		public string AssetType { get; set; }

		public string Name { get; set; }

		public string Key { get; set; }

		public string Location { get; set; }

		public string Hash { get; set; }
	}
}

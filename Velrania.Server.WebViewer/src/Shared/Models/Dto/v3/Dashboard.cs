/*
 * A ManifestItem describing one dashboard: its Index, style, accent and four colour strings, and
 * language. It also holds URIs for the thumbnail, definition, data sources, assets and viewer, an
 * activity location, inline Assets, Hidden and CanCacheData flags, a Modified time and a custom
 * style name.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class Dashboard : ManifestItem
	{
		public int Index { get; set; }
		public string Style { get; set; }
		public bool Accent { get; set; }
		public string Language { get; set; }
		public string TileColor { get; set; }
		public string TitleColor { get; set; }
		public string BackgroundColor { get; set; }
		public string HighlightColor { get; set; }
		public string ThumbnailUri { get; set; }
		public string DefinitionUri { get; set; }
		public string DefinitionVersion { get; set; }
		public string DataSourcesUri { get; set; }

		public IEnumerable<AssetItem> Assets { get; set; }

		public string AssetsUri { get; set; }

		public string ViewerUri { get; set; }

		public string ActivityLocation { get; set; }

		public bool Hidden { get; set; }

		public bool CanCacheData { get; set; }

		public DateTime Modified { get; set; }

		public string CustomStyleName { get; set; }
	}
}

/*
 * A v2 dashboard entry of the manifest: its display settings and the locations of its thumbnail, definition, data sources, assets and activity.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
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
        public string ThumbnailUri { get; set; }
        public string DefinitionUri { get; set; }
        public string DataSourcesUri { get; set; }
        public string AssetsUri { get; set; }
        public string ActivityLocation { get; set; }
        public bool Hidden { get; set; }
    }
}

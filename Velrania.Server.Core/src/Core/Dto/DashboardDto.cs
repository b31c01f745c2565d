/*
 * Serializable transfer object carrying a whole dashboard. It includes identity and group,
 * presentation settings such as style, accent, language and colours, and a data-caching flag. It
 * also holds the definition as a string with its version, the data source descriptions, the data
 * items, a thumbnail request flag, the modification time and the authorization path.
 */
using System;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class DashboardDto
    {
        public string Id { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DashboardGroupId { get; set; }
        public string HubId { get; set; }

        public string StyleName { get; set; }
        public string CustomStyleName { get; set; }
        public string Accent { get; set; }
        public string Language { get; set; }
        public string TileColor { get; set; }
        public string TitleColor { get; set; }
        public bool Hidden { get; set; }

        public string BackgroundColor { get; set; }
        public string HighlightColor { get; set; }
        public bool CanCacheData { get; set; }

        public string DefinitionString { get; set; }
        public string DefinitionVersion { get; set; }
        public DashboardDataSource[] DataSourceItems { get; set; }
        public DashboardDataItem[] Data { get; set; }
        public bool ThumbnailRequested { get; set; }
        public DateTime Modified { get; set; }
        public string AuthorizationPath { get; set; }

    }
}

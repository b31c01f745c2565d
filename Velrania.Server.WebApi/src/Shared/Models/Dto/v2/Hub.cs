/*
 * A v2 hub of the manifest: its dashboard groups, KPI groups, theme and browse and activity locations.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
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

/*
 * A v2 dashboard group of the manifest with its dashboards.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class Group : ManifestItem
    {
        public IEnumerable<Dashboard> Dashboards { get; set; }
        public int Index { get; set; }
    }
}

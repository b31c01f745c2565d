/*
 * Common part of the v2 manifest entries: name, id and the permissions granted on it.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class ManifestItem
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public IEnumerable<Permission> Permissions { get; set; }
    }
}

/*
 * A permission key and whether it is allowed, attached to v2 manifest entries.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class Permission
    {
        public string Key { get; set; }
        public bool Allowed { get; set; }
    }
}

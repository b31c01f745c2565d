/*
 * Holds one user group together with a flag saying whether that group has access.
 */
using Velrania.Server.Core.Dto;
using System;

namespace Velrania.Server.ControlPanel.Controllers
{
    [Serializable]
    public class GroupAccess
    {
        public UserGroupDto Group { get; set; }
        public bool HasAccess { get; set; }
    }
}

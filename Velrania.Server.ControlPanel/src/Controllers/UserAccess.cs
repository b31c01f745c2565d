/*
 * Pairs one member with a flag saying whether that member has access.
 */
using Velrania.Server.Core.Dto;
using System;

namespace Velrania.Server.ControlPanel.Controllers
{
    [Serializable]
    public class UserAccess
    {
        public MemberDto User { get; set; }
        public bool HasAccess { get; set; }
    }
}

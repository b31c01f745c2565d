/*
 * Serializable view of a hub member that combines user identity fields with activity, publisher,
 * owner and password-set flags.
 */
using System;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class MemberDto
    {
        public string UserId { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }

        public bool IsActive { get; set; }

        public bool IsPublisher { get; set; }

        public bool IsOwner { get; set; }

        [Obsolete]
        public bool IsPrimary { get; set; }

        public bool IsPasswordSet { get; set; }
    }
}

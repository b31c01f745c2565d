/*
 * Manifest returned to a signed-in client: server mode, theme and hub list, plus base locations
 * for avatar and activity requests.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class ManifestResponse : Response
    {
        public string ServerMode { get; set; }

        public string AvatarLocation { get; set; }

        public string ActivityLocation { get; set; }

        public Theme Theme { get; set; }

        public IEnumerable<Hub> Hubs { get; set; }
    }
}

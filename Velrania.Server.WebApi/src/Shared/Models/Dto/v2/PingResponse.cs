/*
 * Ping reply giving the server version and where to request sign-in tokens.
 */
using System;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class PingResponse : Response
    {
        public string Version { get; set; }

        public string AuthLocation { get; set; }
    }
}

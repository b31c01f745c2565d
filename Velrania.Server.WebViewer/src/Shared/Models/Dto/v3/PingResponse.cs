/*
 * Ping reply giving a version, an authentication location and Adfs settings.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class PingResponse : Response
    {
        public string Version { get; set; }

        public string AuthLocation { get; set; }

        public Adfs Adfs { get; set; }
    }
}

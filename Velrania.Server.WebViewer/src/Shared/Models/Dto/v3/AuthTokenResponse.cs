/*
 * Authentication reply giving a token and the location of the manifest.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class AuthTokenResponse : Response
    {
        public string Token { get; set; }

        public string ManifestLocation { get; set; }
    }
}

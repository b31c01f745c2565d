/*
 * Sign-in result: the issued token and the manifest URL to fetch next.
 */
using System;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class AuthTokenResponse : Response
    {
        public string Token { get; set; }

        public string ManifestLocation { get; set; }
    }
}

/*
 * Keep-alive reply: a response with no payload, sent once the token has been accepted.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class AuthKeepAliveResponse : Response
    {
    }
}

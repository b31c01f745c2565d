/*
 * Pairs a token id with the user it authenticates and its UTC creation time. The id is generated
 * on construction, so each new token starts with a fresh value.
 */
using System;
using Velrania.Server.Core.Util;

namespace Velrania.Server.Core
{
    /// <summary>
    /// An authentication token is a token that the client can send with requests. If the token is valid,
    /// the server associates the user with the request without forcing the user to specify username/password
    /// which simplifies the client code.
    /// </summary>
    public class AuthenticationToken
    {
        public string Id { get; set; }
        public string UserId { get; set; } //Same as the entityId of the user we are authenticating agains '/users/1234'
        public DateTime Created { get; set; }


        public AuthenticationToken()
	    {
            // Id is the string form of the value returned by CryptoUtil.CreateGuid.
            Id = CryptoUtil.CreateGuid().ToString();
            Created = DateTime.UtcNow;
	    }
    }
}

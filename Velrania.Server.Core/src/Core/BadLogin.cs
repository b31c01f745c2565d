/*
 * Builds BadLogin records whose Id joins "badlogin/", the lowercased username and a string from
 * StringUtil.GetGuidlikeString.
 */
using System;
using Velrania.Server.Core.Util;

namespace Velrania.Server.Core
{
    public class BadLogin
    {
        public string Id { get; set; }

        public static BadLogin Create(string username)
        {
            // Lowercasing gives "Alice" and "alice" the same prefix, and a null username throws
            // here.
            return new BadLogin()
                {
                    Id = string.Format("{0}{1}{2}", "badlogin/", username.ToLowerInvariant(), StringUtil.GetGuidlikeString())
                };
        }
    }

}

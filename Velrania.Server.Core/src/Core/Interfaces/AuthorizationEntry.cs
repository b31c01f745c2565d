/*
 * Carries one permission grant as four unvalidated strings, each null until set. Serializable
 * allows binary serialization of instances.
 */
namespace Velrania.Server.Core.Interfaces
{
    using System;

    [Serializable]
    public class AuthorizationEntry
    {
        public string GrantedBy { get; set; }
        public string Operation { get; set; }
        public string Operator { get; set; }
        public string Path { get; set; }
    }
}

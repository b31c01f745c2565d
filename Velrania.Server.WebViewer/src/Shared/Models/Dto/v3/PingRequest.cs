/*
 * Ping request with an Info flag and a user name string, each under its validation attribute.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System.ComponentModel.DataAnnotations;

    using Velrania.Shared.Models;

    public class PingRequest : Request
    {
        [BoolFormat]
        public bool Info { get; set; }

        [PathTraversal]
        public string User { get; set; }
    }
}

/*
 * Request contract shared across services; its only member is the settable NoCache flag.
 */
using System.ComponentModel.DataAnnotations;

using ServiceStack.ServiceHost;

namespace Velrania.Shared.Models.Dto
{
    /// <summary>
    /// Encapsulates a service request, so we can share the params among services.
    /// </summary>
    public interface IRequest
    {
        bool NoCache { get; set; }
    }
}

/*
 * Contract for requests that carry a NoCache flag.
 */
using System.Web;

namespace Velrania.Shared.Models.Dto
{
    public interface IRequest
    {
        bool NoCache { get; set; }
    }
}

/*
 * Contract for an object with a settable unique id and a method that updates its constraints.
 */
namespace Velrania.Server.Core.Interfaces
{
    public interface ICombinedConstraints
    {
        string UniqueId { get; set; }
        void UpdateConstraints();
    }
}

/*
 * Contract for a named data item with a guid, its data as a string, and a hash.
 */
namespace Velrania.Server.Core.Interfaces
{
    public interface IDataItem
    {
        string Guid { get; set; }
        string Name { get; set; }
        string Data { get; set; }
        string Hash { get; set; }
    }
}

/*
 * Internal contract that creates a DataProviderSchema for a given type name.
 */
using Velrania.Server.Core.DataProviders;
namespace Velrania.Server.Core.Interfaces
{
    internal interface IDataProviderSchemaFactory
    {
        DataProviderSchema CreateDataProviderSchema(string type);
    }
}

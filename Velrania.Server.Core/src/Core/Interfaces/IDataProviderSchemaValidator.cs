/*
 * Internal contract that checks a DataProvider against a DataProviderSchema.
 */
using Velrania.Server.Core.DataProviders;
namespace Velrania.Server.Core.Interfaces
{
    internal interface IDataProviderSchemaValidator
    {
        void Validate(DataProviderSchema schema, DataProvider provider);
    }
}

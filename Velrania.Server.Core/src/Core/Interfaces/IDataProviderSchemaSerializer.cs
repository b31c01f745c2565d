/*
 * Internal contract that reads a DataProviderSchema from a stream, using the given XML schema set.
 */
using Velrania.Server.Core.DataProviders;
using System.IO;
using System.Xml.Schema;
namespace Velrania.Server.Core.Interfaces
{
    internal interface IDataProviderSchemaSerializer
    {
        DataProviderSchema Deserialize(Stream stream, XmlSchemaSet xmlSchemaSet);
    }
}

/*
 * Sets out how data provider schemas are listed, looked up by id or type, created, merged and
 * resolved for a DataProvider, and how a connection string is parsed into a provider and checked
 * against a schema. Schemas also come as user and embedded sets, and as an XML schema set or
 * stream.
 */
using System.Collections.Generic;
using Velrania.Server.Core.DataProviders;
using System.Xml.Schema;
using System.IO;

namespace Velrania.Server.Core.Interfaces {
	public interface IDataProviderService {

		IEnumerable<DataProviderSchema> GetDataProviderSchemas();
		IEnumerable<DataProviderSchema> GetDataProviderSchemas(string type);
		DataProviderSchema GetDataProviderSchema(string id);
		DataProviderSchema CreateDataProviderSchema(string type, DataProvider provider);
		DataProviderSchema MergeDataProviderSchema(string type,DataProviderSchema schema,DataProvider provider);
		DataProviderSchema ResolveDataProviderSchema(string type, DataProvider provider);

		DataProvider ParseConnectionString(string type, string connectionString);

		/// <summary>
		/// Nothing is returned, so a failed check can only show itself by throwing or through side
		/// effects.
		/// </summary>
		void ValidateDataProvider(DataProviderSchema schema,DataProvider provider);

		IEnumerable<DataProviderSchema> GetUserDataProviderSchemas();
		IEnumerable<DataProviderSchema> GetEmbeddedDataProviderSchemas();
		XmlSchemaSet GetXmlSchemaSet();

		Stream GetXmlSchemaStream();
	}
}

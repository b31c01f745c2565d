/*
 * Describes one kind of data provider, as loaded from XML, and converts between its connection
 * strings and property lists. The base class has no connection-string format: it throws
 * NotSupportedException when asked to parse or build, and it never resolves a provider. Subclasses
 * override these and delegate to the generic helpers, passing an ADO.NET DbConnectionStringBuilder
 * type, so key spelling and value formats follow that builder's rules.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class DataProviderSchema
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Type { get; set; }
		public bool Enabled { get; set; }
		public IEnumerable<DataProviderSchemaProperty> Properties { get; set; }

		public virtual DataProvider ParseConnectionString(string connectionString)
		{
			throw new NotSupportedException();
		}

		public virtual string BuildConnectionString(DataProvider provider)
		{
			throw new NotSupportedException();
		}

		public virtual bool TryResolve(DataProvider provider)
		{
			// Subclasses return true when the given provider's properties belong to this schema.
			return false;
		}

		protected DataProvider ParseConnectionString<T>(string connectionString) where T : DbConnectionStringBuilder, new()
		{
			if (connectionString == null)
			{
				throw new ArgumentNullException("connectionString");
			}

			List<DataProviderProperty> properties = new List<DataProviderProperty>();
			// If the builder rejects the string, the properties collected before the failure are
			// returned instead of an exception, and often there are none.
			try 
            {
                T builder = new T();
				builder.ConnectionString = connectionString;

				foreach (KeyValuePair<string, object> connectionPair in builder)
				{
					var prop = new DataProviderProperty 
                    { 
                        Name = connectionPair.Key, 
                        Value = connectionPair.Value == null ? string.Empty : connectionPair.Value.ToString() 
                    };

					properties.Add(prop);
				}
            }
            catch (Exception)
            {
            }

			var dataProvider = new DataProvider { Properties = properties };

			return dataProvider;
		}

		protected string BuildConnectionString<T>(DataProvider provider) where T : DbConnectionStringBuilder, new()
		{
            try
            {
                T builder = new T();

                foreach (DataProviderProperty prop in provider.Properties)
                {
                    // Each property is assigned through the builder's key indexer, so an unknown
                    // key or a bad value makes the whole build fail.
                    builder[prop.Name] = prop.Value;
                }

                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // Any failure yields null rather than an exception; callers must treat null as a
                // failed build.
                return null;
            }
		}
	}
}

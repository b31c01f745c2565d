/*
 * Holds a provider's connection settings as a sequence of name-value properties, which is empty
 * rather than null when the object is newly created.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.Core.DataProviders
{
	[Serializable]
	public class DataProvider
	{
		public DataProvider()
		{
			this.Properties = Enumerable.Empty<DataProviderProperty>();
		}

		public IEnumerable<DataProviderProperty> Properties { get; set; }
	}
}

/*
 * Describes one data source: its Name, Guid and Type, its Parameters, a data item location, a
 * Hash, a flag allowing data caching, and DateTimeColumn and TimeUnit strings.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DataSourceItem
	{
		public string Name { get; set; }
		public string Guid { get; set; }
		public string Type { get; set; }
		public bool EnableDataCache { get; set; }
		public IEnumerable<DataItemParameter> Parameters { get; set; }
		public string DataItemLocation { get; set; }
		public string Hash { get; set; }
		public string DateTimeColumn { get; set; }
		public string TimeUnit { get; set; }
	}
}

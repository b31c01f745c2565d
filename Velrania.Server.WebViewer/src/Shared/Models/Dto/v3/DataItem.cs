/*
 * One data result: Name, Guid, its DataItemParameter list, the Data as a string, and an IsComplete
 * flag.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DataItem
	{
		public string Name { get; set; }
		public string Guid { get; set; }
		public IEnumerable<DataItemParameter> Parameters { get; set; }
		public string Data { get; set; }
		public bool IsComplete { get; set; }
	}
}

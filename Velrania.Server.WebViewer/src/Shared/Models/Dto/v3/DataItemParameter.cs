/*
 * One typed parameter, with name, type and value all kept as strings.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DataItemParameter
	{
		public string Name { get; set; }

		public string Type { get; set; }

		public string Value { get; set; }
	}
}

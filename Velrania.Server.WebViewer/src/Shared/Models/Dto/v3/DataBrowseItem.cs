/*
 * One entry in a data browse listing, with Object, Type, Name, Location and Id strings.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class DataBrowseItem
	{
		public string Object { get; set; }
		public string Type { get; set; }
		public string Name { get; set; }
		public string Location { get; set; }
		public string Id { get; set; }
	}
}

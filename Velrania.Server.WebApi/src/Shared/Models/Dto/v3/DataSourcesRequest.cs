/*
 * Selects, by Guid, the dashboard whose data sources are requested.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	public class DataSourcesRequest : Request
	{
		[GuidFormat]
		public string Guid { get; set; }
	}
} 

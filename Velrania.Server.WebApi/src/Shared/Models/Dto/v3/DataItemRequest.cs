/*
 * Asks for one data item. Guid is required and also binds from the route's {guid} segment, while
 * DashboardGuid and Parameters are optional.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v3
{
	public class DataItemRequest : Request
	{
		[GuidFormat]
		[System.ComponentModel.DataAnnotations.Required]
		public string Guid { get; set; }
		[GuidFormat]
		public string DashboardGuid { get; set; }
		public System.Collections.Generic.IEnumerable<DataItemParameter> Parameters { get; set; }
	}
} 

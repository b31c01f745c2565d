/*
 * Selects, by Guid, the dashboard whose definition is requested.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	public class DefinitionRequest : Request
	{
		[GuidFormat]
		public string Guid { get; set; }
	}
} 

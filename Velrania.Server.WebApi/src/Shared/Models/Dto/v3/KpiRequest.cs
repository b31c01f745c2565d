/*
 * KPI query with three identifier shapes: Id like "kpi/42", HubId like "hub/3" or "3", and GroupId
 * like "dataconnection/9".
 */
using System.ComponentModel.DataAnnotations;

namespace Velrania.Shared.Models.Dto.v3
{
	public class KpiRequest : Request
	{
		[RegularExpression("^kpi/\\d+$")]
		public string Id { get; set; }
		[RegularExpression("^(hub/)?\\d+$")]
		public string HubId { get; set; }
		[RegularExpression("^dataconnection/\\d+$")]
		public string GroupId { get; set; }
		[PathTraversal]
		public string KpiFormat { get; set; }
	}
} 

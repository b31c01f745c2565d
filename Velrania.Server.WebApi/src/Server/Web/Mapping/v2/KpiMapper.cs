/*
 * AutoMapper profile for v2 KPIs, with the rules of the v3 profile: display fields come from the
 * KPI's CurrentValues (null when a key is missing), Visualization from its Properties ("none"
 * when missing), Items from every CurrentValues entry, and Properties by name. Related dashboard
 * index results map by matching member names.
 */
using System.Collections.Generic;
using AutoMapper;
using Raven.Imports.Newtonsoft.Json;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Indexes;
using Velrania.Shared.Models.Dto.v2;

namespace Velrania.Server.Web.Mapping.v2
{
	public class KpiMapper : Profile
	{
		protected override void Configure()
		{
			CreateMap<KpiDto, Kpi>()
				.ForMember(x => x.Items, a => a.MapFrom(s => s.CurrentValues))
				.ForMember(x => x.ValueFormat, a => a.ResolveUsing(s => s.Properties.ContainsKey("ValueFormat") ? s.Properties["ValueFormat"] : null))
				.ForMember(x => x.Visualization, a => a.ResolveUsing(s => !s.Properties.ContainsKey("Visualization") || s.Properties["Visualization"] == null ? "none" : s.Properties["Visualization"]))
				.ForMember(x => x.RelatedLocation, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("RelatedLocation") ? s.CurrentValues["RelatedLocation"] : null))
				.ForMember(x => x.Value, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("Value") ? s.CurrentValues["Value"] : null))
				.ForMember(x => x.Goal, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("Goal") ? s.CurrentValues["Goal"] : null))
				.ForMember(x => x.Status, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("Status") ? s.CurrentValues["Status"].SafeConvertToNullableInt() : null))
				.ForMember(x => x.Trend, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("Trend") ? s.CurrentValues["Trend"].SafeConvertToNullableInt() : null))
				.ForMember(x => x.TrendSet, a => a.ResolveUsing(s =>
				{
					if (!s.CurrentValues.ContainsKey("TrendSet"))
						return null;
					try
					{
						return JsonConvert.DeserializeObject<double[]>(s.CurrentValues["TrendSet"]);
					}
					catch
					{
						return null;
					}
				}));

			CreateMap<KeyValuePair<string, string>, KpiItem>()
				.ConstructUsing((ResolutionContext x) => new KpiItem
				{
					Name = ((KeyValuePair<string, string>)x.SourceValue).Key,
					Value = ((KeyValuePair<string, string>)x.SourceValue).Value
				});

			CreateMap<OrderedRelatedDashboardsByKpi.Result, KpiRelatedDashboard>();
		}
	}
}

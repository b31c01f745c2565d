/*
 * Registers AutoMapper rules that turn stored connection, indicator and index-result records into
 * the v3 client types. An indicator's Items come from its CurrentValues dictionary, with each
 * key/value pair becoming a KpiItem through the pair rule below. Named entries of CurrentValues
 * and Properties are also lifted into dedicated fields. A missing key yields null rather than
 * throwing, except Visualization, which falls back to "none".
 */
using Velrania.Server.Core.Extensions;
using AutoMapper;

namespace Velrania.Server.Web.Mapping.v3
{
    public class KpiMapper : Profile
    {
        /// <summary>
        /// Each CreateMap only records a rule here; source values are read later, per object, when
        /// a mapping runs.
        /// </summary>
        protected override void Configure()
        {
            CreateMap<Core.Dto.DataConnectionDto, Shared.Models.Dto.v3.KpiGroup>();

            CreateMap<Core.Dto.KpiDto, Shared.Models.Dto.v3.Kpi>()
                .ForMember(x => x.Items, a => a.MapFrom(s => s.CurrentValues))
                .ForMember(x => x.ValueFormat, a => a.ResolveUsing(s => s.Properties.ContainsKey("ValueFormat") ? s.Properties["ValueFormat"] : null))
                .ForMember(x => x.Visualization, a => a.ResolveUsing(s =>
                    {
                        var props = s.Properties;
                        // A missing key and a stored null both give "none", so Visualization is
                        // never null, unlike ValueFormat, which stays null when its key is absent.
                        return props.Keys.Contains("Visualization") && props["Visualization"] != null ? props["Visualization"] : "none";
                    }))
                .ForMember(x => x.RelatedLocation, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("RelatedLocation") ? s.CurrentValues["RelatedLocation"] : null))
                .ForMember(x => x.Value, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("Value") ? s.CurrentValues["Value"] : null))
                .ForMember(x => x.Goal, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("Goal") ? s.CurrentValues["Goal"] : null))
                .ForMember(x => x.Status, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("Status") ? s.CurrentValues["Status"].SafeConvertToNullableInt() : null))
                .ForMember(x => x.Trend, a => a.ResolveUsing(s => s.CurrentValues.ContainsKey("Trend") ? s.CurrentValues["Trend"].SafeConvertToNullableInt() : null))
                .ForMember(x => x.TrendSet, a => a.ResolveUsing(s =>
                    {
                        if (!s.CurrentValues.ContainsKey("TrendSet"))
                            return null;
                        // TrendSet holds JSON array text, e.g. "[1.5,2,3]" becomes a three-element
                        // double array; any parse failure is swallowed and gives null, so one
                        // malformed history cannot fail the whole indicator mapping.
                        try
                        {
                            return Raven.Imports.Newtonsoft.Json.JsonConvert.DeserializeObject<double[]>(s.CurrentValues["TrendSet"]);
                        }
                        catch
                        {
                            return null;
                        }
                    }));

            // ConstructUsing receives the resolution context, so SourceValue is cast back to the
            // pair; an entry ("Goal", "80") becomes Name "Goal", Value "80".
            CreateMap<System.Collections.Generic.KeyValuePair<string, string>, Shared.Models.Dto.v3.KpiItem>()
                .ConstructUsing(x => new Shared.Models.Dto.v3.KpiItem() { Name = ((System.Collections.Generic.KeyValuePair<string, string>)x.SourceValue).Key, Value = ((System.Collections.Generic.KeyValuePair<string, string>)x.SourceValue).Value });

			// No member options, so fields are copied by matching names.
			CreateMap<Indexes.OrderedRelatedDashboardsByKpi.Result, Shared.Models.Dto.v3.KpiRelatedDashboard>();
        }
    }
}

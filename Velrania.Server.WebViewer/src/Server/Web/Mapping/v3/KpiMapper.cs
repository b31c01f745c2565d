/*
 * Registers AutoMapper maps that turn stored indicator records into web API models. The indicator
 * map takes most display fields from two string-keyed collections, Properties and CurrentValues.
 * When a key is missing, the field becomes null, except Visualization, which becomes "none". Items
 * is filled from every CurrentValues entry through the key/value pair map further down, so that
 * map must be registered in this profile too.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Indexes;
using Velrania.Shared.Models.Dto.v3;
using Raven.Imports.Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.Web.Mapping.v3
{
    public class KpiMapper : Profile
    {
        protected override void Configure()
        {
            // Data group members are copied by matching property names, with no custom rules.
            this.CreateMap<DataConnectionDto, KpiGroup>();
            this.CreateMap<KpiDto, Kpi>()
                .ForMember(x => x.Items, a => a.MapFrom(s => s.CurrentValues))
                .ForMember(x => x.ValueFormat, a => a.ResolveUsing(s =>
                {
                    if (!s.Properties.ContainsKey("ValueFormat"))
                        return null;

                    return s.Properties["ValueFormat"];
                }))
                .ForMember(x => x.Visualization, a => a.ResolveUsing(s =>
                    {
                        var properties = s.Properties;
                        // Unlike the other fields, a key that is present but holds null also gives
                        // "none", so Visualization is never null.
                        if (!properties.Keys.Contains("Visualization") || properties["Visualization"] == null)
                            return "none";

                        return properties["Visualization"];
                    }))
                .ForMember(x => x.RelatedLocation, a => a.ResolveUsing(s =>
                {
                    // Each lookup is guarded by ContainsKey so that a record lacking the entry
                    // maps to null instead of failing on the indexer.
                    if (!s.CurrentValues.ContainsKey("RelatedLocation"))
                        return null;

                    return s.CurrentValues["RelatedLocation"];
                }))
                .ForMember(x => x.Value, a => a.ResolveUsing(s =>
                {
                    if (!s.CurrentValues.ContainsKey("Value"))
                        return null;

                    return s.CurrentValues["Value"];
                }))
                .ForMember(x => x.Goal, a => a.ResolveUsing(s =>
                {
                    if (!s.CurrentValues.ContainsKey("Goal"))
                        return null;
                    return s.CurrentValues["Goal"];

                }))
                .ForMember(x => x.Status, a => a.ResolveUsing(s =>
                {
                    if (!s.CurrentValues.ContainsKey("Status"))
                        return null;

                    // The stored text goes through SafeConvertToNullableInt, since Status is
                    // exposed as a nullable number rather than as the raw string.
                    return s.CurrentValues["Status"].SafeConvertToNullableInt();
                }))
                .ForMember(x => x.Trend, a => a.ResolveUsing(s =>
                {
                    if (!s.CurrentValues.ContainsKey("Trend"))
                        return null;

                    return s.CurrentValues["Trend"].SafeConvertToNullableInt();
                }))
                .ForMember(x => x.TrendSet, a => a.ResolveUsing(s =>
                {
                    if (!s.CurrentValues.ContainsKey("TrendSet"))
                        return null;

                    // The trend is stored as JSON text: "[1.5,2,3]" yields a three-element array,
                    // while text that is not a JSON number array is caught and yields null, so one
                    // malformed trend does not abort the whole mapping.
                    try
                    {
                        return JsonConvert.DeserializeObject<double[]>(s.CurrentValues["TrendSet"]);
                    }
                    catch
                    {
                        return null;
                    }
                }))
                ;

            // Each CurrentValues pair becomes a KpiItem, with its key as Name and its value as
            // Value; this is how Items above gets filled from the collection.
            this.CreateMap<KeyValuePair<string, string>, KpiItem>()
                .ConstructUsing((ResolutionContext x) => new KpiItem()
                    {
                        Name = ((KeyValuePair<string, string>)x.SourceValue).Key,
                        Value = ((KeyValuePair<string, string>)x.SourceValue).Value
                    }
                );

            // Related dashboard index results map by matching member names.
            this.CreateMap<OrderedRelatedDashboardsByKpi.Result, KpiRelatedDashboard>();
        }
    }
}

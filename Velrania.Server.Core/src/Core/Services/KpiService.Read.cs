/*
 * Reading several KPIs at once, each with its views keyed by KPI type as Load returns one: by id
 * (optionally only the top-level KPIs, those without a parent) or by the KPI groups they belong
 * to. KPIs in a group the user may not access are left out.
 */
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Indexes;
using Raven.Client;
using Raven.Client.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Velrania.Server.Core.Services
{
    public partial class KpiService
    {
        public object GetKpis(string execid, string[] ids, bool toplevelonly = false)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                KpiDto[] dtos;
                using (var session = _store.OpenSession())
                {
                    var kpis = session.Load<Kpi>(ids.Distinct()).Where(x => x != null);
                    if (toplevelonly)
                    {
                        kpis = kpis.Where(x => x.ParentId == null);
                    }
                    dtos = ToDtos(session, execid, kpis.ToArray());
                }

                _logger.Elapsed("GetKpis", sw);
                return dtos;
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }

        public object GetKpisInGroups(string execid, string[] groupids)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                KpiDto[] dtos;
                using (var session = _store.OpenSession())
                {
                    var kpis = session.Query<Kpi>()
                        .Where(x => x.GroupId.In(groupids))
                        .TakeAll(session)
                        .OrderBy(x => x.Index)
                        .ToArray();
                    dtos = ToDtos(session, execid, kpis);
                }

                _logger.Elapsed("GetKpisInGroups", sw);
                return dtos;
            }
            catch (Exception e)
            {
                return _logger.ExceptionAsError(e);
            }
        }

        private KpiDto[] ToDtos(IDocumentSession session, string execid, Kpi[] kpis)
        {
            var allowed = kpis.Select(x => x.GroupId).Distinct()
                .Where(x => this._auth.IsAllowed(execid, DataConnection.Operation.AccessDataConnection, x))
                .ToArray();
            kpis = kpis.Where(x => allowed.Contains(x.GroupId)).ToArray();

            var kpiids = kpis.Select(x => x.Id).ToArray();
            var views = kpiids.Length == 0
                ? new DataView[0]
                : session.Query<DataView, UpdatableDataViews>()
                    .Where(x => x.KpiId.In(kpiids))
                    .TakeAll(session)
                    .ToArray();

            return kpis.Select(kpi =>
            {
                var dto = _mapper.Map<Kpi, KpiDto>(kpi);
                dto.Views = views.Where(x => x.KpiId == kpi.Id)
                    .ToDictionary(x => x.KpiType, x => _mapper.Map<DataView, DataViewDto>(x));
                // The KPI's current values, which the apps' mappers look up by key: none are kept
                // with the KPI itself, so the set starts empty.
                dto.CurrentValues = dto.CurrentValues ?? new Dictionary<string, string>();
                return dto;
            }).ToArray();
        }
    }
}

/*
 * The paged GetHubs that the other two overloads hand off to: the hubs the user may access, sorted
 * by name, each with the user's roles in it and, with counts, its number of dashboards.
 */
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Indexes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Velrania.Server.Core.Services
{
    public partial class HubService
    {
        public IEnumerable<HubDto> GetHubs(string execid, bool withcounts, int pagesize, int page)
        {
            var sw = Stopwatch.StartNew();

            var paths = _auth.GetSecurePaths(execid, Hub.Operation.AccessHub.ToAuthString());
            var items = _auth.GetSecureItems(paths, "Hubs", orderby: x => x.Tag,
                skip: (int)Math.Min((long)page * pagesize, Int32.MaxValue), take: pagesize);

            HubDto[] dtos;

            using (var session = _store.OpenSession())
            {
                var hubs = session.Load<Hub>(items.Select(x => x.EntityId).ToArray()).Where(x => x != null).ToArray();

                dtos = _mapper.Map<Hub[], HubDto[]>(hubs);

                foreach (var dto in dtos)
                {
                    dto.Roles = _auth.GetRolesForUser<Hub, Hub.Role>(execid, dto.Id).Select(x => x.ToAuthString().ToLower()).ToArray();

                    if (withcounts)
                    {
                        var count = session.Query<ItemCounts.Result, ItemCounts>()
                            .FirstOrDefault(x => x.Parent == dto.Id && x.Item == "dashboards_in_hub");

                        dto.DashboardCount = count == null ? 0 : count.Count;
                    }
                }
            }

            _logger.Elapsed("GetHubs", sw);
            return dtos;
        }
    }
}

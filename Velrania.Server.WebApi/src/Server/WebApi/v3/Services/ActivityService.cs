/*
 * Serves the comment feed of a dashboard, indicator or hub on behalf of the token's user: it reads
 * the feed, adds to it, and edits and deletes entries. Each write goes through the activity
 * service and is then followed by a fresh read of the same feed with the request's Before, After
 * and Max values. The caller therefore gets the updated list in one round trip. Activity records
 * are mapped to the shared Activity type by the injected AutoMapper engine, and every reply passes
 * through ToOptimizedResult.
 */
using AutoMapper;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v3;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.WebApi.v3.Services
{
    [TokenRequestFilter]
    public class ActivityService : CacheAwareService
    {
        #region Constructors

        public ActivityService(IActivityService activity, IKpiService kpis, IDashboardService dashboards, IHubService hubs, IMappingEngine mapper)
        {
            _activity = activity;
            _kpis = kpis;
            _dashboards = dashboards;
            _hubs = hubs;
            _mapper = mapper;
        }

        #endregion

        #region Fields

        private readonly IActivityService _activity;
        private readonly IKpiService _kpis;
        private readonly IDashboardService _dashboards;
        private readonly IHubService _hubs;
        private readonly IMappingEngine _mapper;

        #endregion

        #region Base Methods

        public object Get(ActivityRequest request)
        {
            // The feed is read for the caller's UserId, and Before, After and Max are passed on
            // unchanged to choose the window.
            var result = _activity.GetActivities(UserId, request.Entity, request.Before, request.After, request.Max) as IEnumerable<ActivityDto>;
            var wrapper = _mapper.Map<IEnumerable<ActivityDto>, IEnumerable<Activity>>(result);
            return RequestContext.ToOptimizedResult(new ActivityResponse { Items = wrapper });
        }

        public object Post(ActivityRequest request)
        {
            if (RequiredArgsMissing(() => request.Entity))
            {
                return Error;
            }

            // The target kind is picked from the entity prefix only: "hub/5" is a hub and "kpi/5"
            // an indicator. Anything else, such as "dashboard/5" or a bare name, is treated as a
            // dashboard.
            var entityType = request.Entity.StartsWith("hub/") ? "hub" : request.Entity.StartsWith("kpi/") ? "kpi" : "dashboard";
            object target = null;

            if (entityType == "kpi")
            {
                // GetKpis takes a list, so the single id is wrapped in one. SingleOrDefault then
                // picks the one match, and the target stays null when nothing came back.
                var data = _kpis.GetKpis(UserId, new[] { request.Entity });

                if (data is KpiDto[])
                {
                    target = (data as KpiDto[]).SingleOrDefault();
                }
            }
            else if (entityType == "hub")
            {
                var data = _hubs.Load(UserId, request.Entity);

                if (data is HubDto)
                {
                    target = data as HubDto;
                }
            }
            else
            {
                // Dashboards are addressed through a guid, so the entity string is resolved first.
                // A null guid skips loading and leaves the target null.
                var guid = _dashboards.ResolveGuid(UserId, request.Entity);

                if (guid != null)
                {
                    var data = _dashboards.Load(UserId, guid);

                    if (data is DashboardDto)
                    {
                        target = data as DashboardDto;
                    }
                }
            }

            var response = new ActivityResponse();

            // When no target was loaded, the method still returns an empty response rather than an
            // error.
            if (target != null)
            {
                var result = _activity.AddComment(UserId, target, request.Comment);

                if (result is ActivityDto)
                {
                    // The feed is re-read so the reply shows the current list and not just the new
                    // comment.
                    var activity = _activity.GetActivities(UserId, request.Entity, request.Before, request.After, request.Max) as IEnumerable<ActivityDto>;
                    response.Items = _mapper.Map<IEnumerable<ActivityDto>, IEnumerable<Activity>>(activity);

                    var mapped = _mapper.Map<ActivityDto, Activity>(result as ActivityDto);

                    // The new comment is appended only if the re-read did not already contain it,
                    // for example when Before or Max left it out. Matching is by mapped Id.
                    if (response.Items.SingleOrDefault(x => x.Id == mapped.Id) == null)
                    {
                        ((List<Activity>)response.Items).Add(mapped);
                    }
                }
                else
                { 
                    return new ErrorResponse
                    {
                        Error = new Error
                        {
                            Code = ErrorCodes.ActivityUpdateNotAllowed,
                            Message = "Can't create comment"
                        }
                    };
                }
            }

            return RequestContext.ToOptimizedResult(response);
        }

        public object Put(ActivityRequest request)
        {
            if (RequiredArgsMissing(() => request.Id, () => request.Comment))
            {
                return Error;
            }

            // On success EditComment yields an ActivityDto. Any other result goes to the error
            // branch, where a string becomes the message and any other object leaves it empty.
            var edited = _activity.EditComment(UserId, request.Id, request.Comment);
            var response = new ActivityResponse();

            if (edited is ActivityDto)
            {
                // The feed is re-read for the edited record's own EntityId, because the request
                // identifies the comment only by Id.
                var activity = _activity.GetActivities(UserId, (edited as ActivityDto).EntityId, request.Before, request.After, request.Max) as IEnumerable<ActivityDto>;
                response.Items = _mapper.Map<IEnumerable<ActivityDto>, IEnumerable<Activity>>(activity);

                var mapped = _mapper.Map<ActivityDto, Activity>(edited as ActivityDto);
                // Every older copy of the edited entry is dropped and the fresh one is appended.
                // It therefore appears exactly once, at the end of the list.
                response.Items = response.Items.Where(x => x.Id != mapped.Id).Concat(new[] { mapped });
            }
            else
            {
                return new ErrorResponse
                {
                    Error = new Error
                    {
                        Code = ErrorCodes.ActivityUpdateNotAllowed,
                        Message = (edited ?? "") as string
                    }
                };
            }

            return RequestContext.ToOptimizedResult(response);
        }

        public object Delete(ActivityRequest request)
        {
            if (RequiredArgsMissing(() => request.Id, () => request.Id))
            {
                return Error;
            }

            // DeleteActivity signals failure by returning a string, which becomes the error
            // message.
            var removed = _activity.DeleteActivity(UserId, request.Id);

            if (removed is string)
            {
                return new ErrorResponse
                {
                    Error = new Error
                    {
                        Code = ErrorCodes.ActivityUpdateNotAllowed,
                        Message = removed as string
                    }
                };
            }

            var response = new ActivityResponse();

            // Without an Entity there is no feed to re-read, so Items stays unset in the reply.
            if (request.Entity != null)
            {
                var activity = _activity.GetActivities(UserId, request.Entity, request.Before, request.After, request.Max) as IEnumerable<ActivityDto>;
                // The deleted Id is filtered out of the re-read feed, so the reply never shows it
                // even if the read still returns it.
                response.Items = _mapper.Map<IEnumerable<ActivityDto>, IEnumerable<Activity>>(activity).Where(x => x.Id != request.Id);
            }

            return RequestContext.ToOptimizedResult(response);
        }

        #endregion
    }

}

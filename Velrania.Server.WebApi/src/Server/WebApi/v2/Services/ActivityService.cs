/*
 * Exposes the comment feed on hubs, KPIs and dashboards over GET, POST, PUT and DELETE. Every
 * handler takes the caller's uid from Request.Items and passes it to each core call. Core services
 * return loosely typed objects, so results are tested with is: a DTO means success and a string
 * carries a refusal message. After a write, the handler reloads the feed with the same Before,
 * After and Max window and merges in the changed item, so the client gets the updated list in one
 * round trip. Failures go into the response's Error rather than being thrown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace Velrania.Server.WebApi.v2.Services
{
	[TokenRequestFilter]
	public class ActivityService : Service
	{
		readonly IActivityService _activity;
		readonly IKpiService _kpis;
		readonly IDashboardService _dashboards;
		readonly IHubService _hubs;
		readonly IMappingEngine _mapper;

		public ActivityService(IActivityService activity, IKpiService kpis, IDashboardService dashboards, IHubService hubs, IMappingEngine mapper)
		{
			_activity = activity;
			_kpis = kpis;
			_dashboards = dashboards;
			_hubs = hubs;
			_mapper = mapper;
		}

		/// <summary>
		/// Returns the feed for request.Entity within the Before/After/Max window; the core result
		/// is cast with as, so any non-collection result reaches the mapper as null.
		/// </summary>
		public object Get(ActivityRequest request)
		{
			// Request.Items is a dictionary, so a missing uid entry throws here before any core
			// call.
			var uid = Request.Items["uid"].ToString();

			var activities = _activity.GetActivities(uid, request.Entity, request.Before, request.After, request.Max) as IEnumerable<ActivityDto>;

			var mapped = _mapper.Map<IEnumerable<ActivityDto>, IEnumerable<Activity>>(activities);

			return new ActivityResponse
			{
				Items = mapped
			};
		}

		/// <summary>
		/// Adds a comment to the entity named by request.Entity, then returns the refreshed feed
		/// with the new comment present.
		/// </summary>
		public object Post(ActivityRequest request)
		{
			var uid = Request.Items["uid"].ToString();

			// Without an entity id the entity type cannot be chosen; this path returns a bare
			// Error instead of an ActivityResponse.
			if (request.Entity == null) { return new Error() { Code = ErrorCodes.RequiredArgumentMissing, Message = "Entity required." }; }

			// The type comes from the id prefix: "hub/12" gives hub, "kpi/7" gives kpi, and any
			// other value goes through dashboard resolution.
			var entityType = request.Entity.StartsWith("hub/") ? "hub" : request.Entity.StartsWith("kpi/") ? "kpi" : "dashboard";

			object entity = null;

			if (entityType == "kpi")
			{
				// GetKpis takes an array of ids; only a KpiDto[] result counts, and
				// SingleOrDefault throws if more than one KPI comes back.
				var kpi = _kpis.GetKpis(uid, new[] { request.Entity });

				if (kpi is KpiDto[])
				{
					entity = (kpi as KpiDto[]).SingleOrDefault();
				}
			}
			else if (entityType == "hub")
			{
				var hub = _hubs.Load(uid, request.Entity);

				if (hub is HubDto)
				{
					entity = hub as HubDto;
				}
			}
			else
			{
				// Dashboards are first resolved to a guid; a null guid leaves entity null.
				var guid = _dashboards.ResolveGuid(uid, request.Entity);

				if (guid != null)
				{
					var dashboard = _dashboards.Load(uid, guid);

					if (dashboard is DashboardDto)
					{
						entity = dashboard as DashboardDto;
					}
				}
			}

			var response = new ActivityResponse();

			// If no entity was found, the response is returned with neither Items nor Error set.
			if (entity != null)
			{
				// AddComment receives the loaded DTO itself, not its id; an ActivityDto result
				// means the comment was stored.
				var newComment = _activity.AddComment(uid, entity, request.Comment);

				IEnumerable<ActivityDto> activities;

				if (newComment is ActivityDto)
				{
					// The reload uses the caller's window, so the new comment may fall outside it;
					// the check below adds it back when missing.
					activities = _activity.GetActivities(uid, request.Entity, request.Before, request.After, request.Max) as IEnumerable<ActivityDto>;

					response.Items = _mapper.Map<IEnumerable<ActivityDto>, IEnumerable<Activity>>(activities);

					var result = _mapper.Map<ActivityDto, Activity>(newComment as ActivityDto);

					// Looks the new comment up by Id and appends it when absent. The append casts
					// Items to List<Activity>, so it relies on the mapper producing a List, and
					// SingleOrDefault throws if the id appears twice.
					if (response.Items.SingleOrDefault(x => x.Id == result.Id) == null)
					{
						((List<Activity>)response.Items).Add(result);
					}
				}
				else
				{
					// Any result from AddComment other than an ActivityDto is reported with code
					// 4000.
					response.Error = new Error() { Code = ErrorCodes.ActivityUpdateNotAllowed, Message = "Can't craete comment." };
				}
			}

			return response;
		}

		/// <summary>
		/// Edits the text of an existing comment and returns the owning entity's feed with the
		/// edited version in place.
		/// </summary>
		public object Put(ActivityRequest request)
		{
			var uid = Request.Items["uid"].ToString();

			if (request.Id == null)
			{
				return new ActivityResponse()
				{
					Error = new Error()
					{
						Code = ErrorCodes.RequiredArgumentMissing,
						Message = "Activity id required."
					}
				};
			}

			// Null is rejected here, but an empty string passes through to EditComment.
			if (request.Comment == null)			
			{
				return new ActivityResponse()
				{
					Error = new Error()
					{
						Code = ErrorCodes.RequiredArgumentMissing,
						Message = "Comment required."
					}
				};
			}

			// EditComment returns the updated ActivityDto on success; a string result is used
			// below as the refusal message.
			var postEdit = _activity.EditComment(uid, request.Id, request.Comment);
			var response = new ActivityResponse();

			if (postEdit is ActivityDto)
			{
				// The feed is reloaded by the edited comment's EntityId, so the caller doesn't
				// have to send Entity on an edit.
				var activities = _activity.GetActivities(uid, (postEdit as ActivityDto).EntityId, request.Before, request.After, request.Max) as IEnumerable<ActivityDto>;

				response.Items = _mapper.Map<IEnumerable<ActivityDto>, IEnumerable<Activity>>(activities);

				var activity = _mapper.Map<ActivityDto, Activity>(postEdit as ActivityDto);

				// Drops any copy with the same Id and appends the fresh one, so the edited comment
				// appears exactly once, at the end, even if the window excluded it.
				response.Items = response.Items.Where(x => x.Id != activity.Id).Concat(new Activity[] { activity });
			}
			else
			{
				// A string result becomes the message; any other non-DTO result leaves the message
				// null.
				response.Error = new Error() { Code = ErrorCodes.ActivityUpdateNotAllowed, Message = postEdit as string };
			}

			return response;
		}

		public object Delete(ActivityRequest request)
		{
			var uid = Request.Items["uid"].ToString();

			if (request.Id == null)
			{
				return new ActivityResponse()
				{
					Error = new Error()
					{
						Code = ErrorCodes.RequiredArgumentMissing, 
						Message = "Activity id required."
					}
				};
			}

			// A string result is a refusal; any other result, including null, counts as success.
			var postDelete = _activity.DeleteActivity(uid, request.Id);

			if (postDelete is string)
			{
				return new ActivityResponse()
				{
					Error = new Error()
					{
						Code = ErrorCodes.ActivityUpdateNotAllowed,
						Message = postDelete as string
					}
				};
			}

			var response = new ActivityResponse();

			// The feed is returned only when the caller names the entity, because the delete
			// result is not used to find it; otherwise Items stays null.
			if (request.Entity != null)
			{
				var activities = _activity.GetActivities(uid, request.Entity, request.Before, request.After, request.Max) as IEnumerable<ActivityDto>;

				// Filters out the deleted id in case the reload still returns it.
				response.Items = _mapper.Map<IEnumerable<ActivityDto>, IEnumerable<Activity>>(activities).Where(x => x.Id != request.Id);
			}

			return response;
		}
	}
}

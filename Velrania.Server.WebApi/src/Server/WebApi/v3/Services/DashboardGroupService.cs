/*
 * Creates a dashboard group inside a hub for the signed-in user and returns it with the
 * PublishDashboard permission granted. HubId and Name are both required. HubId gets the "hub/"
 * prefix when it lacks it, so "42" and "hub/42" name the same hub. Any result other than a
 * DashboardGroupDto is a failure, and a string result is sent back as the error data under code
 * 5000.
 */
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class DashboardGroupService : CacheAwareService
	{
		private readonly IDashboardGroupService _groups;

		public DashboardGroupService(IDashboardGroupService groups)
		{
			_groups = groups;
		}

		public object Post(DashboardGroupRequest request)
		{
			if (RequiredArgsMissing(() => request.HubId, () => request.Name))
			{
				return Error;
			}

			request.HubId = request.HubId.EnsureStartsWith("hub/");

			var result = _groups.Create(UserId, request.HubId, new DashboardGroupDto { Name = request.Name });

			if (result is DashboardGroupDto)
			{
				var group = result as DashboardGroupDto;
				return RequestContext.ToOptimizedResult(new DashboardGroupResponse
				{
					Group = new Group
					{
						Id = group.Id,
						Name = group.Name,
						Index = group.Index,
						Permissions = new Permission[]
						{
							new Permission{ Allowed = true, Key = "PublishDashboard" }
						},
					},
				});
			}

			return new ErrorResponse
			{
				Error = new Error { Code = ErrorCodes.DashboardGroupErrorCreating, Message = "Error creating dashboard group", Data = result as string },
			};
		}
	}
}

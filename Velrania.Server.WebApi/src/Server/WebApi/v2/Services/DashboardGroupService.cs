/*
 * Creates a named dashboard group in a hub for the calling user. On success it returns the group
 * with a PublishDashboard permission; otherwise it returns error 5000 carrying the failure text.
 */
using System;
using System.Linq;
using ServiceStack.ServiceInterface;
using Velrania.Server.Core.Interfaces;
using Velrania.Shared.Models;
using Velrania.Shared.Models.Dto.v2;
using Velrania.Server.Core.Dto;
using Permission = Velrania.Shared.Models.Dto.v2.Permission;

namespace Velrania.Server.WebApi.v2.Services
{
    [Auth.TokenRequestFilter]
    public class DashboardGroupService : Service
    {
        readonly IDashboardGroupService _groups;

        public DashboardGroupService(IDashboardGroupService groups)
        {
            this._groups = groups;
        }

        public object Post(DashboardGroupRequest request)
        {
            // Get user id from request properties

            var userid = Request.Items["uid"].ToString();

            // Get with a /hub/ or not

            if (!request.HubId.StartsWith("hub/"))
            {
                // Hub ids are accepted with or without the prefix: test3 becomes hub/test3, and
                // hub/test3 is left unchanged.
                request.HubId = "hub/" + request.HubId;
            }

            // Pass to service

            var result = _groups.Create(userid, request.HubId, new DashboardGroupDto { Name = request.Name });

            // Generate a response

            if (result is DashboardGroupDto) {
                // The result is either a group record or a text describing the failure, and that
                // text is passed back as the error's Data.
                var group = result as DashboardGroupDto;

                // The response copies the stored id, name and index and adds one fixed
                // PublishDashboard permission that is always allowed.
                return new DashboardGroupResponse
                {
                    Group = new Group
                    {
                        Id = group.Id,
                        Name = group.Name,
                        Index = group.Index,
                        Permissions = new Permission[] { 
                            new Permission { Allowed = true, Key = "PublishDashboard" }
                        }
                    }
                };
            }

            // Could be a string version of an exception or something equally bad only for development version.

            return new DashboardGroupResponse
            {
                Error = new Error
                {
                    Code = ErrorCodes.DashboardGroupErrorCreating,
                    Message = "Error creating dashboard group.",
                    Data = result as string
                }
            };
        }
    }
}

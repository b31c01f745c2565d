/*
 * Models for the page that adds users to a user group or removes them, plus a user group that
 * carries the link to that page.
 */
using System.ComponentModel.DataAnnotations;
using System.Web;

using Velrania.Server.Core.Dto;

namespace Velrania.Server.ControlPanel.Models
{
    public class AddRemoveUserGroupModel
    {
        public RegisteredMember[] Users { get; set; }
        public string UserGroupId { get; set; }
        public string UserGroupName { get; set; }
        public string Message { get; set; }
        public int PageSize { get; set; }
        public int MemberCount { get; set; }
        public int UserCount { get; set; }
    }

    public class MyUserGroupDto : UserGroupDto
    {
        public string AddRemoveURL { get; set; }
    }
}

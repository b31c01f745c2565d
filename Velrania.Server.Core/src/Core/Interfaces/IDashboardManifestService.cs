/*
 * Contract for building a user's dashboard manifest as XML, optionally with one added dashboard
 * placed under a hub and group name, and for returning its items or DTO with or without
 * permissions.
 */
using Velrania.Server.Core.Dto;
using System.Xml.Linq;
namespace Velrania.Server.Core.Interfaces
{
    public interface IDashboardManifestService
    {
        XElement Generate(string userid);
        XElement Generate(string userid, Dashboard addedDashboard, string hubname, string groupName);
        object GetManifestItems(string execid, bool withpermissions);
        ManifestDto GetManifestDto(string execid, bool withpermissions);
    }
}

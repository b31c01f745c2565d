/*
 * Contract for assets and the containers that hold them: browsing by asset type, hub and
 * container; creating, loading, moving and deleting both, and renaming a container; access
 * checks; and reading or writing keyed items of an asset as streams. The ForDashboard members
 * address assets by dashboard guid instead of asset id.
 */
using Velrania.Server.Core.Dto;
using System.IO;
namespace Velrania.Server.Core.Interfaces
{
    public interface IAssetService
    {
        object Browse(string execid, string assettype, string hubid, string containerid, bool wait = false);
        object Create(string execid, AssetDto asset);
        object CreateContainer(string execid, AssetContainerDto container);
        string Delete(string execid, string hubid, string assetid);
        bool CheckAccess(string execid, string assetid);
        bool CheckAccessForDashboard(string execid, string guid);
        string DeleteContainer(string execid, string hubid, string assetcontainerid);
        string DeleteForDashboard(string execid, string dashboardguid);
        object GetAssetItem(string execid, string assetid, string itemkey);
        /// <summary>
        /// A paged query: the caller passes pagesize and page, and pages is returned through the
        /// out parameter.
        /// </summary>
        object GetFirstForServerAndHubs(string execid, string assettype, int pagesize, int page, out int pages, bool wait = false);
        object Load(string execid, string hubid, string assetid);
        object LoadContainer(string execid, string hubid, string assetcontainerid);
        object LoadForDashboard(string execid, string dashboardguid);
        string Move(string execid, string assetid, string hubid, string targetcontainerid);
        string MoveContainer(string execid, string containerid, string hubid, string targetcontainerid);
        /// <summary>Renames the container update.Id to update.Name.</summary>
        string UpdateContainer(string execid, string hubid, AssetContainerDto update);
        string PutAssetItem(string execid, string assetid, string itemkey, Stream data);
    }
}

/*
 * Models for the map pages: a folder level with its child folders and map assets, and the state of
 * a map upload form.
 */
using Velrania.Server.Core.Dto;

namespace Velrania.Server.ControlPanel.Models
{
    public class MapsModel
    {
        public AssetContainerDto Parent { get; set; }

        public AssetContainerDto Container { get; set; }

        public AssetContainerDto[] Containers { get; set; }

        public AssetDto[] Maps { get; set; }
    }

    /// <summary>
    /// Carries the target folder and the upload outcome back to the view.
    /// </summary>
    public class MapUploadModel
    {
        public string ContainerId { get; set; }
        public string UploadStatus { get; set; }
        public string MapName { get; set; }
        public bool AttemptedUpload { get; set; }
    }
}

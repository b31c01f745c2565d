/*
 * Manifest returned to the viewer, giving the server mode, a set of location strings, the theme,
 * the JavaScript runtime version and location, and the available hubs.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class ManifestResponse : Response
    {
        /// <summary>
        /// All values here are plain strings with no validation, so the client receives them
        /// exactly as the service fills them.
        /// </summary>
        public string ServerMode { get; set; }

        public string AvatarLocation { get; set; }

        public string ActivityLocation { get; set; }

        public string AssetBrowseLocation { get; set; }

        public string DataItemsLocation { get; set; }

        public string DataBrowseLocation { get; set; }

        public string DataHashLocation { get; set; }

        public string DashboardGroupLocation { get; set; }

        public string DashboardPublishLocation { get; set; }

        /// <summary>
        /// Theme bundles its own name, location and modification time rather than spreading them
        /// over this type.
        /// </summary>
        public Theme Theme { get; set; }

        public string JsRuntimeVersion { get; set; }

        public string JsRuntimeLocation { get; set; }

        public IEnumerable<Hub> Hubs { get; set; }
    }
}

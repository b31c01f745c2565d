/*
 * Thumbnail request keyed by GUID, with a size string and a Viewer flag, each under its validation
 * attribute.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System.ComponentModel.DataAnnotations;

    using Velrania.Shared.Models;

    public class ThumbnailRequest : Request
    {
        [GuidFormat]
        public string Guid { get; set; }

        [PathTraversal]
        public string Size { get; set; }

        [BoolFormat]
        public bool Viewer { get; set; }
    }
}

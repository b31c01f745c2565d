/*
 * v2 thumbnail response that adds nothing to the shared Response base.
 */
using Velrania.Shared.Models.Dto;
using Velrania.Shared.Models.Dto.v3;

namespace Velrania.Shared.Models.Dto.v2
{
    [System.Serializable]
    public class ThumbnailResponse : Response
    {
    }
}

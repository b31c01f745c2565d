/*
 * Response with no fields of its own; only the inherited error travels.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class ThumbnailResponse : Response
    {
        
    }
}

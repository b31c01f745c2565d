/*
 * Response with no fields of its own beyond the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class AssetItemResponse : Response
    {
    }
}

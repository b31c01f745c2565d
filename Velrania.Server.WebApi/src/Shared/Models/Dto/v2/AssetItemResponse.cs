/*
 * Payload-free response; asset item failures are reported through its inherited Error.
 */
using System;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class AssetItemResponse : Response
    {
    }
}

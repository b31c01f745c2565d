/*
 * Response carrying a single data item, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class DataItemResponse : Response
    {
        public DataItem DataItem { get; set; }
    }
}

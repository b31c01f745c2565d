/*
 * Response returning a sequence of data items as its result, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class DataItemsResponse : Response
    {
        public IEnumerable<DataItem> Result { get; set; }
    }
}

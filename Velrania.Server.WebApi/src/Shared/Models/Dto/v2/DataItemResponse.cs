/*
 * Response carrying data items under Result rather than the usual Items.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DataItemResponse : Response
    {
        public IEnumerable<DataItem> Result { get; set; }
    }
}

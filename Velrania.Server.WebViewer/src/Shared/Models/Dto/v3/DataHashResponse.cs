/*
 * Response listing hashed items, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class DataHashResponse : Response
    {
        public IEnumerable<HashedItem> Items { get; set; }
    }
}

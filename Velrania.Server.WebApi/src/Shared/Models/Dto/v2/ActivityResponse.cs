/*
 * Response listing activity items, the payload every activity call returns.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class ActivityResponse : Response
    {
        public IEnumerable<Activity> Items { get; set; }
    }
}

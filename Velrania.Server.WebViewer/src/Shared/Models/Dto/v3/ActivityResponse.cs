/*
 * Response listing activity entries, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class ActivityResponse : Response
    {
        public IEnumerable<Activity> Items { get; set; }
    }
}

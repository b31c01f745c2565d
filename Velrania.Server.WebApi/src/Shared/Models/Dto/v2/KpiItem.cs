/*
 * A name and value pair of a v2 KPI.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class KpiItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

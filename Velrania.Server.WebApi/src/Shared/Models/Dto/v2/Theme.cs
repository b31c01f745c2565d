/*
 * The v2 manifest theme: its name, the location of its asset and when it was modified.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class Theme
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public DateTime Modified { get; set; }
    }
}

/*
 * Theme description with a name, a location and a last-modified time.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class Theme
    {
        public string Name { get; set; }

        public string Location { get; set; }

        public DateTime Modified { get; set; }
    }
}

/*
 * Request carrying a list of GUID strings, with no validation attribute on the list or its items.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;

    public class DataHashRequest : Request
    {
        public IEnumerable<string> Guids { get; set; }
    }
}

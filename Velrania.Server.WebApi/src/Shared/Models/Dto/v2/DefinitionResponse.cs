/*
 * Response carrying a definition as one raw string, plus any error.
 */
using System;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DefinitionResponse : Response
    {
        public string Definition { get; set; }
    }
}

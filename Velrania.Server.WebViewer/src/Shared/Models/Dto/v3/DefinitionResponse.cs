/*
 * Response carrying a definition as one string, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class DefinitionResponse : Response
    {
        public string Definition { get; set; }
    }
}

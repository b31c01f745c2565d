/*
 * Response that carries nothing but the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class ErrorResponse : Response
    {
    }
}

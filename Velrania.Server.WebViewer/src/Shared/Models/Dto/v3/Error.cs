/*
 * Error record with a numeric code, a message and a data string, implementing IError so Response
 * can expose it.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    [Serializable]
    public class Error : IError
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public string Data { get; set; }
    }
}

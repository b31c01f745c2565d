/*
 * Serializable error sent to clients; services often put the missing argument's name in Data.
 */
using System;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class Error : IError
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public string Data { get; set; }
    }
}

/*
 * Abstract base for every v2 response, carrying an optional Error that clients check before
 * reading the payload. The explicit IResponse.Error setter copies Code, Data and Message into a
 * new concrete Error, so any IError implementation can be assigned. SetError builds the same
 * object from raw values.
 */
using System;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public abstract class Response : IResponse
    {
        IError IResponse.Error
        {
            get
            {
                return this.Error;
            }
            set
            {
                this.Error = new Error()
                {
                    Code = value.Code,
                    Data = value.Data,
                    Message = value.Message,
                };
            }
        }
        public Error Error { get; set; }

        public void SetError(int code, string message, string data)
        {
            this.Error = new Error()
            {
                Code = code,
                Message = message,
                Data = data
            };
        }

        protected Response()
        {
        }
    }
}

/*
 * Contracts for responses carrying an optional error made of a numeric code, a message and extra
 * data; SetError takes those three values.
 */
using System.ComponentModel.DataAnnotations;

using ServiceStack.Common.Web;


namespace Velrania.Shared.Models.Dto
{
    public interface IResponse
    {
        IError Error { get; set; }

        void SetError(int code, string message, string data);
    }

    public interface IError
    {
        int Code { get; set; }

        string Message { get; set; }

        string Data { get; set; }
    }
}

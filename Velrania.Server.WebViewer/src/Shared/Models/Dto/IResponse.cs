/*
 * Contracts for responses that carry an optional error with a code, message and data, set together
 * in one SetError call.
 */
using System.Web;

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

/*
 * Base class for every response, holding one Error that is exposed both as the concrete Error
 * property and through ServiceStack's IResponse interface. Framework code and service code
 * therefore read and write the same field.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;

    using global::ServiceStack.ServiceInterface.ServiceModel;

    [Serializable]
    public abstract class Response : IResponse
    {
        /// <summary>
        /// Explicit implementation, so the IError-typed member is visible only through IResponse
        /// and does not clash with the public Error property.
        /// </summary>
        IError IResponse.Error
        {
            get
            {
                return Error;
            }

            // Copies Code, Data and Message into a new Error, so the stored value is always this
            // assembly's Error type even when another IError is passed in.
            set
            {
                this.Error = new Error
                                 {
                                     Code = value.Code,
                                     Data = value.Data,
                                     Message = value.Message
                                 };
            }
        }

        public Error Error { get; set; }

        /// <summary>
        /// Replaces any earlier error with a new one built from the three values.
        /// </summary>
        public void SetError(int code, string message, string data)
        {
            this.Error = new Error
                             {
                                 Code = code,
                                 Message = message,
                                 Data = data
                             };
        }
    }
}

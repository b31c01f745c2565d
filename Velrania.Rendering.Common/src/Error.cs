/*
 * A serializable error record with a message, stack trace, timestamp and HTTP status. Every
 * constructor chains to the parameterless one, so TimeStamp is the local creation time and the
 * status is 500 unless another is given.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Common
{
    [Serializable]
    public class Error
    {
        public DateTime TimeStamp
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }

        public string StackTrace
        {
            get;
            set;
        }

        public int HttpStatusCode
        {
            get;
            set;
        }

        public Error()
        {
            this.TimeStamp = DateTime.Now;
            this.HttpStatusCode = 500; // default is "internal server error"
        }

        public Error(string message)
            : this()
        {
            this.Message = message;
        }

        public Error(string message, int httpStatusCode)
            : this()
        {
            this.Message = message;
            this.HttpStatusCode = httpStatusCode;
        }

        /// <summary>
        /// The exception must be non-null, because its Message is read while chaining.
        /// </summary>
        public Error(Exception exception)
            : this(exception.Message)
        {
            this.StackTrace = exception.StackTrace;
        }

        public Error(Exception exception, int httpStatusCode)
            : this(exception.Message, httpStatusCode)
        {
            this.StackTrace = exception.StackTrace;
        }

        /// <summary>
        /// Puts the stack trace on the line after the message when one is present; otherwise
        /// returns the message alone, which may be null.
        /// </summary>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(this.StackTrace))
                return string.Format("{0}\n{1}", this.Message, this.StackTrace);
            return this.Message;
        }
    }   
}

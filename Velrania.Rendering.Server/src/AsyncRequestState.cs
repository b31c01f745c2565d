/*
 * Tracks one asynchronous HTTP request as an IAsyncResult. It is built with the request's
 * HttpContext and a completion callback, and hands that context out while the work runs. Complete
 * then marks it finished, drops the context and invokes the callback.
 */
using System;
using System.Web;

namespace Velrania.Rendering.Server
{
    internal class AsyncRequestState : IAsyncResult
    {
        private AsyncCallback _callback;
        private HttpContext _context;
        private bool _completed;
        private bool _completedSynchronously;

        bool IAsyncResult.IsCompleted
        {
            get { return _completed; }
        }

        bool IAsyncResult.CompletedSynchronously
        {
            get { return _completedSynchronously; }
        }

        object IAsyncResult.AsyncState
        {
            get { return null; }
        }

        /// <summary>
        /// Both AsyncState and the wait handle are null, so callers learn of completion only
        /// through the callback or by polling IsCompleted.
        /// </summary>
        System.Threading.WaitHandle IAsyncResult.AsyncWaitHandle
        {
            get { return null; }
        }

        #region Properties

        public HttpContext Context
        {
            get
            {
                if (_completed || _context == null)
                    throw new InvalidOperationException();

                return _context;
            }
        }

        #endregion

        public AsyncRequestState(AsyncCallback cb, HttpContext context)
        {
            _callback = cb;
            _context = context;
        }

        public void Complete(bool synchronous)
        {
            // The flags are set before the callback runs, so the callback already sees IsCompleted
            // as true; any exception it throws is swallowed.
            _completed = true;
            _completedSynchronously = synchronous;
            _context = null;

            try
            {
                if (_callback != null)
                    _callback(this);
            }
            catch
            {
            }
        }
    }
}

/*
 * Produces manifest output asynchronously. BeginProcessRequest sets buffering and no-cache, then
 * queues ProcessRequest(object) on the thread pool. That method reads the request options into
 * Parameters and hands them, with the async state, to a new ManifestOutput, which writes the
 * response. EndProcessRequest does no further work.
 */
using System;
using System.Threading;
using System.Web;

using Velrania.Rendering.Common;
using Velrania.Rendering.Server;

namespace Velrania.Rendering.Server
{
    public class Manifest : IHttpAsyncHandler
    {
        #region IHttpHandler Members
        public void ProcessRequest(HttpContext context)
        {
        }
        #endregion
        public void ProcessRequest(object state)
		{
			AsyncRequestState ats = (AsyncRequestState)state;
			HttpContext context = ats.Context;

			DashboardOutput output = new ManifestOutput ();

			Parameters p = Utils.QueryStringToParameters(context.Request);

			#region Outputs
			// The request state is passed on so the output object has the async state for this
			// request.
			output.RequestState = ats;
			output.ProcessRequest (context, p);
			#endregion
		}


        #region IHttpAsyncHandler Members

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            context.Response.BufferOutput = true;
            AsyncRequestState state = new AsyncRequestState(cb, context);
            state.Context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // The work runs on a pool thread, and BeginProcessRequest returns the state at once as
            // the IAsyncResult.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessRequest), state);

            return state;
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            AsyncRequestState state = (AsyncRequestState)result;
        }

        public bool IsReusable
        {
            get { return true; }
        }

        #endregion
    }
}

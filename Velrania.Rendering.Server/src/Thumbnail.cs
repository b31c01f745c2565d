/*
 * Renders thumbnails as an async HTTP handler. BeginProcessRequest buffers the response, turns off
 * caching and queues ProcessRequest on the thread pool. ProcessRequest parses the query string
 * into Parameters and hands them, with the request state, to a ThumbnailOutput that writes the
 * response.
 */
using System;
using Velrania.Rendering;
using System.Web;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Server
{
    public class Thumbnail : IHttpAsyncHandler
    {
        
        /// <summary>
        /// Required by IHttpHandler; requests arrive through BeginProcessRequest.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
        }


        public void ProcessRequest(Object state)
        {
            AsyncRequestState rs = (AsyncRequestState)state;
            HttpContext context = rs.Context;
           
            DashboardOutput output = new ThumbnailOutput();
            
            Parameters parameters = Utils.QueryStringToParameters(context.Request);

            output.RequestState = rs;
            output.ProcessRequest(context, parameters);
        }

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, Object extraData)
        {
            context.Response.BufferOutput = true;
            AsyncRequestState rs = new AsyncRequestState(cb, context);

            rs.Context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ProcessRequest), rs);
            return rs;
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            AsyncRequestState rs = (AsyncRequestState)result;
        }

        /// <summary>
        /// Reusable because the handler keeps no per-request fields; each request's state lives in
        /// its own AsyncRequestState.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }
    }

}

/*
 * Hosts the Web API in-process with HttpSelfHostServer, sending paths of the form
 * api/{controller}/{action} to controller actions. The route must be mapped before the server is
 * built from the configuration, so the constructor does both. Start, which Autofac calls for
 * IStartable components, opens the server and blocks until it listens. Dispose closes the server
 * and blocks until it stops.
 */
using Autofac;
using System;
using System.Web.Http;
using System.Web.Http.SelfHost;

namespace Velrania.Server.Service.Api
{
    public class ApiService : IStartable, IDisposable
    {
        private HttpSelfHostServer _server;
        private HttpSelfHostConfiguration _config;

        public ApiService(HttpSelfHostConfiguration config)
        {
            _config = config;

            // initialize routing
            var routeName = "API Default";
            var routeTemplate = "api/{controller}/{action}";
            _config.Routes.MapHttpRoute(routeName, routeTemplate);

            _server = new HttpSelfHostServer(_config);
        }

        public void Start()
        {
            _server.OpenAsync().Wait();
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_server != null)
                {
                    // Close finishes before the server is disposed, and the null check makes a
                    // repeated Dispose do nothing.
                    _server.CloseAsync().Wait();
                    _server.Dispose();
                    _server = null;
                }
            }
        }

        #endregion
    }
}

/*
 * ServiceStack host that finds its services in this assembly and decides how service instances are
 * released after each request.
 */
using System;

using ServiceStack.Configuration;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.WebHost.Endpoints;

namespace Velrania.Server.WebApi
{
    public class WebApiAppHost
        : AppHostBase
    {
        public WebApiAppHost()
            : base("Velrania Web Services", typeof(WebApiAppHost).Assembly) { }

        /// <summary>
        /// Uses the container adapter when it implements IRelease, otherwise disposes a disposable
        /// instance itself; base.Release runs in both cases.
        /// </summary>
        public override void Release(object instance)
        {
            var iocAdapterReleases = this.Container.Adapter as IRelease;
            if (iocAdapterReleases != null)
                iocAdapterReleases.Release(instance);
            else
            {
                var disposable = instance as IDisposable;
                if (disposable != null) disposable.Dispose();
            }

            base.Release(instance);
        }

        public override void Configure(Funq.Container container) {}
    }
}

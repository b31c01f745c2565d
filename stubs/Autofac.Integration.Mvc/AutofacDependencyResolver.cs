// Stand-in for Autofac.Integration.Mvc (Autofac.Mvc is not served): MVC's dependency resolver over
// an Autofac container, controller registration, and a filter provider that injects the
// properties of filter attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using Autofac.Builder;
using Autofac.Features.Scanning;

namespace Autofac.Integration.Mvc
{
    /// <summary>
    /// Serves MVC's dependency resolver, filter provider and controller registration from one
    /// Autofac scope; unlike Autofac's resolver, which resolves from a per-request lifetime scope,
    /// this stub resolves every service straight from the scope it is given.
    /// </summary>
    public class AutofacDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope _container;

        public AutofacDependencyResolver(ILifetimeScope container)
        {
            _container = container;
        }

        public ILifetimeScope ApplicationContainer
        {
            get { return _container; }
        }

        public object GetService(Type serviceType)
        {
            return _container.ResolveOptional(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return ((IEnumerable<object>)_container.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToArray();
        }
    }

    public class AutofacFilterProvider : FilterAttributeFilterProvider
    {
        public override IEnumerable<Filter> GetFilters(ControllerContext controllerContext, ActionDescriptor actionDescriptor)
        {
            var filters = base.GetFilters(controllerContext, actionDescriptor).ToList();
            var resolver = DependencyResolver.Current as AutofacDependencyResolver;
            if (resolver != null)
                foreach (var filter in filters)
                    resolver.ApplicationContainer.InjectProperties(filter.Instance);
            return filters;
        }
    }

    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            return builder.RegisterAssemblyTypes(controllerAssemblies).Where(t => typeof(IController).IsAssignableFrom(t) && t.Name.EndsWith("Controller", StringComparison.Ordinal));
        }

        public static void RegisterFilterProvider(this ContainerBuilder builder)
        {
            foreach (var provider in FilterProviders.Providers.OfType<FilterAttributeFilterProvider>().ToArray())
                FilterProviders.Providers.Remove(provider);
            FilterProviders.Providers.Add(new AutofacFilterProvider());
        }
    }
}

// Stand-in for Autofac.Integration.Mef: RegisterMetadataRegistrationSources lets an interface serve as the
// metadata view of Lazy<T, TMetadata>; the view is built from the registration's metadata by MEF's view generator.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using Autofac.Builder;
using Autofac.Core;

namespace Autofac.Integration.Mef
{
	public static class RegistrationExtensions
	{
		public static void RegisterMetadataRegistrationSources(this ContainerBuilder builder)
		{
			if (builder == null)
				throw new ArgumentNullException("builder");
			builder.RegisterSource(new LazyWithMetadataViewRegistrationSource());
		}
	}

	/// <summary>
	/// Answers Lazy&lt;T, TMetadata&gt; for an interface TMetadata (Autofac itself answers class views), one
	/// registration per registration of T.
	/// </summary>
	class LazyWithMetadataViewRegistrationSource : IRegistrationSource
	{
		static readonly MethodInfo CreateMethod = typeof(LazyWithMetadataViewRegistrationSource)
			.GetMethod("CreateRegistration", BindingFlags.NonPublic | BindingFlags.Static);

		public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<IComponentRegistration>> registrationAccessor)
		{
			var swt = service as IServiceWithType;
			if (swt == null || !swt.ServiceType.IsGenericType || swt.ServiceType.GetGenericTypeDefinition() != typeof(Lazy<,>))
				return Enumerable.Empty<IComponentRegistration>();

			var args = swt.ServiceType.GetGenericArguments();
			if (!args[1].IsInterface)
				return Enumerable.Empty<IComponentRegistration>();

			var create = CreateMethod.MakeGenericMethod(args);
			return registrationAccessor(swt.ChangeType(args[0]))
				.Select(r => (IComponentRegistration)create.Invoke(null, new object[] { service, r }))
				.ToList();
		}

		public bool IsAdapterForIndividualComponents
		{
			get { return true; }
		}

		static IComponentRegistration CreateRegistration<T, TMetadata>(Service providedService, IComponentRegistration valueRegistration)
		{
			var rb = RegistrationBuilder.ForDelegate((c, p) =>
				{
					var context = c.Resolve<IComponentContext>();
					var metadata = AttributedModelServices.GetMetadataView<TMetadata>(valueRegistration.Target.Metadata);
					return new Lazy<T, TMetadata>(() => (T)context.ResolveComponent(valueRegistration, p), metadata);
				})
				.As(providedService)
				.Targeting(valueRegistration);
			return rb.CreateRegistration();
		}
	}
}

/*
 * Lets ServiceStack draw dependencies from an Autofac container: Resolve throws for an
 * unregistered type, while TryResolve returns default(T).
 */
using Autofac;
using ServiceStack.Configuration;

namespace Velrania.Server.WebApi
{
	public class AutofacIocAdapter : IContainerAdapter
	{
		private readonly IContainer _container;

		public AutofacIocAdapter(IContainer container)
		{
			_container = container;
		}

		public T Resolve<T>()
		{
			return _container.Resolve<T>();
		}

		public T TryResolve<T>()
		{
			T result;
			_container.TryResolve(out result);

			return result;
		}
	}
}

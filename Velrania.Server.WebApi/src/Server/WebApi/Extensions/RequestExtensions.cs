/*
 * Gives the first path segment with a leading slash, so "/api3/ping" yields "/api3". An empty or
 * null path makes the indexing throw, and the method then returns null.
 */
using ServiceStack.ServiceHost;

namespace Velrania.Server.WebApi.Extensions
{
	public static class RequestExtensions
	{
		public static string GetRouteRoot(this IHttpRequest req)
		{
			try
			{
				var tokens = req.PathInfo.Split('/');
				var first = tokens[1];

				return string.Concat("/", first);
			}
			catch
			{
				// shouldn't matter too much here
			}

			return null;
		}
	}
} 

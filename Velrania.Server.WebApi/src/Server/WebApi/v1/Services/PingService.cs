/*
 * Answers a ping with the installed version, read from the loaded instance's "version" setting and
 * returned as plain text; if loading the instance throws, the 503 status number is returned
 * instead, with a 503 response status.
 */
using System.Net;
using Velrania.Server.Core;
using Velrania.Server.Core.Interfaces;
using Velrania.Shared.Models.Dto.v1;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;

namespace Velrania.Server.WebApi.v1.Services
{
	public class PingService : Service
	{
		private IInstanceService _instance;
		public PingService(IInstanceService instance)
		{
			_instance = instance;
		}

		public object Get(PingRequest request)
		{
			Instance instance;
			try
			{
				instance = _instance.Load();
			}
			catch
			{
				return new HttpResult((int)HttpStatusCode.ServiceUnavailable) { StatusCode = HttpStatusCode.ServiceUnavailable };
			}
			string version = instance.Settings["version"];
			return new HttpResult(version, "text/plain");
		}
	}
}

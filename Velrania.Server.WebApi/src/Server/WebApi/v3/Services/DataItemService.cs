/*
 * Returns one data item per GET request and checks several cache layers before it calls the data
 * layer. Access flags are cached per user and item, or per user, item and dashboard. Responses are
 * cached per dashboard, per user, or shared, and the payload text sits under a separate hash-based
 * key that the cached response points to. A request tries the dashboard flag and response first,
 * then the per-user response. If neither flag is set it runs an access lookup, then tries the
 * shared response, and only then fetches data and fills the caches.
 */
using AutoMapper;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Data;
using Velrania.Server.WebApi.Auth;
using Velrania.Shared.Models.Dto.v3;
using ServiceStack.CacheAccess;
using ServiceStack.Common;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using Velrania.Server.WebApi.Extensions;
using ServiceStack.ServiceHost;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Velrania.Server.WebApi.v3.Services
{
	[TokenRequestFilter]
	public class DataItemService : CacheAwareService
	{
		#region Service initialization

		private readonly IDataService _data;
		private readonly IPerformanceCounterService _perf;
		private readonly IMappingEngine _mapper;

		public DataItemService(IDataService data, IPerformanceCounterService perf, IMappingEngine mapper, ICacheClient cache) 
			: base(cache)
		{
			_data = data;
			_mapper = mapper;
			_perf = perf;
		}

		#endregion

		#region GET Service methods

		public object Get(DataItemRequest request)
		{
			// Both counters count every call, including calls answered from cache or ending in an
			// error.
			_perf.Get("DataItemRequests").Increment();
			_perf.Get("DataItemRequestsPerSecond").Increment();

			// Clients are told not to store the result, because caching happens only in the
			// server-side cache below.
			Response.AddHeader("Cache-Control", "no-store,must-revalidate,no-cache,max-age=0");

			// Handle required parameters
			if (RequiredArgsMissing(() => request.Guid))
				return Error;

			// Initialize data
			DataItemResponse response = null;
			// Keys start null and are built only on the branches that need them; the dashboard
			// response key is reused later if it was already built.
			string datakey = null;
			string dashboardauthkey = null;
			string userguidauthkey = null;
			string dashboardauthresponsekey = null;
			string userguidauthresponsekey = null;
			string resultkey = null;

			// Have to do this manually now, since we will cache unique responses under the 
			// same cache key depending on where the user is coming from, meaning the default
			// ex/no-auth cache only applies for users from source where no direct auth was required from the user
			var expiration = System.TimeSpan.FromSeconds(ApiApplication.CacheTimeout);

			#region Caching - Auth attempt

			// Do dashboard cache check first, since it is a common denominator in all data items accessed via dashboard
			dashboardauthkey = GetUserGuidDashboardAuthKey(request, UserId);
			// A missing flag reads as false, so a cache miss sends the request down the slower
			// paths.
			var dashboardauthed = Cache.Get<bool>(dashboardauthkey);
			if (dashboardauthed)
			{
				// This key has no user id, so every user with a dashboard flag for this item
				// shares the one response entry.
				dashboardauthresponsekey = GetGuidDashboardResponseKey(request);
				response = GetCachedResponse(dashboardauthresponsekey);
				if (response != null)
					return RequestContext.ToOptimizedResult(response);
			}

			// Do direct cache check, if we haven't done dashboard cache check, or it didn't work out
			userguidauthkey = GetUserGuidAuthKey(request, UserId);
			var userguidauthed = Cache.Get<bool>(userguidauthkey);
			userguidauthresponsekey = GetUserGuidResponseKey(request, UserId);
			// The callback runs as soon as the response entry is found and before the payload is
			// checked. A user with an expired payload still gets the flag written and
			// userguidauthed set, which skips the access lookup below.
			response = GetCachedResponse(
				userguidauthresponsekey,
				() =>
				{
					if (!userguidauthed)
					{
						Cache.Set(userguidauthkey, true, expiration);
						userguidauthed = true;
					}
				});
			if (response != null)
				return RequestContext.ToOptimizedResult(response);

			#endregion

			// Perform uncached data access auth request
			DataItems.Result result = null;
			// The access lookup runs only when no cached flag vouches for this user. A non-array
			// result is treated as an error, and its text is returned as the message.
			if (!dashboardauthed && !userguidauthed)
			{
				var resultagg = _data.LookupDataItems(UserId, new[] { request.Guid }, request.DashboardGuid, true, true);
				if (!(resultagg is DataItems.Result[]))
					return RequestContext.ToOptimizedResult(new DataItemResponse { Error = new Error { Message = (resultagg ?? "").ToString() } });
				result = (resultagg as DataItems.Result[]).FirstOrDefault();

				// An empty lookup result gives an empty response with no error.
				if (result == null)
					return RequestContext.ToOptimizedResult(new DataItemResponse());
			}

			#region Caching - Data cache hit

			// This shared key has neither user nor dashboard, so it is read only after a flag or
			// the lookup has granted access.
			resultkey = GetGuidResponseKey(request);
			response = GetCachedResponse(resultkey);
			if (response != null)
				return RequestContext.ToOptimizedResult(response);

			#endregion

			// Access data item through data layer, performing data retrieval
			var parms = (request.Parameters ?? new List<DataItemParameter>()).Select(p => new DataParameter { Name = p.Name, Type = p.Type, Value = p.Value });
			// Request parameters are keyed by the item guid; a null parameter list becomes an
			// empty array.
			var parmdict = new Dictionary<string, DataParameter[]> { { request.Guid, parms.ToArray() } };
			var dataagg = _data.GetData(UserId, request.DashboardGuid, parmdict, withauth: false);
			if (!(dataagg is DataItems.Result[]))
				return new DataItemResponse { Error = new Error { Message = (dataagg ?? "").ToString() } };
			var data = (dataagg as DataItems.Result[]).FirstOrDefault();

			if (data == null)
				return RequestContext.ToOptimizedResult(new DataItemResponse());

			response = new DataItemResponse { DataItem = _mapper.Map<DataItems.Result, Velrania.Shared.Models.Dto.v3.DataItem>(data) };

			#region Caching - Stuff

			// Cache auth 
			data.Hash = data.Hash ?? CryptoUtil.GetMd5(data.Data);
			datakey = GetDataCacheKey(data.Hash);
			// Items whose container id starts with "dashboard/" are cached only at dashboard level
			// and tied to the dashboard, and the method returns here.
			if (data.ContainerId.StartsWith("dashboard/"))
			{
				if (!dashboardauthed)
				{
					Cache.Set(dashboardauthkey, true, expiration);
					CacheRelateToDashboard(request.DashboardGuid, dashboardauthkey);
				}
				dashboardauthresponsekey = dashboardauthresponsekey ?? GetGuidDashboardResponseKey(request);
				CacheResponse(dashboardauthresponsekey, response, datakey, expiration, request.DashboardGuid);

				// Return non-cached response
				return RequestContext.ToOptimizedResult(response);
			}

			// Items outside a dashboard container set the per-user flag.
			if (!userguidauthed)
				Cache.Set(userguidauthkey, true, expiration);

			// Cache response
			if (data.UserId != null)
			{
				// Items that carry a user id are cached under the per-user key. All others fall
				// through to the shared key.
				CacheResponse(userguidauthresponsekey, response, datakey, expiration);

				// Return non-cached response
				return RequestContext.ToOptimizedResult(response);
			}

			CacheResponse(resultkey, response, datakey, expiration);

			#endregion

			// Return non-cached response
			return RequestContext.ToOptimizedResult(response);
		}

		/// <summary>
		/// Caches a mapped copy of the response whose Data holds the data key, and caches the
		/// payload text under that key with the same expiry. The response passed in keeps its
		/// payload for the caller. With a dashboard guid, both keys are tied to that dashboard.
		/// </summary>
		public void CacheResponse(string responsekey, DataItemResponse response, string datakey, System.TimeSpan expiration, string dashboardguid = null)
		{
			string rdata = response.DataItem.Data;
			var responsec = _mapper.Map<DataItemResponse, DataItemResponse>(response);
			responsec.DataItem.Data = datakey;
			Cache.Set(responsekey, responsec, expiration);
			Cache.Set(datakey, rdata, expiration);

			if (dashboardguid != null)
			{
				CacheRelateToDashboard(dashboardguid, responsekey);
				CacheRelateToDashboard(dashboardguid, datakey);
			}
		}

		/// <summary>
		/// Reads a response and then its payload, and returns null if either entry is missing. The
		/// auth action runs between the two reads, so it runs even when the payload has expired.
		/// </summary>
		public DataItemResponse GetCachedResponse(string responsekey, System.Action authaction = null)
		{
			var response = Cache.Get<DataItemResponse>(responsekey);
			if (response == null)
				return null;
			if (authaction != null)
				authaction();
			var data = Cache.Get<string>(response.DataItem.Data);
			if (data == null)
				return null;
			response.DataItem.Data = data;
			return response;
		}

		/// <summary>
		/// Response key shared by all users: item guid, parameter string and "v3".
		/// </summary>
		public static string GetGuidResponseKey(DataItemRequest request)
		{
			var args = new List<string>();
			args.Add("i=" + request.Guid);
			args.Add(GetParamString(request));
			args.Add("v3");
			return UrnId.CreateWithParts("dataitemresponse", args.ToArray());
		}

		/// <summary>
		/// Per-user access flag key. It has no parameters, so one flag covers every parameter set
		/// for the item.
		/// </summary>
		public static string GetUserGuidAuthKey(DataItemRequest request, string userid)
		{
			var args = new List<string>();
			args.Add("i=" + request.Guid);
			args.Add("u=" + userid);
			args.Add("v3");
			return UrnId.CreateWithParts("dataitemauth", args.ToArray());
		}

		public static string GetUserGuidResponseKey(DataItemRequest request, string userid)
		{
			var args = new List<string>();
			args.Add("i=" + request.Guid);
			args.Add(GetParamString(request));
			args.Add("u=" + userid);
			args.Add("v3");
			return UrnId.CreateWithParts("dataitemresponse", args.ToArray());
		}

		/// <summary>
		/// Dashboard response key: item guid, parameters and dashboard guid, with no user.
		/// </summary>
		public static string GetGuidDashboardResponseKey(DataItemRequest request)
		{
			var args = new List<string>();
			args.Add("i=" + request.Guid);
			args.Add(GetParamString(request));
			args.Add("d=" + request.DashboardGuid);
			args.Add("v3");
			return UrnId.CreateWithParts("dataitemresponse", args.ToArray());
		}

		/// <summary>
		/// Per-user, per-dashboard access flag key; it also has no parameters.
		/// </summary>
		public static string GetUserGuidDashboardAuthKey(DataItemRequest request, string userid)
		{
			var args = new List<string>();
			args.Add("i=" + request.Guid);
			args.Add("d=" + request.DashboardGuid);
			args.Add("u=" + userid);
			args.Add("v3");
			return UrnId.CreateWithParts("dataitemauth", args.ToArray());
		}

		public static string GetDataCacheKey(string hash)
		{
			var args = new List<string>();
			args.Add("h=" + hash);
			args.Add("v3");
			return UrnId.CreateWithParts("dataitem", args.ToArray());
		}

		/// <summary>
		/// Builds name and URL-encoded value pairs in request order, so the same parameters given
		/// in another order yield a different key.
		/// </summary>
		private static string GetParamString(DataItemRequest request)
		{
			var args = new List<string>();
			if (request.Parameters != null && request.Parameters.Count() > 0)
				foreach (var p in request.Parameters)
				{
					args.Add("n=" + p.Name);
					args.Add("v=" + System.Web.HttpUtility.UrlEncode(p.Value));
				}
			return UrnId.CreateWithParts("p", args.ToArray());
		}

		#endregion
	}

	/// <summary>
	/// The counter names match the strings used in Get: a running item count, and a per-second
	/// rate.
	/// </summary>
	[PerformanceCounter("DataItemRequests", "Data item requests", "The number of data items requested.", "Velrania Web Api", null, System.Diagnostics.PerformanceCounterType.NumberOfItems32)]
	public class DataItemRequestsPerformanceCounter
	{
	}

	[PerformanceCounter("DataItemRequestsPerSecond", "Data item requests/sec", "The number of data items requested per second.", "Velrania Web Api", null, System.Diagnostics.PerformanceCounterType.RateOfCountsPerSecond32)]
	public class DataItemRequestsPerSecondPerformanceCounter
	{
	}
}

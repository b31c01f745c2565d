/*
 * Cache keys made of a kind of entry (one of CacheUrns), the context the entry belongs to and the
 * parts that identify it, e.g. urn:assetnotfound:v2:user/1:hub/3:asset/7.
 */
using System;
using System.Linq;
using ServiceStack.Common;

namespace Velrania.Server.Core.Caching
{
	public static class CacheUrns
	{
		public const string AssetNotFound = "assetnotfound";
	}

	public static class CacheContextUtil
	{
		/// <summary>
		/// A null part becomes an empty segment, so keys keep their positions.
		/// </summary>
		public static string GetUrnId(string context, string urn, params object[] parts)
		{
			return UrnId.CreateWithParts(urn, new[] { context }.Concat(parts.Select(Convert.ToString)).ToArray());
		}
	}
}

/*
 * Validation attributes for request properties: whole-string pattern matching, rejection of
 * parent-directory segments, GUID and boolean format checks, and an entity id check that combines
 * them. Each one treats null as valid, so a property that must be present also needs Required.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Velrania.Shared.Models
{
	/// <summary>
	/// AllowMultiple lets a property carry several patterns, each of which must match the whole
	/// string.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public class RegularExpressionAttribute : System.ComponentModel.DataAnnotations.RegularExpressionAttribute
	{
		public RegularExpressionAttribute(string pattern)
			: base(pattern)
		{
		}
	}

	public class PathTraversalAttribute : ValidationAttribute
	{
		public PathTraversalAttribute()
		{
		}

		/// <summary>
		/// Determines whether the specified value is valid.
		/// <para>--a <c>null</c> value is considered valid.</para>
		/// </summary>
		public override bool IsValid(object value)
		{
			if (value == null)
			{
				//It's up to the controller logic to ensure this attribute is used in conjunction with a Required constraint.
				return true;
			}

			// The string cast limits this to string properties; "a/../b" and "a\..\b" fail, while
			// "v1..2" passes.
			if (((string)value).Contains("../") || ((string)value).Contains("..\\"))
			{
				return false;
			}

			string path = (string)value;
			if (path == ".." || path.EndsWith("/..") || path.EndsWith("\\.."))
			{
				return false;
			}

			return true;
		}
	}

	public class GuidFormatAttribute : ValidationAttribute
	{
		public GuidFormatAttribute()
		{
		}

		public override bool IsValid(object value)
		{
			if (value == null)
			{
				//It's up to the controller logic to ensure this attribute is used in conjunction with a Required constraint.
				return true;
			}

			Guid guidResult;
			return Guid.TryParse((string)value, out guidResult);
		}
	}

	public class BoolFormatAttribute : ValidationAttribute
	{
		public BoolFormatAttribute()
		{
		}

		public override bool IsValid(object value)
		{
			if (value == null)
			{
				//It's up to the controller logic to ensure this attribute is used in conjunction with a Required constraint.
				return true;
			}
			bool boolResult;
			// Going through ToString lets bool properties use this check, where it always passes
			// since True and False parse; on strings "false" passes and "1" fails.
			return bool.TryParse(value.ToString(), out boolResult);
		}
	}

	public class KpiOrHubOrGuidAttribute : ValidationAttribute
	{
		public KpiOrHubOrGuidAttribute()
		{
		}

		public override bool IsValid(object value)
		{
			if (value == null)
			{
				//It's up to the controller logic to ensure this attribute is used in conjunction with a Required constraint.
				return true;
			}

			// kpi/12 passes the first check, hub/7 or 7 the second, a GUID the third; activity/3
			// fails all three.
			var kpiRegexAttribute = new RegularExpressionAttribute("^kpi/\\d+$");
			var hubRegexAttribute = new RegularExpressionAttribute("^(hub/)?\\d+$");
			var guidAttribute = new GuidFormatAttribute();

			return (
					kpiRegexAttribute.IsValid(value)
					|| hubRegexAttribute.IsValid(value)
					|| guidAttribute.IsValid(value)
				);
		}
	}

	public class RequiredAttribute : System.ComponentModel.DataAnnotations.RequiredAttribute
	{
		public RequiredAttribute()
		{
		}
	}
}

/*
 * Pairs a permission Key with whether it is Allowed.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class Permission
	{
		public string Key { get; set; }

		public bool Allowed { get; set; }
	}
}

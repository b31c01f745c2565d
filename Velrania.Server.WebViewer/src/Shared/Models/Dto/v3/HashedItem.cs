/*
 * Pairs an item Id with a Hash string.
 */
using System;

namespace Velrania.Shared.Models.Dto.v3
{
	[Serializable]
	public class HashedItem
	{
		public string Id { get; set; }

		public string Hash { get; set; }
	}
}

/*
 * Records that a data view is checked out; the unique constraint on DataViewId allows at most one
 * checkout document per data view.
 */
using System;
using Velrania.Server.Core.Extensions;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core
{
	public class DataViewCheckout
	{
		public string Id { get; set; }
		[UniqueConstraint]
		public string DataViewId { get; set; }
		public DateTime Created { get; set; }

		public DataViewCheckout()
		{
			Id = Guid.NewGuid().ToHexatridecimalString();
			Created = DateTime.UtcNow;
		}
	}
}

/*
 * Counts documents by kind and parent: each map emits a Result with Count 1, an Item label and a
 * Parent id, and the reduce sums rows sharing both keys into one tally per pair.
 */
using System;
using System.Linq;
using System.Web;
using Velrania.Server.Core;

using Raven.Client.Indexes;

namespace Velrania.Server.Indexes
{
	public class ItemCounts : AbstractMultiMapIndexCreationTask<ItemCounts.Result>
	{
		public class Result
		{
			/// Our document count should always be 1
			public int Count { get; set; }

			/// This will be a name, as in, "dashboards_in_hub" or "tokens_for_user"
			public string Item { get; set; }

			/// For nested items (or children below a parent item) we'll set this so 
			/// we know which parent the item is for.
			public string Parent { get; set; }
		}
		
		public ItemCounts()
		{
			// Dashboards are mapped twice, so each one counts toward its hub here and toward its
			// group below.
			AddMap<Dashboard>(items => from i in items
									   select new Result {
										   Parent = i.HubId,
										   Item = "dashboards_in_hub",
										   Count = 1
									   });

			// Dashboard groups are now associated with hubs
			AddMap<DashboardGroup>(items => from i in items
											select new Result
											{
												Parent = i.HubId,
												Item = "dashboardgroups_in_hub",
												Count = 1
											});

			AddMap<Dashboard>(items => from i in items
									   select new Result
									   {
										   Parent = i.DashboardGroupId,
										   Item = "dashboards_in_dashboardgroup",
										   Count = 1
									   });

			AddMap<UserGroup>(items => from i in items
											select new Result
											{
												Parent = i.OwningId,
												Item = "usergroups_in_hub",
												Count = 1
											});

			// Users with Id "user/1" or username "guest" are skipped; Parent is null, so all
			// others fall into one row.
			AddMap<User>(items => from i in items where i.Id != "user/1" && i.Username != "guest" select new Result
							   {
								   Parent = (string)null,
								   Item = "users_in_instance",
								   Count = 1
							   });

			// One row per token, keyed by UserId, so this label's count is that user's token
			// total.
			AddMap<AuthenticationToken>(items => from i in items
											select new Result
											{
												Parent = i.UserId,
												Item = "active_users",
												Count = 1
											});


			// Output keeps the map shape so it can be reduced again; three dashboards with HubId
			// "h1" give one row with Count 3.
			Reduce = results => from r in results
								group r by new { r.Parent , r.Item } into g
								select new Result
								{
									Parent = g.Key.Parent,
									Item = g.Key.Item,
									Count = g.Sum(x => x.Count)
								};

			// Count is stored for reading from the index; Item and Parent match exactly,
			// untokenised.
			Store(x => x.Count, Raven.Abstractions.Indexing.FieldStorage.Yes);
			Index(x => x.Item, Raven.Abstractions.Indexing.FieldIndexing.NotAnalyzed);
			Index(x => x.Parent, Raven.Abstractions.Indexing.FieldIndexing.NotAnalyzed);
		}
	}
}

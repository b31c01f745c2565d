/*
 * Builds one search entry per user id by merging rows from hub, user and user group documents in a
 * RavenDB multi-map/reduce index. Five maps each emit the same Result shape, filling only the
 * fields their source document knows and leaving the rest null, empty or false. The reduce groups
 * all rows by UserId and combines them: arrays are concatenated, the single non-null name fields
 * are picked, and each flag is true if any row has it true. The constructor finally marks the
 * searchable fields and stores Hubs.
 */
using System.Linq;

using Raven.Client.Indexes;
using Raven.Abstractions.Indexing;
using Raven.Abstractions.Data;

using Velrania.Server.Core;
using Raven.Bundles.Authorization.Model;

namespace Velrania.Server.Indexes {
    /// <summary>
    /// Result is both the map output and the reduce output, so every map must project exactly the
    /// same set of properties, because RavenDB may feed reduced results back through the reduce.
    /// </summary>
    public class UserSearch : AbstractMultiMapIndexCreationTask<UserSearch.Result> {
        public class Result {
            public string Email { get; set; }
            /// <summary>
            /// Hub ids the user belongs to in any role; repeats coming from several role rows are
            /// removed in the reduce.
            /// </summary>
            public string[] Hubs { get; set; }
            /// <summary>
            /// Entries of the form hubId + ":owner", ":publisher" or ":member", not deduplicated,
            /// so one hub can appear here with several roles.
            /// </summary>
            public string[] HubsAndRoles { get; set; }
            public bool IsActive { get; set; }
            /// <summary>
            /// True only when the user document has a non-null PasswordHash; the hash itself is
            /// never copied into the index.
            /// </summary>
            public bool IsPasswordSet { get; set; }
            public bool IsLockedOut { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Holds only those of the user's Roles that start with "security/".
            /// </summary>
            public string[] SecurityGroups { get; set; }
            public string[] UserGroups { get; set; }
            /// <summary>
            /// Grouping key of the reduce; rows from hubs and user groups reach the user's details
            /// only through this value.
            /// </summary>
            public string UserId { get; set; }
            public string Username { get; set; }
        }

        public UserSearch() {
            // One row per Members entry with IsOwner set, tagged ":owner"; the user's own details
            // stay null so the reduce takes them from the user row.
            AddMap<Hub>(hubs => (from hub in hubs
                                from member in hub.Members
                                where member.IsOwner
                                select new {
                                    hub = hub,
                                    member = member
                                })
                                .Select(h__TransparentIdentifier0 => new UserSearch.Result {
                                    Hubs = new string[] {
                                        h__TransparentIdentifier0.hub.Id
                                    },
                                    HubsAndRoles = new string[] {
                                        h__TransparentIdentifier0.hub.Id + ":owner"
                                    },
                                    UserId = h__TransparentIdentifier0.member.UserId,
                                    Username = (string)null,
                                    Email = (string)null,
                                    Name = (string)null,
                                    UserGroups = (string[])null,
                                    IsActive = false,
                                    IsPasswordSet = false,
                                    SecurityGroups = (string[])null,
                                    IsLockedOut = false
                                })
            );
            // Same shape as the owner map, for Members entries whose IsPublisher is true, tagged
            // ":publisher".
            AddMap<Hub>(hubs => (from hub in hubs
                                from member in hub.Members
                                where member.IsPublisher
                                select new {
                                    hub = hub,
                                    member = member
                                })
                                .Select(h__TransparentIdentifier1 => new UserSearch.Result {
                                    Hubs = new string[] {
                                       h__TransparentIdentifier1.hub.Id
                                    },
                                    HubsAndRoles = new string[] {
                                        h__TransparentIdentifier1.hub.Id + ":publisher"
                                    },
                                    UserId = h__TransparentIdentifier1.member.UserId,
                                    Username = (string)null,
                                    Email = (string)null,
                                    Name = (string)null,
                                    UserGroups = (string[])null,
                                    IsActive = false,
                                    IsPasswordSet = false,
                                    SecurityGroups = (string[])null,
                                    IsLockedOut = false
                                })
            );
            // Emits ":member" for every Members entry whose IsPublisher is false, whatever IsOwner
            // is, so an owner who is not a publisher of hub "hubs/7" yields both "hubs/7:owner"
            // and "hubs/7:member".
            AddMap<Hub>(hubs => (from hub in hubs
                                from member in hub.Members
                                where !(member.IsPublisher)
                                select new {
                                    hub = hub,
                                    member = member
                                })
                                .Select(h__TransparentIdentifier2 => new UserSearch.Result {
                                    Hubs = new string[] {
                                        h__TransparentIdentifier2.hub.Id
                                    },
                                    HubsAndRoles = new string[] {
                                        h__TransparentIdentifier2.hub.Id + ":member"
                                    },
                                    UserId = h__TransparentIdentifier2.member.UserId,
                                    Username = (string)null,
                                    Email = (string)null,
                                    Name = (string)null,
                                    UserGroups = (string[])null,
                                    IsActive = false,
                                    IsPasswordSet = false,
                                    SecurityGroups = (string[])null,
                                    IsLockedOut = false
                                })
            );
            // The only map that fills Username, Email, Name and the three flags, with one row per
            // user document.
            AddMap<User>(users => from user in users
                                  select new UserSearch.Result {
                                      // Empty arrays keep the hub fields present on the user row
                                      // while adding nothing when the reduce concatenates them.
                                      Hubs = new string[] { },
                                      HubsAndRoles = new string[] { },
                                      UserId = user.Id,
                                      Username = user.Username,
                                      Email = user.Email,
                                      Name = user.Name,
                                      UserGroups = (string[])null,
                                      SecurityGroups = (from x in user.Roles
                                                        where x.StartsWith("security/")
                                                        select x
                                                       ).ToArray(),
                                      IsActive = user.IsActive,
                                      IsPasswordSet = (user.PasswordHash != null),
                                      IsLockedOut = user.IsLockedOut
                                  }
            );
            // One row per user id listed in a user group, carrying that group's id as a
            // one-element UserGroups array.
            AddMap<UserGroup>(usergroups => from usergroup in usergroups
                                            from userid in usergroup.UserIds
                                            select new UserSearch.Result {
                                                // Hub ids come only from the hub maps, so this row
                                                // leaves Hubs unset.
                                                Hubs = (string[])null,
                                                HubsAndRoles = new string[] { },
                                                UserId = userid,
                                                Username = (string)null,
                                                Email = (string)null,
                                                Name = (string)null,
                                                UserGroups = new[] { usergroup.Id },
                                                IsActive = false,
                                                IsPasswordSet = false,
                                                SecurityGroups = (string[])null,
                                                IsLockedOut = false
                                            }
            );

            // Trace for "users/1", owner but not publisher of "hubs/7" and listed in
            // "usergroups/2": the rows are owner, member, user and user group, giving Hubs
            // ["hubs/7"], HubsAndRoles ["hubs/7:owner", "hubs/7:member"], UserGroups
            // ["usergroups/2"] and details from the user row. Username, Email and Name take the
            // one row where they are non-null, since only the user map sets them; the flags use
            // Any because every other map emits false.
            Reduce = results => from r in results
                                group r by r.UserId into g
                                select new UserSearch.Result {
                                    // Distinct collapses the repeated hub id that an owner or
                                    // publisher row and a member row for the same hub both
                                    // contribute.
                                    Hubs = (from x in g
                                            from hub in x.Hubs
                                            select hub
                                           ).Distinct().ToArray(),
                                    HubsAndRoles = (from x in g
                                                    from hub in x.HubsAndRoles
                                                    select hub
                                                   ).ToArray(),

                                    UserId = g.Key,
                                    Username = (from x in g
                                                where x.Username != null
                                                select x).SingleOrDefault().Username,
                                    Email = (from x in g
                                             where x.Email != null
                                             select x).SingleOrDefault().Email,
                                    Name = (from x in g
                                            where x.Name != null
                                            select x).SingleOrDefault().Name,
                                    IsActive = (from x in g
                                                where x.IsActive
                                                select x.IsActive).Any(),
                                    IsLockedOut = (from x in g
                                                   where x.IsLockedOut
                                                   select x.IsLockedOut).Any(),
                                    IsPasswordSet = (from x in g
                                                     where x.IsPasswordSet
                                                     select x.IsPasswordSet).Any(),
                                    UserGroups = (from x in g
                                                  from ug in x.UserGroups
                                                  select ug
                                                 ).ToArray(),
                                    SecurityGroups = (from x in g
                                                      from ug in x.SecurityGroups
                                                      select ug
                                                     ).ToArray()
                                };

            // indices
            Index(x => x.Email, FieldIndexing.Default);
            // Each Index call lets queries filter on that field of the reduced entry, for example
            // finding users by name or e-mail.
            Index(x => x.Name, FieldIndexing.Default);
            Index(x => x.Username, FieldIndexing.Default);
            // These fields are arrays, so a query for one hub or group id matches any user whose
            // array contains it.
            Index(x => x.Hubs, FieldIndexing.Default);
            Index(x => x.UserGroups, FieldIndexing.Default);
            Index(x => x.SecurityGroups, FieldIndexing.Default);
            // The two flags are indexed as reduced, so a filter on IsActive or IsPasswordSet sees
            // the value merged from the user row.
            Index(x => x.IsActive, FieldIndexing.Default);
            Index(x => x.IsPasswordSet, FieldIndexing.Default);

            // Storing Hubs lets a query read a user's hub ids straight from the index entry
            // without loading the user or hub documents.
            Store(x => x.Hubs, FieldStorage.Yes);
        }
    }
}

/*
 * Grants, revokes and checks access to stored documents through the RavenDB authorization bundle,
 * and keeps role membership and explicit permissions in step with the documents that carry them.
 * Every method opens its own short-lived session from the injected store, so the database is the
 * only state shared between calls. Role-based methods read the entity's SecurityGroups map, which
 * CreateRoles fills, so roles must be created before users are added to them or group ids are
 * looked up. Explicit grants write DocumentPermission entries whose Note the explicit-permission
 * queries later read, and then patch the document's AuthorizationsAllowed list with script
 * fragments from ExplicitOperationScripts. Paths returned by GetSecurePaths feed the
 * GetSecureItems overloads, which join them into one space-delimited search string.
 */
namespace Velrania.Server.Core.Services
{
    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text;
    using System.Text.RegularExpressions;

    using Velrania.Server.Core.Dto;
    using Velrania.Server.Core.Extensions;
    using Velrania.Server.Core.Interfaces;
    using Velrania.Server.Indexes;

    using NLog;

    using Raven.Abstractions.Data;
    using Raven.Bundles.Authorization.Model;
    using Raven.Client;
    using Raven.Client.Authorization;
    using Raven.Client.Indexes;
    using Raven.Client.Linq;

    #endregion

    public partial class AuthorizationService : IAuthorizationService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The only member besides the logger; every method opens and disposes its own session from
        /// it, so loaded documents and pending changes never carry over from one call to the next.
        /// </summary>
        private readonly IDocumentStore _store;

        public AuthorizationService(IDocumentStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Asks the bundle whether the user may perform the operation on the document, using a
        /// fresh session for this one check.
        /// </summary>
        public bool IsAllowed(string userid, Enum operation, string entityid)
        {
            using (var session = _store.OpenSession())
            {
                return session.Advanced.IsOperationAllowedOnDocument(userid, operation, entityid);
            }
        }

        /// <remarks>
        /// Everyone group cannot be searched directly because the '-' characters in the id are being interpreted as
        /// wild-char searchers (for some reason 2.5 still does not escape these correctly).  Therefore we map all
        /// everyone/{hubid} group id back to the owners group id for that hub.  This will still perform the desired
        /// behavior.
        /// </remarks>
        public IEnumerable<string> FilterByExplicitPermissions(IEnumerable<string> userorusergroupids, string entityid, Enum operation)
        {
            // Maps each caller id to the id actually searched for: everyone-group ids become the
            // hub's Member security group id, and all others map to themselves. Keys stay as the
            // caller's ids so results can be reported in the caller's terms, and ToDictionary
            // throws ArgumentException if the same id is passed twice.
            var idmaps = userorusergroupids
                .ToDictionary(
                    x => x,
                    x =>
                    UserGroup.IsEveryoneGroup(x)
                        ? this.GetSecurityGroupId<Hub>(UserGroup.ParseHubIdFromEveryoneGroupId(x),
                                                       Hub.Role.Member)
                        : x);

            // Two everyone-group ids for the same hub map to the same value, so that term is
            // searched twice and both keys can match the same note.
            var idstocheck = idmaps.Values;

            var query = new StringBuilder();
            query.AppendFormat("EntityId: {0} AND Operation: {1} AND ({2})", 
                entityid, 
                operation.ToAuthString(), 
                string.Join("", idstocheck.Select(x => "Note: *" + x + (x != idstocheck.Last() ? " OR " : string.Empty))));

            // This has to use the wildcard character (which ironically has to be turned on explicitly) because the note
            // fields we are searching are file paths and cannot be escaped or tokenized with standard analyzers.
            var wildcardterms = string.Join(" ", idstocheck.Select(x => "*" + x));

            string[] rs;

            // The index query keeps entries for this entity and operation whose Note matches any
            // space-separated term, each term carrying a leading * so that a note
            // hub/1/usergroup/7 is found by *usergroup/7. Each matching note then loses its first
            // entityid.Length + 1 characters, the entity id and one separator, so with entityid
            // hub/1 it becomes usergroup/7; a note shorter than that makes Remove throw
            // ArgumentOutOfRangeException.
            using (var session = _store.OpenSession())
            {
                // Don't worry, it will return ALL explicit authorizations, Raven just doesn't
                // seem to recognize that it should return all documents for a query due to nature
                // of how the authorization bundle works.

                // Escape and wildcard are both options because in this case the results need to be expanded since we are
                // explicitly using the wildcard (and it being turned on) to control/contain the results.
                var resultpath = session.Query<ExplicitPermissionSearch.Result, ExplicitPermissionSearch>()
                                    .Where(x =>
                                        x.EntityId == entityid
                                        && x.Operation == operation.ToAuthString()
                                    )
                                    .Search(x => x.Note, wildcardterms, 1, SearchOptions.Or, EscapeQueryOptions.AllowPostfixWildcard)
                                    .Select(x => x.Note)
                                    .TakeAll(session)
                                    .ToArray();

                // Because the everyone group is being replaced with the owners group for the purpose of searching, the path needs to be 
                // corrected for those users who pass in an everyone group id.  Using the original id is not viable because the '-' character
                // messes up wildcard path searching in Raven.
                rs = resultpath.Select(x => x.Remove(0, entityid.Length + 1)).ToArray();
            }

            // Returns the caller's original keys rather than the searched values, so an
            // everyone-group id comes back exactly as passed in. The sequence is deferred and runs
            // when the caller enumerates it, against the already materialised rs.
            var results =
                idmaps
                    .Where(x => x.Value.In(rs))
                    .Select(x => x.Key);

            _logger.Trace("Filtered by explicit permissions.");

            return results;
        }

        /// <summary>
        /// Returns every accessor id with an explicit grant of the operation on the entity, without
        /// filtering by accessor kind; callers tell the kinds apart by their user/, usergroup/ and
        /// security/ prefixes.
        /// </summary>
        public IEnumerable<string> SearchExplicitPermissions(string entityid, Enum operation)
        {
            string[] results;

            var query = new StringBuilder();
            query.AppendFormat("EntityId: {0} AND Operation: {1}",
                entityid,
                operation.ToAuthString());


            // The notes are materialised inside the using block, so the query executes while the
            // session is still open.
            using (var session = _store.OpenSession())
            {
                // Don't worry, it will return ALL explicit authorizations, Raven just doesn't
                // seem to recognize that it should return all documents for a query due to nature
                // of how the authorization bundle works.
                var resultpath = session.Query<ExplicitPermissionSearch.Result, ExplicitPermissionSearch>()
                                    .Where(x =>
                                        x.EntityId == entityid
                                        && x.Operation == operation.ToAuthString())
                                    .TakeAll(session)
                                    .Select(x => x.Note)
                                    .ToArray();

                // Strips the entity id and one separator character from each note, as
                // FilterByExplicitPermissions does: for entity hub/1 the note hub/1/user/5 yields
                // user/5.
                results = resultpath.Select(x => x.Remove(0, entityid.Length + 1)).ToArray();
            }

            return results;
        }

        public IEnumerable<UserDto> GetEffectiveUsersWhoCanExplicitlyPerformOperation(string entityid, Enum operation)
        {
            // Explicit grants are split by accessor kind, and ids with any other prefix are
            // ignored. The three filtered sequences are lazy and are re-evaluated by each Count
            // and Join, which only re-reads the array already returned.
            var authroles = this.SearchExplicitPermissions(entityid, operation);

            var allowedusers = authroles.Where(x => x.StartsWith("user/"));
            var allowedusergroups = authroles.Where(x => x.StartsWith("usergroup/"));
            var allowedsecuritygroups = authroles.Where(x => x.StartsWith("security/"));

            if (!allowedusers.Any() && !allowedusergroups.Any() && !allowedsecuritygroups.Any())
            {
                return new UserDto[0];
            }

            IRavenQueryable<UserSearch.Result> usresults;

            using (var session = _store.OpenSession())
            {
                // The query starts as the whole UserSearch index and gains one Search clause for
                // each non-empty list below.
                usresults = session.Query<UserSearch.Result, UserSearch>();

                // With SearchOptions.Or the clauses are combined by OR, so a user matches when
                // listed directly, when in a listed user group or when holding a listed security
                // group. For grants to user/5 and usergroup/2 the query asks for UserId user/5 OR
                // UserGroups usergroup/2; ids within one list are space-separated terms.
                if (allowedusers.Count() > 0)
                {
                    var users = string.Join(" ", allowedusers);

                    usresults = usresults.Search(x => x.UserId, users, 1, SearchOptions.Or);
                }

                if (allowedusergroups.Count() > 0)
                {
                    var usergroups = string.Join(" ", allowedusergroups);

                    usresults = usresults.Search(x => x.UserGroups, usergroups, 1, SearchOptions.Or);
                }

                if (allowedsecuritygroups.Count() > 0)
                {
                    var securitygroups = string.Join(" ", allowedsecuritygroups);

                    usresults = usresults.Search(x => x.SecurityGroups, securitygroups, 1, SearchOptions.Or);
                }

                // Executes and projects to UserDto inside the using block; returning the lazy
                // query instead would run it against a disposed session.
                var resultusers =
                    usresults
                        .TakeAll(session)
                        .ToArray()
                        .Select(x =>
                                new UserDto
                                    {
                                        Email = x.Email,
                                        Id = x.UserId,
                                        Name = x.Name,
                                        Username = x.Username
                                    })
                        .ToArray();

                return resultusers;
            }
        }

        public bool IsInRole<T>(string userid, Enum role, string entityid) where T : IAuthorizableEntity
        {
            using (var session = _store.OpenSession())
            {
                // Looks up the role's security group id in the entity's SecurityGroups map and
                // then checks for it in the user's Roles list. Load gives null for a missing
                // entity or user and the following member access throws, and a role with no entry
                // in the map throws KeyNotFoundException.
                var rid = session.Load<T>(entityid).SecurityGroups[role.ToAuthString()];

                var user = session.Load<User>(userid);

                return user.Roles.Contains(rid);
            }
        }

        /// <summary>
        /// Gets the roles a user has on the provided entity
        /// </summary>
        /// <param name="userid">the id of the user</param>
        /// <param name="entityid">the id of the entity</param>
        /// <returns>sequence of roles</returns>
        public IEnumerable<Enum> GetRolesForUser<TEntity, TEntityRoles>(string userid, string entityid) where TEntity : IAuthorizableEntity where TEntityRoles : struct
        {
            var roles = new Enum[0].ToList();

            // Enum.GetValues throws ArgumentException if TEntityRoles is not an enum, which the
            // struct constraint alone does not rule out. Each value costs one IsInRole call, which
            // opens its own session and loads both documents again, so a role enum with 4 values
            // means 4 sessions and 8 loads.
            foreach (TEntityRoles role in Enum.GetValues(typeof (TEntityRoles)))
            {
                var isrole = this.IsInRole<TEntity>(userid, role as Enum, entityid);

                if (isrole)
                {
                    roles.Add(role as Enum);
                }
            }

            return roles;
        }

        /// <summary>
        /// Applies security roles and set up a default owner
        /// </summary>
        public IAuthorizableEntity ApplySecurity<T>(T entity) where T : IAuthorizableEntity
        {
            using (var session = _store.OpenSession())
            {
                _logger.Debug("Applying default security on {0}.", entity.Id);

                // Writes the entity's AuthorizationMap as its bundle authorization. SaveChanges
                // must come before the patch, because the patch goes straight to the database
                // through DatabaseCommands, outside the session's unit of work, and only affects
                // what has already been written.
                session.SetAuthorizationFor(entity, entity.AuthorizationMap);

                session.SaveChanges();

                // Need to add system permissions via script because we can't know the documentid
                // until the document is saved.
                session
                    .Advanced
                    .DocumentStore
                    .DatabaseCommands
                    .Patch(entity.Id, new ScriptedPatchRequest {Script = entity.SystemPermissionsScript});

                _logger.Info("Applied default security on {0}.", entity.Id);

                // The returned instance is the caller's in-memory object, so it does not show
                // fields changed by the server-side patch.
                return entity;
            }
        }

        public void AddUsersToRoles(IAuthorizableEntity entity, string[] userids, Enum[] roles)
        {
            using (var session = _store.OpenSession())
            {
                _logger.Debug("Adding {0} users to {1} roles for {2}.", userids.Count(), roles.Count(), entity.Id);

                // Each role is turned into its security group id through entity.SecurityGroups,
                // which CreateRoles filled. A role with no entry throws KeyNotFoundException
                // before any document is loaded.
                var securityids = roles.Select(x => entity.SecurityGroups[x.ToAuthString()]).ToArray();
                var users = session.Load<User>(userids);
                var sgs = session.Load<SecurityGroup>(securityids);

                // Both sides of the membership are updated together: user.Roles gets the group id
                // and the group's UserIds gets the user id. Union drops duplicates, so adding a
                // user to a role they already hold leaves both lists as they were; two users and
                // three roles give six pairings.
                foreach (var user in users)
                {
                    foreach (var sg in sgs)
                    {
                        user.Roles = user.Roles.Union(new[] { sg.Id }).ToList();
                        sg.UserIds = sg.UserIds.Union(new[] { user.Id }).ToList();
                    }
                }

                // One SaveChanges writes every touched user and group in the same batch, so the
                // two membership lists are stored in step.
                session.SaveChanges();

                _logger.Info("Added users to roles for {0}.", entity.Id);
            }
        }

        public void RemoveUsersFromRoles(IAuthorizableEntity entity, string[] userids, Enum[] roles)
        {
            using (var session = _store.OpenSession())
            {
                _logger.Debug("Removing {0} users from {1} roles for {2}.", userids.Count(), roles.Count(), entity.Id);

                var securityids = roles.Select(x => entity.SecurityGroups[x.ToAuthString()]).ToArray();
                var users = session.Load<User>(userids);
                var sgs = session.Load<SecurityGroup>(securityids);

                foreach (var user in users)
                {
                    foreach (var sg in sgs)
                    {
                        // Except also returns distinct elements, so as well as removing the group
                        // id it collapses any repeated entries in user.Roles and sg.UserIds.
                        // Removing a membership that was never held changes nothing except that
                        // deduplication.
                        user.Roles = user.Roles.Except(new[] { sg.Id }).ToList();
                        sg.UserIds = sg.UserIds.Except(new[] { user.Id }).ToList();
                    }
                }

                session.SaveChanges();

                _logger.Info("Removed users and roles for {0}.", entity.Id);
            }
        }

        public void ClearExplicitPermissions(string trackedentityid)
        {
            string[] trackedentityids;

            // Find all documents with explicit permissions on the tracked entity.  This will include not only the tracked entity but
            // any additional children documents.
            using (var session = _store.OpenSession())
            {
                // The trailing slash keeps a search for hub/1 from matching notes under hub/10.
                var trackedentitystring = trackedentityid + "/";

                // EntityId is collected from every index entry whose note starts with the prefix,
                // so a document appears once per matching permission and may be processed several
                // times; a later pass finds nothing left to remove and saves the same content
                // again.
                trackedentityids = session.Query<ExplicitPermissionSearch.Result, ExplicitPermissionSearch>()
                                   .Where(x => x.Note.StartsWith(trackedentitystring))
                                   .TakeAll(session)
                                   .ToArray()
                                   .Select(x => x.EntityId)
                                   .ToArray();
            }

            // Open a new session for each document being processed for the purpose of batching saves for the least risk of failure.
            foreach (var id in trackedentityids)
            {
                // Each document is saved in its own session, so a failure part way through leaves
                // earlier documents already cleared and later ones untouched.
                using (var session = _store.OpenSession())
                {
                    // Loaded as object because the collected ids can belong to any document type,
                    // and the bundle's authorization calls take the entity instance itself.
                    var entity = session.Load<object>(id);

                    // Orphaned indexed objects can exist, in this even just skip processing this item.
                    if (entity == null) continue;

                    // Get document auth document and remove any permissions that are on the tracked entity.
                    var auth = session.GetAuthorizationFor(entity);
                    // For trackedentityid hub/1, permissions noted hub/1/user/5 are dropped, while
                    // those noted hub/10/user/5 or with no note at all are kept.
                    var pp = auth.Permissions.Where(x => x.Note == null || !x.Note.StartsWith(trackedentityid + "/")).ToList();
                    var cleared = auth.Permissions.Except(pp).Select(x => x.User ?? x.Role).ToArray();

                    auth.Permissions = pp;

                    session.SetAuthorizationFor(entity, auth);

                    var doc = entity as IAuthorizableEntity;

                    // Only the explicit AuthorizationsAllowed entries of the users and groups whose
                    // permissions were dropped go; those granted through other entities stay.
                    doc.AuthorizationsAllowed = doc.AuthorizationsAllowed.Where(x => x.GrantedBy != "explicit" || !cleared.Contains(x.Operator)).ToArray();

                    session.SaveChanges();
                }
            }

            _logger.Debug("Cleared explicit permissions from {0}.", trackedentityid);
        }

        /// <summary>
        /// Grants a user group an operation to a document within Raven DB.  Grant and Revoke methods are NOT no-ops.  Repeated calls to them will result in
        /// duplicated permissions within the authorization data.
        /// </summary>
        public void GrantOperationToUserGroup<T>(string entityid, Enum[] operations, string groupid, string reason) where T : IAuthorizableEntity
        {
            // Passes groupid as the permission's Role and leaves User null; Grant does the storing
            // and the script patch.
            this.Grant<T>(entityid, operations, null, groupid, reason);

            _logger.Info("Granted usergroup {0} to {1} roles on {2}.", groupid, operations.Count(), entityid);
        }

        /// <summary>
        /// Grants a user an operation to a document within Raven DB.  Grant and Revoke methods are NOT no-ops.  Repeated calls to them will result in
        /// duplicated permissions within the authorization data.
        /// </summary>
        public void GrantOperationToUser<T>(string entityid, Enum[] operations, string userid, string reason) where T : IAuthorizableEntity
        {
            // Passes userid as the permission's User and leaves Role null; Grant does the storing
            // and the script patch.
            this.Grant<T>(entityid, operations, userid, null, reason);

            _logger.Info("Granted user {0} to {1} roles on {2}.", userid, operations.Count(), entityid);
        }

        // Only works on User, SecurityGroup, and UserGroup because there is no common interface / abstract class which defines the Permissions property for these items.
        public void GrantOperation(Enum operation, string accessorid, string[] tags, string reason)
        {
            using (var session = _store.OpenSession())
            {
                // Dispatches on the accessor id prefix to the matching document type; an id with
                // none of the three prefixes changes nothing, and SaveChanges has nothing to
                // write. Each call appends a new OperationPermission with a copy of the tags and
                // reason as its Note, so two identical calls store two identical entries.
                if (accessorid.StartsWith("security/"))
                {
                    var sg = session.Load<SecurityGroup>(accessorid);

                    sg.Permissions.Add(
                        new OperationPermission
                        {
                            Allow = true,
                            Operation = operation.ToAuthString(),
                            Tags = tags.ToList(),
                            Note = reason
                        });
                }
                else if (accessorid.StartsWith("usergroup/"))
                {
                    var ug = session.Load<UserGroup>(accessorid);

                    ug.Permissions.Add(
                        new OperationPermission
                            {
                                Allow = true,
                                Operation = operation.ToAuthString(),
                                Tags = tags.ToList(),
                                Note = reason
                            });
                }
                else if (accessorid.StartsWith("user/"))
                {
                    var u = session.Load<User>(accessorid);
                    u.Permissions.Add(
                        new OperationPermission
                        {
                            Allow = true,
                            Operation = operation.ToAuthString(),
                            Tags = tags.ToList(),
                            Note = reason
                        });

                }

                session.SaveChanges();
            }
        }

        public void RevokeOperation(Enum operation, string accessorid, string[] tags, string reason)
        {
            using (var session = _store.OpenSession())
            {
                if (accessorid.StartsWith("user/"))
                {
                    var u = session.Load<User>(accessorid);
                    // Matches the first allowed permission with the same operation, the same note
                    // and the same set of tags. Both Except checks must be empty, so order and
                    // repeats are ignored and tags [a, b] match [b, a, a]. Only that one entry is
                    // removed, so a permission granted twice needs two revokes.
                    var c = u.Permissions.FirstOrDefault(x => x.Allow
                                                        && x.Operation == operation.ToAuthString()
                                                        && x.Tags.Except(tags).Count() == 0 && tags.Except(x.Tags).Count() == 0
                                                        && x.Note == reason);
                    if (c != null)
                    {
                        u.Permissions.Remove(c);
                    }
                }
                else
                {
                    // SecurityGroup and UserGroup are both handled as AuthorizationRole, which
                    // supplies the Permissions list searched below.
                    AuthorizationRole u = null;

                    if (accessorid.StartsWith("security/"))
                    {
                        u = session.Load<SecurityGroup>(accessorid);
                    }
                    else if (accessorid.StartsWith("usergroup/"))
                    {
                        u = session.Load<UserGroup>(accessorid);
                    }

                    var c = u.Permissions.FirstOrDefault(x => x.Allow
                                                        && x.Operation == operation.ToAuthString()
                                                        && x.Tags.Except(tags).Count() == 0 && tags.Except(x.Tags).Count() == 0
                                                        && x.Note == reason);

                    if (c != null)
                    {
                        u.Permissions.Remove(c);
                    }
                }
                
                session.SaveChanges();
            }
        }

        private void Grant<T>(string entityid, Enum[] operations, string userid, string groupid, string reason) where T : IAuthorizableEntity
        {
            // Builds one DocumentPermission per operation with either User or Role set, and reason
            // becomes the Note that the explicit-permission searches read. The Select is deferred
            // and is materialised when AddRange consumes it.
            var permissions = operations.Select(
                x => 
                    new DocumentPermission 
                        {
                            Allow = true,
                            Operation = x.ToAuthString(),
                            User = userid,
                            Role = groupid,
                            Note = reason
                        });

            using (var session = _store.OpenSession())
            {
                var doc = session.Load<T>(entityid);
                var auth = session.GetAuthorizationFor(doc);

                auth.Permissions.AddRange(permissions);

                // Before saving, the permission list passes through CleanDocumentAuthorization,
                // which keeps one entry per Explain and Note pair.
                session.SetAuthorizationFor(doc, this.CleanDocumentAuthorization(auth));

                session.SaveChanges();

                // Only fragments registered under the granted operations are used; when there are
                // none, no patch is sent and only the bundle authorization changes.
                var scripts = 
                    doc.ExplicitOperationScripts
                    .Where(x => x.Key.In(operations))
                    .SelectMany(x => x.Value);

                if (scripts.Count() > 0)
                {
                    // The preamble exposes the document's HubId, DashboardGroupId and Guid as
                    // hubid, dashboardgroupid and guid so the fragments can refer to them, and the
                    // accessor id reaches the script as the operator value.
                    var patch = new StringBuilder("var hubid = this.HubId; var dashboardgroupid = this.DashboardGroupId; var guid = this.Guid;");

                    // Each fragment is inserted verbatim as the pushed expression. push appends
                    // unconditionally, so granting the same operation twice adds the entry twice,
                    // and Revoke's filter later removes both copies together.
                    foreach (var script in scripts)
                    {
                        patch.AppendFormat(
                            "this.AuthorizationsAllowed.push({0});",
                            script.ToString());
                    }

                    // Sent after SaveChanges so it applies on top of the saved document; it goes
                    // directly to the database and is not part of the session's changes.
                    session
                        .Advanced
                        .DocumentStore
                        .DatabaseCommands
                        .Patch(
                            entityid,
                            new ScriptedPatchRequest
                            {
                                Script = patch.ToString(),
                                Values = new Dictionary<string, object> { { "operator", userid ?? groupid } }
                            },
                            true);
                }
            }
        }

        /// <summary>
        /// Revoke an operation from a user group for a document within Raven DB.
        /// </summary>
        public void RevokeOperationFromUserGroup<T>(string entityid, Enum[] operations, string groupid, string reason) where T : IAuthorizableEntity
        {
            // Passes groupid as the Role to match and leaves User null.
            this.Revoke<T>(entityid, operations, null, groupid, reason);

            _logger.Debug("Revoked usergroup {0} from {1} roles on {2}.", groupid, operations.Count(), entityid);
        }

        /// <summary>
        /// Revoke an operation from a user for a document within Raven DB.
        /// </summary>
        public void RevokeOperationFromUser<T>(string entityid, Enum[] operations, string userid, string reason) where T : IAuthorizableEntity
        {
            // Passes userid as the User to match and leaves Role null.
            this.Revoke<T>(entityid, operations, userid, null, reason);

            _logger.Debug("Revoked user {0} from {1} roles on {2}.", userid, operations.Count(), entityid);
        }

        private void Revoke<T>(string entityid, Enum[] operations, string userid, string groupid, string reason) where T : IAuthorizableEntity
        {
            // With neither accessor there is nothing to match, so the call returns before loading
            // anything.
            if (userid == null && groupid == null) return;

            // Building a list of matches per operation because apparently we don't have intersect behaviour on the Select method on DocumentPermissions.
            var rolestoremove = operations.Select(x => new DocumentPermission { Allow = true, Operation = x.ToAuthString(), User = userid, Role = groupid, Note = reason })
                .GroupBy(
                    x => 
                        new 
                            { 
                                Explain = x.Explain, 
                                Note = x.Note 
                            }
                ).Select(x => x.Key);

            // rolestoremove holds one (Explain, Note) key per operation. Anonymous types compare
            // by value, so Contains matches any stored permission with the same key, and unlike
            // RevokeOperation every match is removed, duplicates included.
            using (var session = _store.OpenSession())
            {
                var doc = session.Load<T>(entityid);
                var auth = session.GetAuthorizationFor(doc);

                // GroupBy followed by SelectMany keeps every permission not being removed but
                // regroups them: [A, B, A2], with A and A2 sharing a key, comes out as [A, A2, B].
                var auths = auth.Permissions
                    .GroupBy(x => 
                        new 
                            {
                                Explain = x.Explain,
                                Note = x.Note
                            }
                    )
                    .Where(x => !rolestoremove.Contains(x.Key))
                    .SelectMany(x => x)
                    .ToList();

                auth.Permissions = auths;

                session.SetAuthorizationFor(doc, auth);

                session.SaveChanges();

                var scripts = 
                    doc.ExplicitOperationScripts
                    .Where(x => x.Key.In(operations))
                    .SelectMany(x => x.Value);

                if (scripts.Count() > 0)
                {
                    // The script rebuilds the list by dropping every entry deeply equal to one of
                    // the fragments, using the _.filter and _.isEqual functions, and writes the
                    // result back once at the end.
                    var patch = new StringBuilder("var auths = this.AuthorizationsAllowed; var hubid = this.HubId; var dashboardgroupid = this.DashboardGroupId; var guid = this.Guid;");

                    foreach (var script in scripts)
                    {
                        patch.AppendFormat(
                            "auths = _.filter(auths, function(a){{ return (_.isEqual(a, {0}) == false); }});",
                            script.ToString());
                    }

                    patch.AppendLine("this.AuthorizationsAllowed = auths;");

                    session
                        .Advanced
                        .DocumentStore
                        .DatabaseCommands
                        .Patch(
                            entityid,
                            new ScriptedPatchRequest
                            {
                                Script = patch.ToString(),
                                Values = new Dictionary<string, object> { { "operator", userid ?? groupid } }
                            },
                            true);
                }
            }
        }

        /// <summary>
        /// Raven has a bug where sometimes when you remove permissions from a document it doesn't actually update the authorization correctly
        /// this gets rid of duplicate entries that could raise an authorization concurrency exception.
        /// </summary>
        private DocumentAuthorization CleanDocumentAuthorization(DocumentAuthorization auth)
        {
            // Keeps the first permission of each Explain and Note pair and drops the later ones,
            // so [P1, P2, P3] with P1 and P3 sharing a pair becomes [P1, P2]. Tags are carried
            // over from the original authorization.
            var permissions = auth.Permissions.GroupBy(x => new { Explain = x.Explain, Note = x.Note })
                .Select(x => x.First()).ToList();

            var cleaned = new DocumentAuthorization
                              {
                                  Permissions = permissions,
                                  Tags = auth.Tags
                              };

            return cleaned;
        }

        /// <summary>
        /// Batch method that allows you to check access on multiple operations over a single entity using the enum type for the operations and returning
        /// paired values.
        /// </summary>
        /// <returns>Operations mapped to boolean values.</returns>
        public IDictionary<string, bool> CheckAccess(string entityid, string userid, Enum[] operations)
        {
            _logger.Debug("Checking {0} access to {1}.", userid, entityid);

            IDictionary<string, bool> results = new Dictionary<string, bool>();
            
            // Each operation gets its own session and check. Dictionary.Add throws
            // ArgumentException if two operations give the same auth string, for example when one
            // value is passed twice.
            foreach (var o in operations)
            {
                using (var session = _store.OpenSession())
                {
                    results.Add(o.ToAuthString(), session.Advanced.IsOperationAllowedOnDocument(userid, o, entityid));
                }
            }

            _logger.Debug("Checked access.");

            return results;
        }

        /// <summary>
        /// Batch method that allows you to check access on multiple operations over a single entity for a specific user by iterating across all operations
        /// from a specified enum type and returning paired values.
        /// </summary>
        /// <returns>Operations mapped to boolean values.</returns>
        /// <remarks>
        /// <para><i>Example:</i></para>
        /// <para>CheckAccess&lt;Hub.Operations&gt;(porder.PortfolioId, userid)</para>
        /// </remarks>
        public IDictionary<string, bool> CheckAccess<TOperations>(string entityid, string userid) where TOperations : struct
        {
            _logger.Debug("Checking {0} access to {1}.", userid, entityid);

            IDictionary<string, bool> results = new Dictionary<string, bool>();

            // Enum.GetNames yields every declared name, aliases included, and throws if
            // TOperations is not an enum. The raw names serve as both keys and operation strings,
            // so these keys may differ from the ToAuthString keys of the other overload.
            foreach (var o in Enum.GetNames(typeof(TOperations)))
            {
                using (var session = _store.OpenSession())
                {
                    results.Add(o, session.Advanced.IsOperationAllowedOnDocument(userid, o, entityid));
                }
            }

            _logger.Debug("Checked access.");

            return results;
        }

        public void CreateRoles(IAuthorizableEntity entity)
        {
            _logger.Debug("Creating security roles for {0}.", entity.Id);

            var groupmap = new Dictionary<string, string>();

            using (var session = _store.OpenSession())
            {
                // Creates one SecurityGroup for each PermissionMap entry, named by the role's auth
                // string, owned by entity.Id and carrying that role's permissions.
                foreach (KeyValuePair<Enum, OperationPermission[]> kvp in entity.PermissionMap)
                {
                    var sg = new SecurityGroup
                                 {
                                     Name = kvp.Key.ToAuthString(),
                                     OwningId = entity.Id,
                                     Permissions = kvp.Value.ToList()
                                 };

                    session.Store(sg);
                    session.SaveChanges();

                    // The group id is read after saving and recorded under the group's name. Two
                    // roles with the same auth string make Add throw once the first group has
                    // already been saved.
                    groupmap.Add(sg.Name, sg.Id);

                    _logger.Debug("Created security group {0} for role {1}.", sg.Name, sg.Id);
                }

                // Set the system permissions for all child documents.
                entity.SecurityGroups = groupmap;
                
                // The map is assigned on the entity instance, which is where AddUsersToRoles,
                // RemoveUsersFromRoles, IsInRole and GetSecurityGroupId later look up group ids.
                // The created group ids are also passed to AddCascadingChildDocuments.
                session.Advanced.AddCascadingChildDocuments(entity, groupmap.Values);

                session.SaveChanges();
            }
            _logger.Debug("Done creating security roles.");
        }

        /// <summary>
        /// Shortcut method to allow you to request a only a SecurityGroupId from the context of the owning entity and the Role that is being requested.
        /// </summary>
        public string GetSecurityGroupId<T>(string entityid, Enum role) where T : IAuthorizableEntity
        {
            using (var session = _store.OpenSession())
            {
                // Throws KeyNotFoundException when the entity has no group for that role, and
                // fails on member access when the entity doesn't exist.
                var t = session.Load<T>(entityid);

                return t.SecurityGroups[role.ToAuthString()];
            }
        }

        /// <summary>
        /// Searches the authorization bundle for all secure paths within the repository for which a user has explicit grant on a specified operation(s).
        /// </summary>
        /// <param name="userid">The user id.</param>
        /// <param name="operations">The operations.</param>
        /// <remarks>
        /// Results must be post-filtered based on the associated entity's 'IsDeleted' property.
        /// </remarks>
        public IEnumerable<SecurePathLookup.Result> GetSecurePaths(string userid, IEnumerable<string> operations, bool wait = false)
        {
            using (var session = _store.OpenSession())
            {
                session.Advanced.MaxNumberOfRequestsPerSession = 1024;

                var results = session.Query<SecurePathLookup.Result, SecurePathLookup>();

                if (wait)
                {
                    // With wait set, the query waits until the index has caught up with writes
                    // made before it was issued, such as a grant saved just before.
                    results = results.Customize(
                        x =>
                            {
                                x.WaitForNonStaleResultsAsOfNow();
                            });
                }

                string opsearch;

                // Working around wildcard issue currently found in RavenDB.
                if (operations.Count() == 1)
                {
                    opsearch = operations.Single();
                }
                else
                {
                    opsearch = string.Join(" ", operations);
                }

                // Operations are searched as space-separated terms with all wildcards allowed, and
                // SearchOptions.And joins this clause with the user filter below; [Read, Edit]
                // becomes the term string Read Edit.
                results =
                    results.Search(x => x.Operation, opsearch, 1, SearchOptions.And, EscapeQueryOptions.AllowAllWildcards);

                // Only paths whose UserIds contain the user are kept, and the results are
                // materialised before the session is disposed.
                var array =
                    results
                        .Where(x => x.UserIds.Contains(userid))
                        .TakeAll(session)
                        .ToArray();

                return array;
            }
        }

        /// <summary>
        /// Searches the authorization bundle for all secure paths within the repository for which a user has explicit grant on a specified operation(s).
        /// </summary>
        /// <param name="userid">The user id.</param>
        /// <param name="operation">The space-delimited operations.</param>
        public IEnumerable<SecurePathLookup.Result> GetSecurePaths(string userid, string operation, bool wait = false)
        {
            // Splits on single spaces, so Read Edit gives [Read, Edit]; a doubled space adds an
            // empty entry to the terms.
            return this.GetSecurePaths(userid, operation.Split(' '), wait);
        }

        public IEnumerable<TResult> GetSecureItems<TResult, TTransformer>(IEnumerable<SecurePathLookup.Result> searchin, string entitytype, Expression<Func<SecureItemsLookup.Result, bool>> filter = null, Expression<Func<SecureItemsLookup.Result, object>> search = null, string searchterms = null, Expression<Func<SecureItemsLookup.Result, string>> orderby = null, Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null, int skip = 0, int take = Const.DEFAULT_QUERY_SIZE, bool wait = false) where TTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>, new()
        {
            string searchstring = null;

            if (searchin != null)
            {
                searchstring = string.Join(" ", searchin.Select(x => x.Path).ToArray());
            }

            return this.GetSecureItems<TResult, TTransformer>(searchstring, entitytype, filter, search, searchterms, orderby, orderbydescending, skip, take, wait);
        }

        public IEnumerable<SecureItemsLookup.Result> GetSecureItems(IEnumerable<SecurePathLookup.Result> searchin, string entitytype, Expression<Func<SecureItemsLookup.Result, bool>> filter = null, Expression<Func<SecureItemsLookup.Result, object>> search = null, string searchterms = null, Expression<Func<SecureItemsLookup.Result, string>> orderby = null, Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null, int skip = 0, int take = Const.DEFAULT_QUERY_SIZE, bool wait = false)
        {
            // Same path joining as the generic overload, handing off to the string-based
            // GetSecureItems overload.
            string searchstring = null;

            if (searchin != null)
            {
                searchstring = string.Join(" ", searchin.Select(x => x.Path).ToArray());
            }

            return this.GetSecureItems(searchstring, entitytype, filter, search, searchterms, orderby, orderbydescending, skip, take, wait);
        }

        public IEnumerable<SecureItemsLookup.Result> GetSecureItems(IEnumerable<SecurePathLookup.Result> searchin, IEnumerable<string> entitytypes, Expression<Func<SecureItemsLookup.Result, bool>> filter = null, Expression<Func<SecureItemsLookup.Result, object>> search = null, string searchterms = null, Expression<Func<SecureItemsLookup.Result, string>> orderby = null, Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null, int skip = 0, int take = Const.DEFAULT_QUERY_SIZE, bool wait = false)
        {
            string searchstring = null;

            if (searchin != null)
            {
                searchstring = string.Join(" ", searchin.Select(x => x.Path).ToArray());
            }

            // Entity types are joined with spaces into one term string, the same form the single
            // entitytype overloads take.
            return this.GetSecureItems(searchstring, string.Join(" ", entitytypes), filter, search, searchterms, orderby, orderbydescending, skip, take, wait);
        }

        /// <summary>
        /// Removes path elements which are implicitly included on more specific lookups from search path string.
        /// </summary>
        /// <param name="originalpathstring">Original space-delimited path string for search.</param>
        public static string ReduceSearchPath(string originalpathstring)
        {
            // Splits on single spaces; an empty input gives one empty path and returns an empty
            // string.
            var paths = originalpathstring.Split(' ').ToList();

            // All areas should return all content objects, so if they have permissions for one or more of those
            // we can remove them from the search string since they are implicitly allowed on objects nested in
            // the same path branching from the area root.
            var arearoots = paths.Where(x => x.EndsWith("/*"));

            foreach (var wildcardpath in arearoots)
            {
                var pathbase = wildcardpath.Substring(0, wildcardpath.LastIndexOf("/*"));

                paths = paths.Where(x => x == wildcardpath || !x.StartsWith(pathbase + "/")).ToList();
            }

            // Optimization 2 - In cases where no direct object permission exists over a content object (ie Instance permissions (datasource))
            // we can remove the searchable paths to those relative objects because they will inherit the same permissions requested from the
            // owning parent object.
            paths = paths.Select(x => !_pathreducingregex.IsMatch(x) ? x : _pathreducingregex.Replace(x, "*/${id}")).ToList();

            return string.Join(" ", paths);
        }

        /// <summary>
        /// Matches /hub/, digits, dashboardgroup or dataconnection, digits, and then an id that is
        /// either a GUID in 8-4-4-4-12 hex form or kpi/ followed by digits. The id and everything
        /// after it are captured as id. Case is ignored, so lower-case GUIDs match too.
        /// </summary>
        private static readonly Regex _pathreducingregex =
            new Regex(
                @"((/hub/\d+/(dashboardgroup|dataconnection)/\d+)/(?<id>([A-F0-9]{8}(?:-[A-F0-9]{4}){3}-[A-F0-9]{12}|kpi/\d+).*))",
                RegexOptions.IgnoreCase);
    }
}

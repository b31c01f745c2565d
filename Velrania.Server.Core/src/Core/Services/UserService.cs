/*
 * Manages user accounts and user groups in a RavenDB store, and runs an authorization check on the
 * caller id (execid) before most operations. Each public method opens its own short document
 * session, loads or queries documents, changes them, and saves. Most methods return null on
 * success and an error text on failure, so one string or object return carries both the result and
 * the error. Many methods also catch every exception and return the logged error text instead of
 * throwing. Group membership is stored on both sides: the user's Roles and the group's UserIds.
 * Each hub also has a built-in everyone group, whose id is derived from the hub id and which has
 * no stored document.
 */
using Raven.Client;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Transformers;
using Velrania.Server.Indexes;
using Raven.Bundles.Authorization.Model;
using Velrania.Server.Core.Util;
using Raven.Abstractions.Data;
using Raven.Client.UniqueConstraints;
using Raven.Json.Linq;
using NLog;
using System.Diagnostics;
using System.Security;

namespace Velrania.Server.Core.Services
{
	/// <summary>
	/// Holds no per-call state, so each method stands alone. Methods that create or change a
	/// secured document call UpdateAuthorizationPath before saving, and some then call
	/// ApplySecurity once the document has an id.
	/// </summary>
	public class UserService : IUserService
	{
	    /// <summary>
	    /// One logger is shared by all instances. Besides normal messages, it gets an Elapsed
	    /// timing entry on most success paths and is used by ExceptionAsError to turn caught
	    /// exceptions into the returned error text.
	    /// </summary>
	    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

	    private readonly IDocumentStore _store;
	    /// <summary>
	    /// Every permission decision goes through this service. It also runs the secured item
	    /// queries and the role changes.
	    /// </summary>
	    private readonly IAuthorizationService _auth;
	    private readonly AutoMapper.IMappingEngine _mapper;
        /// <summary>
        /// Called before a user record is created. A restriction it raises is thrown, caught by the
        /// calling method and returned as error text.
        /// </summary>
        private readonly ILicenseService _license;

        public UserService(IDocumentStore store, IAuthorizationService auth, AutoMapper.IMappingEngine mapper, ILicenseService license)
        {
            _store = store;
            _auth = auth;
            _mapper = mapper;
            _license = license;
        }

	    #region - User Groups -

	    

#region User Groups

        /// <summary>
        /// Adds a group id to each user's Roles and adds the user ids to the group's UserIds, then
        /// saves both in one SaveChanges. Returns null on success or when there is nothing to do.
        /// </summary>
        public string AddUsersToUserGroup(string execid, string[] userids, string groupid)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.Debug("Adding {0} users to {1}.", userids.Count(), groupid);

            // An empty list returns success before the permission check, so no session is opened
            // for it.
            if (userids.Count() == 0)
            {
                _logger.Debug("Nothing to do.");

                return null;
            }

            // The id user/1 is rejected outright. This happens before the permission check, so
            // even a permitted caller gets this message.
            if (userids.Contains("user/1"))
            {
                return "Cannot add admin to user group.";
            }

            try
            {
                if (!_auth.IsAllowed(execid, UserGroup.Operation.UpdateUserGroup, groupid))
                {
                    return "Permission denied.";
                }

                using (var session = _store.OpenSession())
                {
                    var users = session.Load<User>(userids);
                    var group = session.Load<UserGroup>(groupid);

                    foreach (var user in users)
                    {
                        // Union leaves an id in place if it is already there. For example, Roles
                        // [g1] joined with g1 stays [g1], so calling this twice adds no
                        // duplicates.
                        user.Roles = user.Roles.Union(new[] { groupid }).ToList();
                    }

                    // The group side is updated in the same session, so both sides of the
                    // membership are written by the single SaveChanges below.
                    group.UserIds = group.UserIds.Union(userids).ToList();

                    session.SaveChanges();
                }

                _logger.Info("Added {0} users to {1}.", userids.Count(), groupid);
                _logger.Elapsed("AddUsersToUserGroup", stopwatch);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }

        }

        /// <summary>
        /// Mirror of AddUsersToUserGroup. It removes the group id from each user's Roles and the
        /// user ids from the group's UserIds, saved together.
        /// </summary>
        public string RemoveUsersFromUserGroup(string execid, string[] userids, string groupid)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.Debug("Removing {0} users from usergroup {1}.", userids.Count(), groupid);

            if (userids.Count() == 0)
            {
                _logger.Debug("Nothing to do.");

                return null;
            }
            
            try
            {
                if (!_auth.IsAllowed(execid, UserGroup.Operation.UpdateUserGroup, groupid))
                {
                    return "Permission denied.";
                }

                using (var session = _store.OpenSession())
                {
                    var users = session.Load<User>(userids);
                    var group = session.Load<UserGroup>(groupid);

                    foreach (var user in users)
                    {
                        // Except removes the group id and also drops any repeated entries.
                        // Removing an id that is not there changes nothing, so this call can be
                        // repeated.
                        user.Roles = user.Roles.Except(new[] { groupid }).ToList();
                    }

                    group.UserIds = group.UserIds.Except(userids).ToList();

                    session.SaveChanges();
                }

                _logger.Info("Removed {0} users from {1}.", userids.Count(), groupid);
                _logger.Elapsed("RemoveUsersFromUserGroup", stopwatch);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Looks up a user id through the unique constraint on Username. Returns the id, null if no
        /// user has that name, or the denial text.
        /// </summary>
        public string ResolveUsername(string execid, string username)
        {
            var stopwatch = Stopwatch.StartNew();

            if (!_auth.IsAllowed(execid, Instance.Operation.AccessInstance, SettingsUtil.INSTANCE_ID))
            {
                return "Permission denied.";
            }

            User user = null;

            using (var session = _store.OpenSession())
            {
                user = session.LoadByUniqueConstraint<User>(x => x.Username, username);
            }

            _logger.Elapsed("ResolveUsername", stopwatch);

            if (user != null)
            {
                return user.Id;
            }

            return null;
        }

        public string ResolveEmail(string execid, string email)
        {
            var stopwatch = Stopwatch.StartNew();

            // The same normalisation is applied in CheckEmail, Register and Activate, so all four
            // look up e-mails the same way.
            email = email.ToLower().Trim();

            if (!_auth.IsAllowed(execid, Instance.Operation.AccessInstance, SettingsUtil.INSTANCE_ID))
            {
                return "Permission denied.";
            }

            User user = null;

            using (var session = _store.OpenSession())
            {
                user = session.LoadByUniqueConstraint<User>(x => x.Email, email);
            }

            _logger.Elapsed("ResolveEmail", stopwatch);

            if (user != null)
            {
                return user.Id;
            }

            return null;
        }
        #endregion
        #endregion

		#region Core API
		
	    public IEnumerable<UserGroupDto> GetUserGroups(string execid, string hubid, int pagesize, int page)
	    {
	        var stopwatch = Stopwatch.StartNew();

            if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
            {
                throw new PermissionDeniedException();
            }

            var result = new UserGroupDto[] { };
            var take = pagesize;
            var skip = 0;

	        // Page 0 uses one slot for the everyone group, so it takes only pagesize-1 stored
	        // groups. Later pages skip one fewer to make up for it. With pagesize 10, page 0 is
	        // the everyone group plus stored groups 0–8, and page 1 skips 9 and takes groups 9–18.
	        if (page == 0)
	        {
	            result = new[] { UserGroup.GetEveryoneGroup(hubid) };
	            take = pagesize - 1;
	        }
	        else
	        {
	            skip = pagesize*page - 1;
	        }
            
            using (var session = _store.OpenSession())
	        {
                var pathfilter = "/" + hubid + "/*";
                var filtered = _auth.GetSecureItems<UserGroupDto, UserGroupTransformer>(
                    pathfilter, "UserGroups")
                        .OrderBy(x => x.Name)
                        .Skip(skip)
                        .Take(take)
                        .ToArray();

                result = result.Concat(filtered).ToArray();
	        }
            _logger.Elapsed("GetUserGroups", stopwatch);

            return result;
	    }

	    /// <summary>
	    /// Returns the number of groups in a hub, counting the everyone group, or the denial text.
	    /// The total comes from the ItemCounts index row of type usergroups_in_hub for this hub.
	    /// </summary>
	    public object GetUserGroupsCount(string execid, string hubid)
	    {
	        var stopwatch = Stopwatch.StartNew();

            if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
            {
                return "Permission Denied";
            }

            int count = 0;

            using (var session = _store.OpenSession())
            {
                var total = session.Query<ItemCounts.Result, ItemCounts>()
                    .FirstOrDefault(x => x.Item == "usergroups_in_hub" && x.Parent == hubid);

                // If the index has no row yet, the count is 1, just the everyone group. Otherwise
                // the indexed count plus one, so 4 stored groups give 5.
                count = total == null ? 1 : total.Count + 1;
            }

            _logger.Elapsed("GetUserGroupsCount", stopwatch);
            return count;
	    }

	    /// <summary>
	    /// Everyone group ids are the only ones that start with this prefix. Stored groups are
	    /// loaded by id, while everyone groups are resolved from the hub.
	    /// </summary>
	    private bool IsEveryoneGroup(string groupid)
        {
            return groupid.StartsWith("usergroup/hub/");
        }

        [Obsolete("Replaced by FilterUsersByUserGroup")]
        public object GetUsersInUserGroup(string execid, string groupid, int pagesize, int page, string filter = null, bool wait = false, bool invert = false)
        {
            var stopwatch = Stopwatch.StartNew();

            var isEveryoneGrp = IsEveryoneGroup(groupid);
            MemberDto[] result = new MemberDto[] {};

            // Everyone in the hub is in the everyone group, so its inverse is always empty.
            if (isEveryoneGrp && invert)
            {
                return result;
            }

            using (var session = _store.OpenSession())
            {
                UserGroup group = null;
                string hubid = null;

                // A stored group gives its hub through OwningId. An everyone group gives its hub
                // by parsing its own id. Both then go through the same hub access check.
                if (!isEveryoneGrp)
                {
                    group = session.Load<UserGroup>(groupid);
                    hubid = group.OwningId;
                }
                else
                {
                    hubid = UserGroup.ParseHubIdFromEveryoneGroupId(groupid);
                }

                if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
                {
                    return "Permission denied.";
                }

                var hub = session.Load<Hub>(hubid);

                string operation = null;
                string lookuppath = null;

                // The everyone group's members are the users allowed AccessHub on "/hubid". A
                // stored group's members are the users allowed AccessUserGroup on
                // "/hubid/groupid".
                if (isEveryoneGrp)
                {
                    operation = Hub.Operation.AccessHub.ToAuthString();
                    lookuppath = String.Format("/{0}", hubid);
                }
                else
                {
                    operation = UserGroup.Operation.AccessUserGroup.ToAuthString();
                    lookuppath = String.Format("/{0}/{1}", hubid, groupid);
                }

                var permittedUserIds = session.Query<SecurePathLookup.Result, SecurePathLookup>();

                // With wait set, the index query waits until the index has caught up with writes
                // made before the query. A caller can then see a membership change it has just
                // saved.
                if (wait)
                {
                    permittedUserIds = permittedUserIds.Customize(x => x.WaitForNonStaleResultsAsOfNow());
                }

                // Each user id from the lookup rows is given a leading slash. The ids are later
                // joined by spaces into the first argument of GetSecureItems, which takes a path
                // pattern in GetUserGroups.
                IEnumerable<string> userIds = 
                    permittedUserIds
                        .Where(x => x.Operation == operation && x.Path == lookuppath)
                        .ToArray()
                        .SelectMany(x => x.UserIds)
                        .Select(x => "/" + x);

                // Invert takes the hub's AccessHub user set and removes the group's set from it.
                // This leaves hub users without access to the group.
                if (invert)
                {
                    var hubLookupPath = String.Format("/{0}", hubid);

                    var hubPermittedUserIds =
                        session.Query<SecurePathLookup.Result, SecurePathLookup>()
                            .Where(x => x.Operation == Hub.Operation.AccessHub.ToAuthString() && 
                                x.Path == hubLookupPath)
                            .ToArray()
                            .SelectMany(x => x.UserIds)
                            .Select(x => "/" + x);

                    userIds = hubPermittedUserIds.Except(userIds);
                }

                if (userIds == null || userIds.Count() == 0)
                {
                    return result;
                }

                // For example, ids user/2 and user/5 become "/user/2 /user/5".
                var joined = string.Join(" ", userIds);

                // The filter is lowercased and trimmed, and any asterisks and double quotes the
                // caller typed are removed. It is then wrapped in asterisks for a contains-style
                // match, so " Ann*" becomes "*ann*". A filter that ends up empty is treated as no
                // filter.
                if (filter != null)
                {
                    filter = filter.ToLower().Trim().Replace("*", "").Replace("\"", "");

                    if (filter == string.Empty)
                    {
                        filter = null;
                    }
                    else
                    {
                        filter = "*" + filter + "*";
                    }
                }

                IEnumerable<UserDto> users;

                // Both calls sort by Tag and skip pagesize*page, taking pagesize. Only the first
                // also matches the filter against Tag.
                if (filter != null)
                {
                    users = _auth.GetSecureItems<UserDto, UserTransformer>(
                        joined, "Users", null, x => x.Tag, filter, x => x.Tag, null, pagesize*page, pagesize);
                }
                else
                {
                    users = _auth.GetSecureItems<UserDto, UserTransformer>(
                        joined, "Users", null, null, null, x => x.Tag, null, pagesize*page, pagesize);
                }
                
                // The join with the hub's Members keeps only users who are hub members and adds
                // their owner and publisher flags. Inactive users are returned without a Username.
                result = users.Join(
                    hub.Members,
                    x => x.Id,
                    x => x.UserId,
                    (u, m) =>
                    new MemberDto
                    {
                        IsActive = u.IsActive,
                        Email = u.Email,
                        IsPublisher = m.IsPublisher,
                        UserId = m.UserId,
                        Name = u.Name,
                        Username = u.IsActive ? u.Username : null,
                        IsOwner = m.IsOwner
                    }
                ).ToArray();
            }

            _logger.Elapsed("GetUsersInUserGroup", stopwatch);

            return result;
        }

	    /// <summary>
	    /// Returns the subset of the given user ids that belong to the group. For the everyone
	    /// group this means hub members; otherwise it means the group's stored UserIds. Unlike most
	    /// methods here, a failed hub access check throws PermissionDeniedException instead of
	    /// returning text.
	    /// </summary>
	    public IEnumerable<string> FilterUsersByUserGroup(
            string execid, string groupid, string hubid, 
            IEnumerable<string> userids, bool wait = false)
	    {
            Stopwatch stopwatch = Stopwatch.StartNew();
            var result = new string[] {};

	        bool isEvryGrp = IsEveryoneGroup(groupid);

            if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid))
            {
                throw new PermissionDeniedException();
            }

            if (isEvryGrp)
            {
                using (var session = _store.OpenSession())
                {
                    var hub = session.Load<Hub>(hubid);
                    // Intersect keeps the order of the member list and drops duplicates. For
                    // example, members [u1,u2,u3] with ids [u3,u1,u9] give [u1,u3].
                    result = hub.Members
                            .Select(x => x.UserId)
                            .Intersect(userids)
                            .ToArray();
                }
            }
            else
            {
                using (var session = _store.OpenSession())
                {
                    var group = session.Load<UserGroup>(groupid);

                    if (!_auth.IsAllowed(execid, Hub.Operation.AccessHub, group.OwningId))
                    {
                        throw new PermissionDeniedException();
                    }

                    result = group.UserIds.Intersect(userids).ToArray();
                }
            }

            return result;
	    }

        [Obsolete("Replaced by FilterUsersByUserGroup")]
	    public object GetUsersInUserGroupCount(string execid, string groupid, string filter = null, bool wait = false, bool invert = false)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = GetUsersInUserGroup(execid, groupid, Int32.MaxValue, 0, filter, wait, invert);

            if (result is IEnumerable<MemberDto>)
            {
                return ((IEnumerable<MemberDto>)result).Count();
            }

            _logger.Elapsed("GetUsersInUserGroupCount", stopwatch);

            return result;
        }

        [Obsolete("Replaced by FilterUsersByUserGroup")]
        public object GetUsersNotInUserGroup(string execid, string groupid, int pagesize, int page, string filter = null, bool wait = false)
        {
            var stopwatch = Stopwatch.StartNew();

            var result = GetUsersInUserGroup(execid, groupid, pagesize, page, filter, wait, true);
            
            _logger.Elapsed("GetUsersNotInUserGroup", stopwatch);

            return result;
        }

        [Obsolete("Replaced by FilterUsersByUserGroup")]
        public object GetUsersNotInUserGroupCount(string execid, string groupid, string filter = null, bool wait = false)
        {
            var stopwatch = Stopwatch.StartNew();

            var result = GetUsersNotInUserGroup(execid, groupid, Int32.MaxValue, 0, filter, wait);

            if (result is IEnumerable<MemberDto>)
            {
                return ((IEnumerable<MemberDto>)result).Count();
            }

            _logger.Elapsed("GetUsersNotInUserGroupCount", stopwatch);

            return result;
        }

	    /// <summary>
	    /// Returns the user as a UserDto with its avatar data filled in, or the denial or error
	    /// text.
	    /// </summary>
	    public object Load(string execid, string userid)
		{
		    var stopwatch = Stopwatch.StartNew();

            try
            {
                if (!_auth.IsAllowed(execid, User.Operation.AccessUser, userid))
                {
                    return "Permission denied.";
                }

                User user = null;
                object large = null;
                object small = null;

                using (var session = _store.OpenSession())
                {
                    user = session.Load<User>(userid);

                    // Avatars are attachments keyed by the user id with ":lg-avatar" or
                    // ":sm-avatar" appended. A missing attachment leaves that avatar field unset.
                    large = session.Advanced.DocumentStore.DatabaseCommands.GetAttachment(user.Id + ":lg-avatar");
                    small = session.Advanced.DocumentStore.DatabaseCommands.GetAttachment(user.Id + ":sm-avatar");
                }

                var dto = _mapper.Map<User, UserDto>(user);
                
                if (large != null)
                {
                    dto.LargeAvatar = (large as Attachment).Data;
                }
                if (small != null)
                {
                    dto.SmallAvatar = (small as Attachment).Data;
                }

                _logger.Elapsed("Load", stopwatch);
                return dto;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
		}

		/// <summary>
		/// Maps the DTO onto the loaded user, so fields the mapping does not set keep their stored
		/// values. It saves, then stores each avatar whose stream factory was given.
		/// </summary>
		public string Update(
            string execid, string userid, UserDto update,
            Func<System.IO.Stream> smallavatar = null, Func<System.IO.Stream> largeavatar = null)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                _logger.Debug("Updating {0}.", userid);

                if (!_auth.IsAllowed(execid, User.Operation.UpdateUser, userid))
                {
                    return "Permission denied.";
                }

                User user = null;

                using (var session = _store.OpenSession())
                {
                    user = session.Load<User>(userid);
                    user = _mapper.Map<UserDto, User>(update, user);
                    // The authorization path is rebuilt from the mapped values before the save, so
                    // the stored path matches the updated user.
                    user.UpdateAuthorizationPath();
                    
                    session.SaveChanges();

                    // The stream factory is called only here, when an avatar was supplied. The
                    // attachment is registered as a cascading child of the user document, so it
                    // goes when the user is deleted. A SaveChanges then writes that registration.
                    if (smallavatar != null)
                    {
                        session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(
                            user.Id + ":sm-avatar", null, smallavatar(), null);
                        
                        session.Advanced.AddCascadingChildAttachments(user, user.Id + ":sm-avatar");
                        session.SaveChanges();
                    }

                    if (largeavatar != null)
                    {
                        session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(
                            user.Id + ":lg-avatar", null, largeavatar(), null);

                        session.Advanced.AddCascadingChildAttachments(user, user.Id + ":lg-avatar");
                        session.SaveChanges();
                    }
                }

                _logger.Elapsed("Update", stopwatch);
                _logger.Info("Updated {0}.", userid);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Removes both cascading registrations and both avatar attachments, then saves the user
        /// document.
        /// </summary>
        public string DeleteAvatar(string execid, string userid)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                _logger.Debug("Deleting avatar {0}.", userid);

                if (!_auth.IsAllowed(execid, User.Operation.UpdateUser, userid))
                {
                    return "Permission denied.";
                }

                User user = null;

                using (var session = _store.OpenSession())
                {
                    user = session.Load<User>(userid);
                    session.Advanced.RemoveCascadingChildAttachments(user, user.Id + ":sm-avatar");
                    session.Advanced.RemoveCascadingChildAttachments(user, user.Id + ":lg-avatar");
                    session.Advanced.DocumentStore.DatabaseCommands.DeleteAttachment(user.Id + ":sm-avatar", null);
                    session.Advanced.DocumentStore.DatabaseCommands.DeleteAttachment(user.Id + ":lg-avatar", null);
                    session.SaveChanges();
                }

                _logger.Elapsed("DeleteAvatar", stopwatch);
                _logger.Info("Deleted avatar {0}.", userid);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

		/// <summary>
		/// Creates a user from a DTO with the given active flag. Returns the new user as a UserDto,
		/// or error text for denial, missing Username, Email or Name, or a colon in Username.
		/// </summary>
		public object Create(
            string execid, UserDto user, bool isactive, 
            Func<System.IO.Stream> smallavatar = null, Func<System.IO.Stream> largeavatar = null)
		{
		    var stopwatch = Stopwatch.StartNew();
            _logger.Debug("Creating user {0}.", user.Username);

			try
			{
                if (!_auth.IsAllowed(execid, Instance.Operation.CrudUser, SettingsUtil.INSTANCE_ID))
                {
                    return "Permission denied.";
                }

                if (user.Username == null || user.Email == null || user.Name == null)
                {
                    return "Required field missing.";
                }

                if (user.Username.Contains(":"))
                {
                    return "Invalid character in Username.";
                }

                // Runs after validation, so requests that are rejected anyway are not checked
                // against the license.
                _license.EnforceRestrictions(LicenseRestrictedActions.AddRegisteredUser, user.Username);

			    var newUser = _mapper.Map<UserDto, User>(user);

                using (var session = _store.OpenSession())
                {
                    newUser.IsActive = isactive;
                    
                    // The first save writes the new document. Its Id is then used to build the
                    // self-update permission tag below.
                    session.Store(newUser);
                    session.SaveChanges();

                    // add update permission to user
                    newUser.Permissions.Add(new OperationPermission
                    {
                        Allow = true,
                        Operation = User.Operation.UpdateUser.ToAuthString(),
                        Priority = 99,
                        Tags = new[] { newUser.Id + "/" }.ToList()
                    });
                    
                    // The self permission lets the new user run UpdateUser on tag "id/". It is
                    // stored with the rebuilt authorization path in a second save.
                    newUser.UpdateAuthorizationPath();
                    session.SaveChanges();

                    // After security is applied, the user is given the InstanceUser role on the
                    // instance document.
                    _auth.ApplySecurity<User>(newUser);

                    _auth.AddUsersToRoles(session.Load<Instance>(SettingsUtil.INSTANCE_ID), new[] { newUser.Id }, Instance.Role.InstanceUser);

                    if (largeavatar != null)
                    {
                        session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(
                            newUser.Id + ":lg-avatar", null, largeavatar(), new RavenJObject());

                        session.Advanced.AddCascadingChildAttachments(newUser, newUser.Id + ":lg-avatar");
                        session.SaveChanges();
                    }

                    if (smallavatar != null)
                    {
                        session.Advanced.DocumentStore.DatabaseCommands.PutAttachment(
                            newUser.Id + ":sm-avatar", null, smallavatar(), new RavenJObject());

                        session.Advanced.AddCascadingChildAttachments(newUser, newUser.Id + ":sm-avatar");
                        session.SaveChanges();
                    }
                }

                _logger.Info("Created {0}.", newUser.Id);
                _logger.Elapsed("Create", stopwatch);

				return _mapper.Map<User, UserDto>(newUser);
			}
			catch (Exception ex)
			{
				return _logger.ExceptionAsError(ex);
			}
		}

		/// <summary>
		/// Deletes a user who belongs to no hub. The hub list comes from the UserSearch index row
		/// for that user. The user is removed from the InstanceUser role before the document is
		/// deleted.
		/// </summary>
		public string Delete(string execid, string userid)
		{
		    var stopwatch = Stopwatch.StartNew();
            _logger.Debug("Deleting {0}.", userid);

		    try
		    {
                if (!_auth.IsAllowed(execid, Instance.Operation.CrudUser, SettingsUtil.INSTANCE_ID))
                {
                    return "Permission denied.";
                }

                using (var session = _store.OpenSession())
		        {
                    var users = session.Query<UserSearch.Result, UserSearch>();
                    // SingleOrDefault throws if the index holds more than one row for the id. The
                    // catch then returns that as error text.
                    var usersearch = users.SingleOrDefault(x => x.UserId == userid);

                    if (usersearch == null)
                    {
                        return "Cannot find user.";
                    }

                    // A user who is still listed in any hub is refused, and nothing is changed.
                    if (usersearch.Hubs != null && usersearch.Hubs.Count() > 0)
                    {
                        return "Cannot remove a user that is a member of a hub.";
                    }

                    _auth.RemoveUsersFromRoles(session.Load<Instance>(SettingsUtil.INSTANCE_ID), new[] { userid }, Instance.Role.InstanceUser);
                    session.Delete(session.Load<User>(userid));
                    session.SaveChanges();
		        }

                _logger.Info("Deleted user {0}.", userid);
                _logger.Elapsed("Delete", stopwatch);

                return null;
		    }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
		}        

        /// <summary>
        /// Stores the new password through User.SetPassword. Requires UpdateUser on that user,
        /// which Create grants each user over itself.
        /// </summary>
        public string SetPassword(string execid, string userid, SecureString password)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.Debug("Setting password for {0}.", userid);

            try
            {
                if (!_auth.IsAllowed(execid, User.Operation.UpdateUser, userid))
                {
                    return "Permission denied.";
                }

                using (var session = _store.OpenSession())
                {
                    var user = session.Load<User>(userid);

                    user.SetPassword(password);

                    session.SaveChanges();
                }

                _logger.Info("Password set for {0}.", userid);
                _logger.Elapsed("SetPassword", stopwatch);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Gives the user a new reset token and saves it. Any old token is overwritten. The token
        /// is not returned; GetPasswordResetToken reads it.
        /// </summary>
        public string ResetPassword(string execid, string userid)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.Debug("Resetting password for {0}...", userid);

            try
            {
                if (!_auth.IsAllowed(execid, User.Operation.UpdateUser, userid))
                {
                    return "Permission denied.";
                }

                using (var session = _store.OpenSession())
                {
                    var user = session.Load<User>(userid);

                    user.PasswordResetToken = StringUtil.GetGuidlikeString();

                    session.SaveChanges();
                }

                _logger.Info("Password reset for {0}.", userid);
                _logger.Elapsed("ResetPassword", stopwatch);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Returns the user's password reset token.
        /// </summary>
        public string GetPasswordResetToken(string execid, string userid)
        {
            // The token is returned with a "token:" prefix. This sets it apart from the plain
            // error texts that come back through the same string.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                if (!_auth.IsAllowed(execid, User.Operation.UpdateUser, userid))
                {
                    return "Permission denied.";
                }

                using (var session = _store.OpenSession())
                {
                    var user = session.Load<User>(userid);
                    var result = "token:" + session.Load<User>(userid).PasswordResetToken;

                    _logger.Elapsed("GetPasswordResetToken", stopwatch);
                    return result;
                }
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Returns the user's registration token.
        /// </summary>
        public string GetRegistrationToken(string execid, string userid)
        {
            // Returns the user's registration token with the same "token:" prefix and the same
            // UpdateUser check as GetPasswordResetToken.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                if (!_auth.IsAllowed(execid, User.Operation.UpdateUser, userid))
                {
                    return "Permission denied.";
                }

                using (var session = _store.OpenSession())
                {
                    var user = session.Load<User>(userid);
                    var result = "token:" + session.Load<User>(userid).RegistrationToken;

                    _logger.Elapsed("GetRegistrationToken", stopwatch);
                    return result;
                }
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Runs no permission check. Returns true for the username "guest" or for the user whose id
        /// is user/1, and false for a null or any other username.
        /// </summary>
        public bool RequiresDefaultAuthentication(string username)
        {
            var result = false;

            if (username != null)
            {
                if (username == "guest")
                {
                    result = true;
                }

                using (var session = _store.OpenSession())
                {
                    var user = session.LoadByUniqueConstraint<User>(x => x.Username, username);

                    if (user != null && user.Id == "user/1")
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the group as a UserGroupDto after an AccessUserGroup check on the group id, or
        /// the denial or error text.
        /// </summary>
        public object LoadGroup(string execid, string groupid)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                if (!_auth.IsAllowed(execid, UserGroup.Operation.AccessUserGroup, groupid))
                {
                    return "Permission denied.";
                }

                UserGroup group = null;

                using (var session = _store.OpenSession())
                {
                    group = session.Load<UserGroup>(groupid);
                }

                _logger.Elapsed("LoadGroup", stopwatch);
                return _mapper.Map<UserGroup, UserGroupDto>(group);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

		/// <summary>
		/// Maps the DTO onto the stored group and refreshes its constraints and authorization path
		/// from the new values before saving. A Name with a colon is refused.
		/// </summary>
		public string UpdateGroup(string execid, string groupid, UserGroupDto update)
		{
            var stopwatch = Stopwatch.StartNew();

            try
            {
                _logger.Debug("Updating {0}.", groupid);

                if (!_auth.IsAllowed(execid, UserGroup.Operation.UpdateUserGroup, groupid))
                {
                    return "Permission denied.";
                }

                if (update.Name.Contains(":"))
                {
                    return "Invalid character in Name.";
                }

                UserGroup group = null;

                using (var session = _store.OpenSession())
                {
                    group = session.Load<UserGroup>(groupid);
                    group = _mapper.Map<UserGroupDto, UserGroup>(update, group);
                    group.UpdateConstraints();
                    group.UpdateAuthorizationPath();
                    session.SaveChanges();
                }

                _logger.Info("Updated {0}.", groupid);
                _logger.Elapsed("UpdateGroup", stopwatch);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }

            return null;
		}

        /// <summary>
        /// Creates a group owned by the hub. The caller needs CrudUserGroup on that hub. Returns
        /// the new group as a UserGroupDto or error text.
        /// </summary>
        public object CreateGroup(string execid, string hubid, UserGroupDto group)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.Debug("Creating usergroup {0}...", group.Name);

            try
            {
                if (!_auth.IsAllowed(execid, Hub.Operation.CrudUserGroup, hubid))
                {
                    return "Permission denied.";
                }

                if (group.Name.Contains(":"))
                {
                    return "Invalid character in Name.";
                }

                var newGroup = _mapper.Map<UserGroupDto, UserGroup>(group);
                // OwningId is set before UpdateConstraints, so the constraints are built with the
                // owning hub in place.
                newGroup.OwningId = hubid;
                newGroup.UpdateConstraints();

                using (var session = _store.OpenSession())
                {
                    session.Store(newGroup);
                    session.SaveChanges();

                    // After the first save, the group is registered as a cascading child of its
                    // hub, so deleting the hub takes the group with it. The authorization path is
                    // then rebuilt and saved again.
                    session.Advanced.AddCascadingChildDocuments(session.Load<Hub>(hubid), newGroup.Id);
                    newGroup.UpdateAuthorizationPath();
                    session.SaveChanges();
                }

                // Security is applied after the session is closed, once the group has been saved
                // with its id and path.
                _auth.ApplySecurity<UserGroup>(newGroup);

                _logger.Info("Created  {0}.", newGroup.Id);
                _logger.Elapsed("CreateGroup", stopwatch);

                return _mapper.Map<UserGroup, UserGroupDto>(newGroup);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Loads the group first to find its owning hub, because the CrudUserGroup permission is
        /// checked against the hub, not the group. A second session then deletes it. A group id
        /// with no document fails on OwningId and comes back through the catch as error text.
        /// </summary>
        public string DeleteGroup(string execid, string groupid)
        {
            var stopwatch = Stopwatch.StartNew();
            _logger.Debug("Deleting {0}.", groupid);
            
            try
            {
                UserGroup group;
                using (var session = _store.OpenSession())
                {
                    group = session.Load<UserGroup>(groupid);
                }
                if (!_auth.IsAllowed(execid, Hub.Operation.CrudUserGroup, group.OwningId))
                {
                    return "Permission denied.";
                }
                using (var session = _store.OpenSession())
                {
                    session.Delete(session.Load<UserGroup>(groupid));
                    session.SaveChanges();
                }

                _logger.Info("Deleted {0}.", group.Id);
                _logger.Elapsed("DeleteGroup", stopwatch);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        
	    #endregion
        #region Registration

        /// <summary>
        /// Returns "Email address in use." if a user already has this normalised e-mail, and null
        /// if it is free. Lets a sign-up form check before calling Register.
        /// </summary>
        public string CheckEmail(string execid, string email)
        {
            var stopwatch = Stopwatch.StartNew();

            email = email.ToLower().Trim();

            if (!_auth.IsAllowed(execid, Instance.Operation.AccessInstance, SettingsUtil.INSTANCE_ID))
            {
                return "Permission denied.";
            }

            User user = null;

            using (var session = _store.OpenSession())
            {
                user = session.LoadByUniqueConstraint<User>(x => x.Email, email);
            }

            _logger.Elapsed("CheckEmail", stopwatch);

            if (user != null)
            {
                return "Email address in use.";
            }

            return null;
        }

        /// <summary>
        /// Returns a user's id and registration token after creating an INACTIVE user record.
        /// </summary>
        public object Register(string execid, string email)
        {
            // Creates a user record with only an e-mail and a generated username, then returns the
            // id and registration token as a two-item string array. The user is not added to the
            // InstanceUser role here; Activate does that.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                email = email.ToLower().Trim();
                _logger.Debug("Registering {0}.", email);
                
                if (!_auth.IsAllowed(execid, Instance.Operation.CrudUser, SettingsUtil.INSTANCE_ID))
                {
                    return "Permission denied.";
                }

                // A new Guid is turned into a username so the record has a unique value until
                // Activate maps the chosen username onto it.
                var randomUsername = new UserDto() { Email = email, Username = Guid.NewGuid().ToHexatridecimalString() };

                _license.EnforceRestrictions(LicenseRestrictedActions.AddRegisteredUser, randomUsername.Username);

                var newUser = _mapper.Map<UserDto, User>(randomUsername);

                using (var session = _store.OpenSession())
                {
                    session.Store(newUser);
                    session.SaveChanges();

                    newUser.UpdateAuthorizationPath();
                    session.SaveChanges();
                }

                _auth.ApplySecurity<User>(newUser);

                _logger.Info("Registered {0}.", email);
                _logger.Elapsed("Register", stopwatch);

                return new[] { newUser.Id, newUser.RegistrationToken };
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Activate an account previously registered.
        /// </summary>
        public string Activate(string execid, string registrationtoken, string email, SecureString password, UserDto userinfo)
        {
            // Finishes a sign-up started by Register. It finds the user by normalised e-mail and,
            // if the token matches, maps the chosen details onto the record. It then marks the
            // user active, sets the password and adds the InstanceUser role.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                _logger.Debug("Activating {0}.", email);

                email = email.ToLower().Trim();

                if (!_auth.IsAllowed(execid, Instance.Operation.CrudUser, SettingsUtil.INSTANCE_ID))
                {
                    return "Permission denied.";
                }

                if (userinfo.Username.Contains(":"))
                {
                    return "Invalid character in Username.";
                }

                User newUser = null;

                using (var session = _store.OpenSession())
                {
                    newUser = session.LoadByUniqueConstraint<User>(x => x.Email, email);

                    // An account that is already active, or a token that does not match, gets the
                    // same denial text. So the answer does not show which check failed, and a
                    // token cannot be used twice.
                    if (newUser.IsActive || newUser.RegistrationToken != registrationtoken)
                    {
                        return "Permission denied.";
                    }
                    
                    newUser = _mapper.Map<UserDto, User>(userinfo, newUser);
                    newUser.IsActive = true;
                    newUser.SetPassword(password);
                    newUser.UpdateAuthorizationPath();
                    session.SaveChanges();

                    // The role is added only after SaveChanges, so the user is never in the role
                    // without a saved active record.
                    _auth.AddUsersToRoles(session.Load<Instance>(SettingsUtil.INSTANCE_ID), new[] { newUser.Id }, Instance.Role.InstanceUser);
                }
                

                _logger.Debug("Activated {0}.", email);
                _logger.Elapsed("Activate", stopwatch);

                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        #endregion
    }
}

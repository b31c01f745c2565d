/*
 * Exposes hub operations over a RavenDB document store: loading and renaming hubs, creating and
 * deleting them, paging and counting members, adding and removing members, setting owner and
 * publisher flags, adjusting limits, and granting activity access. Most public methods first ask
 * the authorization service whether the caller (execid) may perform an operation on the hub or the
 * instance. They then open a short-lived document session, change the Hub document and save it.
 * After that they bring the authorization service's roles or operation grants into line with the
 * saved members. Methods returning string give null on success and a message otherwise, and
 * methods returning object give either the result or such a message.
 */
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Transformers;
using Velrania.Server.Core.Util;
using Velrania.Server.Indexes;
using Raven.Abstractions.Util;
using Raven.Client;
using Raven.Client.Linq;
using Raven.Client.UniqueConstraints;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NLog;
using System.Collections;
using Raven.Json.Linq;

namespace Velrania.Server.Core.Services
{
    public partial class HubService : IHubService
    {
        #region Fields

        /// <summary>
        /// Document store that every method opens its own short-lived session from; no session is
        /// kept between calls.
        /// </summary>
        private readonly IDocumentStore _store;
        /// <summary>
        /// Answers the permission checks and holds the hub roles and activity grants, which this
        /// class keeps in step with each hub's Members list.
        /// </summary>
        private readonly IAuthorizationService _auth;
        private readonly IMappingEngine _mapper;
        /// <summary>
        /// Used for user-group lookups and for removing users from user groups when they leave a
        /// hub.
        /// </summary>
        private readonly IUserService _users;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Constructor

        /// <summary>
        /// All four collaborators are injected, and the constructor only stores them.
        /// </summary>
        public HubService(IDocumentStore store, IAuthorizationService auth, IUserService users, IMappingEngine mapper)
        {
            _store = store;
            _auth = auth;
            _mapper = mapper;
            _users = users;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the hub as a HubDto, or a message string when permission is denied or an
        /// exception is caught and turned into an error by the logger extension.
        /// </summary>
        public object Load(string execid, string id)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                // Checks the hub-level AccessHub operation against the hub id itself, so access is
                // decided per hub.
                if (_auth.IsAllowed(execid, Hub.Operation.AccessHub, id) == false)
                {
                    return "Permission denied.";
                }

                HubDto dto = null;

                using (var session = _store.OpenSession())
                {
                    // Maps inside the using block so the loaded entity is converted before the
                    // session is disposed.
                    dto = _mapper.Map<Hub, HubDto>(session.Load<Hub>(id));
                }

                _logger.Elapsed("Load", sw);
                return dto;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Changes the hub's display name and returns null on success or a message string.
        /// </summary>
        public string Rename(string execid, string id, string name)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                // Renaming is checked against the instance-level CrudHub operation, but it is
                // evaluated on the hub id.
                if (_auth.IsAllowed(execid, Instance.Operation.CrudHub, id) == false)
                {
                    return "Permission denied.";
                }

                // A name containing a colon is refused, and Create applies the same rule.
                if (name.Contains(":"))
                {
                    return "Invalid character in Name.";
                }

                using (var s = _store.OpenSession())
                {
                    var hub = s.Load<Hub>(id);
                    hub.Name = name;
                    // The authorization path is rebuilt after the name changes and before
                    // SaveChanges, so the new name and path are stored in the same save.
                    hub.UpdateAuthorizationPath();
                    s.SaveChanges();
                }

                _logger.Info("Renamed {0}", id);

                _logger.Elapsed("Rename", sw);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Convenience overload that passes Int32.MaxValue and 0 as the last two arguments of the
        /// four-argument overload.
        /// </summary>
        public IEnumerable<HubDto> GetHubs(string execid, bool withcounts)
        {
            return GetHubs(execid, withcounts, Int32.MaxValue, 0);
        }

        /// <summary>
        /// Same as the two-argument overload with withcounts set to true.
        /// </summary>
        public IEnumerable<HubDto> GetHubs(string execid)
        {
            return GetHubs(execid, true, Int32.MaxValue, 0);
        }

        /// <summary>
        /// Returns the hubs for a manifest without an IsAllowed check; exceptions are not caught
        /// here.
        /// </summary>
        public IEnumerable<HubDto> GetHubsForManifest(string execid)
        {
            IEnumerable<HubDto> dtos = null;

            using (var session = _store.OpenSession())
            {
                Hub[] hubs;

                // The id "user/1" gets the first 25 documents whose ids start with "hub/" instead
                // of its own memberships.
                if (execid == "user/1")
                {
                    hubs = session.Advanced.LoadStartingWith<Hub>("hub/", null, 0, 25);
                }
                else
                {
                    // Reads the UserSearch index for this user, then flattens the Hubs id lists of
                    // the matching results so the hubs can be loaded in one batch.
                    var user = session.Query<UserSearch.Result, UserSearch>().Where(x => x.UserId == execid).ToArray();
                    var hubids = user.SelectMany(x => x.Hubs).ToArray();
                    hubs = session.Load<Hub>(hubids);
                }

                dtos = _mapper.Map<Hub[], HubDto[]>(hubs);
            }

            return dtos;
        }

        /// <summary>
        /// Counts hub members that match an optional search filter, and returns an int or a message
        /// string.
        /// </summary>
        public object GetMemberCount(string execid, string hubid, string filter = null)
        {
            try
            {
                var sw = Stopwatch.StartNew();

                if (_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid) == false)
                {
                    return "Permission denied.";
                }

                int count = 0;

                using (var s = _store.OpenSession())
                {
                    s.Load<Hub>(hubid);

                    // Base Lucene clause that restricts UserSearch results to users whose Hubs
                    // field contains this hub id.
                    var query = String.Format("Hubs: {0}", hubid);

                    if (filter != null)
                    {
                        // The filter is lowercased and trimmed, and asterisks and double quotes
                        // are removed. A filter that is empty after this, for example "  ** ", is
                        // treated as no filter.
                        filter = filter.ToLower().Trim().Replace("*", "").Replace("\"", "");

                        if (filter == String.Empty)
                        {
                            filter = null;
                        }
                    }

                    if (filter != null)
                    {
                        // Wraps the escaped filter in wildcards on three fields. For hub "hub/3"
                        // and filter " Bob* " the query becomes "Hubs: hub/3 AND (Username: *bob*
                        // OR Email: *bob* OR Name: *bob*)".
                        query += String.Format(" AND (Username: *{0}* OR Email: *{0}* OR Name: *{0}*)", RavenQuery.Escape(filter.ToLower().Trim().Replace("*", ""), false, false));
                    }

                    // Reads TotalResults from the query result, so the count covers all matches
                    // rather than one page.
                    count = s.Advanced.LuceneQuery<UserSearch.Result, UserSearch>()
                        .Where(query)
                        .QueryResult.TotalResults;
                }

                _logger.Elapsed("GetMemberCount", sw);
                return count;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Returns one page of hub members as MemberDto objects, matching and filtering exactly as
        /// GetMemberCount does so that page counts and totals agree.
        /// </summary>
        public object GetMembers(string execid, string hubid, int pagesize, int page, string filter = null)
        {
            try
            {
                var sw = Stopwatch.StartNew();

                if (_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid) == false)
                {
                    return "Permission denied.";
                }

                MemberDto[] dtos = null;

                using (var s = _store.OpenSession())
                {
                    var hub = s.Load<Hub>(hubid);

                    var query = String.Format("Hubs: {0}", hubid);

                    if (filter != null)
                    {
                        filter = filter.ToLower().Trim().Replace("*", "").Replace("\"", "");

                        if (filter == String.Empty)
                        {
                            filter = null;
                        }
                    }

                    if (filter != null)
                    {
                        query += String.Format(" AND (Username: *{0}* OR Email: *{0}* OR Name: *{0}*)", RavenQuery.Escape(filter.ToLower().Trim().Replace("*", ""), false, false));
                    }

                    // Sorts by Username in ascending order and pages with a zero-based page index.
                    // With pagesize 20 and page 2, the query skips 40 results and takes the next
                    // 20.
                    var ur = s.Advanced.LuceneQuery<UserSearch.Result, UserSearch>()
                        .Where(query).AddOrder("Username", false)
                        .Skip(pagesize * page)
                        .Take(pagesize).ToArray();

                    // An inner join with hub.Members on UserId, so index results whose user is not
                    // in the hub's Members list are dropped. The ownership and publisher flags
                    // come from the hub, and the profile fields come from the index.
                    dtos = ur.Join(
                    hub.Members,
                    x => x.UserId,
                    x => x.UserId,
                    (u, m) => new MemberDto()
                    {
                        IsActive = u.IsActive,
                        Email = u.Email,
                        IsPublisher = m.IsPublisher,
                        UserId = m.UserId,
                        Username = u.IsActive ? u.Username : null,
                        IsOwner = m.IsOwner,
                        IsPasswordSet = u.IsPasswordSet,
                        Name = u.IsActive ? u.Name : null
                    }).ToArray();
                }

                _logger.Elapsed("GetMemberCount", sw);
                return dtos;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Sets or clears the publisher flag on an existing non-owner member, then mirrors the
        /// change in the Publisher role.
        /// </summary>
        public string SetPublisher(string execid, string hubid, string userid, bool ispublisher)
        {
            var sw = Stopwatch.StartNew();

            _logger.Debug("Setting publisher status for {0} to {1}.", userid, ispublisher);

            try
            {
                if (_auth.IsAllowed(execid, Hub.Operation.ManageMembers, hubid) == false)
                {
                    return "Permission denied.";
                }

                using (var s = _store.OpenSession())
                {
                    var hub = s.Load<Hub>(hubid);

                    // SingleOrDefault throws if the Members list holds the same user id twice, and
                    // the catch block turns that into an error message.
                    var member = hub.Members.SingleOrDefault(x => x.UserId == userid);
                    if (member == null)
                    {
                        return "User is not a member of hub.";
                    }

                    // Owners keep their publisher status, so changing it for an owner is refused.
                    if (hub.Members.Any(x => x.UserId == userid && x.IsOwner))
                    {
                        return "Cannot set publisher status of hub owner.";
                    }

                    // Granting is refused when the number of members flagged as publishers equals
                    // PublisherLimit. With a limit of 3 and 3 publishers, the request returns
                    // "Publisher limit exceeded."
                    if (ispublisher)
                    {
                        //ensure publisher limit
                        if (hub.Members.Where(x => x.IsPublisher).Count() == hub.PublisherLimit)
                        {
                            return "Publisher limit exceeded.";
                        }
                    }

                    // The member object belongs to the loaded hub, so changing it and calling
                    // SaveChanges persists the flag.
                    member.IsPublisher = ispublisher;
                    s.SaveChanges();

                    // Roles are changed only after the document has been saved, so a failed save
                    // leaves the roles unchanged.
                    if (ispublisher)
                    {
                        _auth.AddUsersToRoles(hub, new [] { userid }, Hub.Role.Publisher);
                    }
                    else
                    {
                        _auth.RemoveUsersFromRoles(hub, new[] { userid }, Hub.Role.Publisher);
                    }
                }

                _logger.Info("Set publisher on {0} to {1} for {2}", hubid, ispublisher, userid);
                _logger.Elapsed("SetPublisher", sw);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Grants or revokes hub ownership for an existing member. Granting also makes the member a
        /// publisher, and revoking keeps at least one owner.
        /// </summary>
        public string SetOwner(string execid, string hubid, string userid, bool isowner)
        {
            var sw = Stopwatch.StartNew();

            _logger.Debug("{0} ownership of {1} for {2}...", isowner == true ? "Granting" : "Revoking", hubid, userid);

            try
            {
                if (_auth.IsAllowed(execid, Instance.Operation.CrudHub, hubid) == false)
                {
                    return "Permission denied.";
                }

                // The id "user/1" cannot be made an owner this way, although Create itself puts
                // "user/1" into every new hub's Owner role.
                if (userid == "user/1")
                {
                    return "Cannot set hub owner to admin.";
                }

                using (var s = _store.OpenSession())
                {
                    var hub = s.Load<Hub>(hubid);

                    var member = hub.Members.SingleOrDefault(x => x.UserId == userid);
                    if (member == null)
                    {
                        return "User is not a member of hub.";
                    }

                    // When ownership is granted, the Owner and Publisher roles are added before
                    // SaveChanges, so a failed save leaves those roles already granted.
                    if (isowner)
                    {
                        if (hub.Members.Any(x => x.IsOwner && x.UserId == userid))
                        {
                            return "User is already an owner of this hub.";
                        }

                        // Owners are always publishers, which is why SetPublisher refuses to
                        // change an owner's publisher flag.
                        member.IsOwner = true;
                        member.IsPublisher = true;
                        _auth.AddUsersToRoles(hub, new [] { userid }, Hub.Role.Owner, Hub.Role.Publisher);
                    }
                    else
                    {
                        if (hub.Members.Any(x => x.IsOwner && x.UserId == userid) == false)
                        {
                            return "User is not an owner of this hub.";
                        }

                        //ensure atleast one owner
                        if (hub.Members.Where(x => x.IsOwner).Count() == 1)
                        {
                            return "Cannot remove only hub owner.";
                        }

                        // Revoking ownership clears only IsOwner and removes only the Owner role,
                        // so the former owner stays a publisher.
                        member.IsOwner = false;
                        _auth.RemoveUsersFromRoles(hub, new[] { userid }, Hub.Role.Owner);
                    }

                    s.SaveChanges();
                }

                _logger.Info("{0} ownership of {1} for {2}.", isowner == true ? "Granted" : "Revoked", hubid, userid);
                _logger.Elapsed("SetOwner", sw);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Does nothing and always returns null.
        /// </summary>
        [Obsolete]
        public string SetOwner(string execid, string hubid, string userid)
        {
            return null;
        }

        /// <summary>
        /// Looks a hub up by its unique Name and returns its id, null when no hub has that name, or
        /// "Permission denied."
        /// </summary>
        public string ResolveName(string execid, string name)
        {
            var sw = Stopwatch.StartNew();

            // This check uses the instance-level AccessInstance operation rather than a hub
            // operation, and it sits outside any try block.
            if (_auth.IsAllowed(execid, Instance.Operation.AccessInstance, SettingsUtil.INSTANCE_ID) == false)
            {
                return "Permission denied.";
            }

            Hub hub = null;

            using (var session = _store.OpenSession())
            {
                // Uses the RavenDB unique-constraints bundle to find the hub by its Name value
                // instead of running an index query.
                hub = session.LoadByUniqueConstraint<Hub>(x => x.Name, name);
            }

            _logger.Elapsed("ResolveName", sw);
            return (hub != null) ? hub.Id : null;
        }

        /// <summary>
        /// Adds users to a hub as plain members, and returns null or a message.
        /// </summary>
        public string AddMembers(string execid, string hubid, string[] userids)
        {
            var sw = Stopwatch.StartNew();

            _logger.Debug("Adding {0} users to {1}.", userids.Count(), hubid);

            try
            {
                if (_auth.IsAllowed(execid, Hub.Operation.ManageMembers, hubid) == false)
                {
                    return "Permission denied.";
                }

                // The list is refused as a whole if it contains "user/1".
                if (userids.Contains("user/1"))
                {
                    return "Cannot add admin as member.";
                }

                using (var s = _store.OpenSession())
                {
                    var hub = s.Load<Hub>(hubid);

                    // Except removes ids that are already members and also drops duplicates within
                    // the input, so each user is added only once.
                    userids = userids.Except(hub.Members.Select(x => x.UserId)).ToArray();

                    // The limit counts existing members plus the new ones. With 8 members and a
                    // limit of 10, adding 2 new ids passes, while adding 3 returns "Member limit
                    // exceeded."
                    if (userids.Count() + hub.Members.Count() > hub.MemberLimit)
                    {
                        return "Member limit exceeded.";
                    }

                    // New members start with IsOwner and IsPublisher false, matching the
                    // Member-only role they receive after the save.
                    hub.Members = hub.Members.Concat(userids.Select(x => new Member() { UserId = x })).ToList();
                    s.SaveChanges();
                    _auth.AddUsersToRoles(hub, userids, Hub.Role.Member);
                }

                // userids now holds only the newly added ids, so the logged count excludes ids
                // that were already members.
                _logger.Info("Added {0} users to {1}.", userids.Count(), hubid);
                _logger.Elapsed("AddMembers", sw);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Removes users from a hub, takes away their member and publisher roles, and then removes
        /// them from the hub's user groups.
        /// </summary>
        public string RemoveMembers(string execid, string hubid, string[] userids)
        {
            var sw = Stopwatch.StartNew();

            _logger.Debug("Removing {0} users from {1}.", userids.Count(), hubid);

            try
            {
                if (_auth.IsAllowed(execid, Hub.Operation.ManageMembers, hubid) == false)
                {
                    return "Permission denied.";
                }

                using (var s = _store.OpenSession())
                {
                    var hub = s.Load<Hub>(hubid);

                    // If any listed user is an owner, the request is refused and nobody is
                    // removed; ownership has to be revoked with SetOwner first.
                    if (hub.Members.Where(x => x.IsOwner).Select(x => x.UserId).Intersect(userids).Count() > 0)
                    {
                        return "Cannot remove a hub owner.";
                    }

                    // The list is rebuilt without the given ids, and ids that were not members are
                    // ignored.
                    hub.Members = hub.Members.Where(x => !x.UserId.In(userids)).ToList();
                    s.SaveChanges();

                    // Member and Publisher roles are removed for every id passed in, including ids
                    // that were never members.
                    _auth.RemoveUsersFromRoles(hub, userids, Hub.Role.Member, Hub.Role.Publisher);
                }

                // Each user is handled in a separate session after the hub has been saved, so if
                // an error occurs here the users are already out of the hub.
                foreach (var userid in userids)
                {
                    using (var session = _store.OpenSession())
                    {
                        var u = session.Query<UserSearch.Result, UserSearch>().SingleOrDefault(x => x.UserId == userid);
                        if (u != null && u.UserGroups != null)
                        {
                            // Finds the user groups whose Tag equals the hub id, which are the
                            // groups belonging to this hub.
                            var ugids = _auth.GetSecureItems<UserGroup, UserGroupWithUsersTransformer>((string)null, "UserGroups", x => x.Tag == hubid)
                                .Select(x => x.Id).ToArray();

                            if (ugids != null)
                            {
                                // Only groups the user actually belongs to are removed, each
                                // through the user service under the caller's execid.
                                var ugstoremove = ugids.Intersect(u.UserGroups).ToArray();
                                foreach (var ugid in ugstoremove)
                                {
                                    _users.RemoveUsersFromUserGroup(execid, new string[] { userid }, ugid);
                                }
                            }
                        }
                    }
                }

                _logger.Info("Removed {0} users to {1}.", userids.Count(), hubid);
                _logger.Elapsed("RemoveMembers", sw);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Sets new member and publisher limits if they still fit the current counts, and returns
        /// null or "Adjustment too low."
        /// </summary>
        public string AdjustLimits(string execid, string hubid, int memberlimit, int publisherlimit)
        {
            var sw = Stopwatch.StartNew();

            _logger.Debug("Adjusting limits on {0}.", hubid);

            try
            {
                if (_auth.IsAllowed(execid, Hub.Operation.ManageMembers, hubid) == false)
                {
                    return "Permission denied.";
                }

                string error = null;

                using (var s = _store.OpenSession())
                {
                    var hub = s.Load<Hub>(hubid);

                    var membercount = hub.Members.Count();
                    var publishercount = hub.Members.Where(x => x.IsPublisher).Count();

                    // Rejects limits below the current counts and a publisher limit above the
                    // member limit. With 5 members and 2 publishers, (5, 2) is accepted, while (4,
                    // 2) or (5, 6) is rejected.
                    if (memberlimit < membercount || publisherlimit < publishercount || publisherlimit > memberlimit)
                    {
                        error = "Adjustment too low.";
                    }
                    else
                    {
                        hub.MemberLimit = memberlimit;
                        hub.PublisherLimit = publisherlimit;
                        s.SaveChanges();

                        _logger.Debug("Adjusted hub limits {0}...", hubid);
                    }
                }

                // Timing and the Info line are logged on both paths, including when the adjustment
                // was rejected.
                _logger.Elapsed("AdjustLimits", sw);
                _logger.Info("{0} limits set to {1} members and {2} publishers.", hubid, memberlimit, publisherlimit);
                return error;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Creates a hub with the given owner and limits, sets up its roles and security, and
        /// returns the saved hub as a HubDto or a message string.
        /// </summary>
        public object Create(string execid, string ownerid, HubDto hub, int memberlimit = 1, int publisherlimit = 1)
        {
            var sw = Stopwatch.StartNew();

            _logger.Info("Creating hub {0}.", hub.Name);

            try
            {
                if (_auth.IsAllowed(execid, Instance.Operation.CrudHub, SettingsUtil.INSTANCE_ID) == false)
                {
                    return "Permission denied.";
                }

                // Both limits must be at least 1, and the publisher limit may not exceed the
                // member limit, because the owner always takes one member slot and one publisher
                // slot.
                if (memberlimit < 1 || publisherlimit < 1 || publisherlimit > memberlimit)
                {
                    return "Limits too low.";
                }

                if (ownerid == "user/1")
                {
                    return "Cannot set hub owner to admin.";
                }

                if (hub.Name.Contains(":"))
                {
                    return "Invalid character in Name.";
                }

                var entity = _mapper.Map<HubDto, Hub>(hub);
                entity.MemberLimit = memberlimit;
                entity.PublisherLimit = publisherlimit;
                // The owner is the first member and holds all three flags.
                entity.Members.Add(new Member() { UserId = ownerid, IsPublisher = true, IsOwner = true });

                using (var s = _store.OpenSession())
                {
                    // The first SaveChanges assigns the document id that UpdateAuthorizationPath
                    // depends on.
                    s.Store(entity);
                    s.SaveChanges();

                    //after we've stored and have an id/path established, then update auth path and save again
                    entity.UpdateAuthorizationPath();
                    s.SaveChanges();
                }

                // Roles are created for the new hub before any user is added to them.
                _auth.CreateRoles(entity);
                _auth.AddUsersToRoles(entity, new[] { ownerid }, Hub.Role.Member, Hub.Role.Owner, Hub.Role.Publisher);

                // "user/1" is put into the Owner role only and is not added to the Members list.
                _auth.AddUsersToRoles(entity, new[] {"user/1"}, Hub.Role.Owner);

                _auth.ApplySecurity(entity);

                // Finally the hub's Everyone group gets Full activity access, going through
                // SetActivityAccess and its own permission check.
                SetActivityAccess(execid, entity.Id, UserGroup.GetEveryoneGroup(entity.Id).Id, Hub.ActivityAccess.Full);

                _logger.Debug("Created {0}.", entity.Id);
                _logger.Elapsed("Create", sw);

                // The entity is mapped after both saves, so the DTO carries the assigned id.
                return _mapper.Map<Hub, HubDto>(entity);
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Replaces the activity access of a user or user group on a hub. Levels give both
        /// ReadActivity and ManageActivity (Full), ReadActivity only (Read), or neither.
        /// </summary>
        public string SetActivityAccess(string execid, string hubid, string userorusergroupid, Hub.ActivityAccess level)
        {
            if (_auth.IsAllowed(execid, Hub.Operation.ManageMembers, hubid) == false)
            {
                return "Permission denied.";
            }

            // The permission check and this refusal run outside the try block.
            if (userorusergroupid == "user/1")
            {
                return "Cannot set access for admin.";
            }

            try
            {
                // Builds the key passed with every grant and revoke: hub "hub/5" and target
                // "user/7" give "hub/5/user/7".
                Func<String> clearid = () => { return hubid + "/" + userorusergroupid; };

                // Ids starting with "user/" are handled as users, and every other id is handled as
                // a user group.
                if (userorusergroupid.StartsWith("user/"))
                {
                    // Both operations are revoked first, so the grants that follow leave exactly
                    // the requested level whatever was set before.
                    _auth.RevokeOperationFromUser<Hub>(hubid, Hub.Operation.ReadActivity, userorusergroupid, clearid());
                    _auth.RevokeOperationFromUser<Hub>(hubid, Hub.Operation.ManageActivity, userorusergroupid, clearid());

                    if (level == Hub.ActivityAccess.Full || level == Hub.ActivityAccess.Read)
                    {
                        _auth.GrantOperationToUser<Hub>(hubid, Hub.Operation.ReadActivity, userorusergroupid, clearid());
                    }

                    if (level == Hub.ActivityAccess.Full)
                    {
                        _auth.GrantOperationToUser<Hub>(hubid, Hub.Operation.ManageActivity, userorusergroupid, clearid());
                    }
                }
                else
                {
                    // An Everyone group is replaced by the security group id for the Member role.
                    // That id is computed from the group id with its "usergroup/" prefix removed.
                    if (UserGroup.IsEveryoneGroup(userorusergroupid))
                    {
                        userorusergroupid = _auth.GetSecurityGroupId<Hub>(userorusergroupid.Remove(0, "usergroup/".Length), Hub.Role.Member);
                    }
                    _auth.RevokeOperationFromUserGroup<Hub>(hubid, Hub.Operation.ReadActivity, userorusergroupid, clearid());
                    _auth.RevokeOperationFromUserGroup<Hub>(hubid, Hub.Operation.ManageActivity, userorusergroupid, clearid());

                    if (level == Hub.ActivityAccess.Full || level == Hub.ActivityAccess.Read)
                    {
                        _auth.GrantOperationToUserGroup<Hub>(hubid, Hub.Operation.ReadActivity, userorusergroupid, clearid());
                    }

                    if (level == Hub.ActivityAccess.Full)
                    {
                        _auth.GrantOperationToUserGroup<Hub>(hubid, Hub.Operation.ManageActivity, userorusergroupid, clearid());
                    }
                }

                _logger.Info("Set activity access of {0}.", hubid);
                return null;
            }
            catch (Exception ex)
            {
                return _logger.ExceptionAsError(ex);
            }
        }

        /// <summary>
        /// Maps each non-owner member of the hub to its activity access level, keyed as
        /// "id:username:name".
        /// </summary>
        public object GetActivityAccessForUsers(string execid, string hubid, bool wait = false)
        {
            if (_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid) == false)
            {
                return "Permission denied.";
            }

            using (var session = _store.OpenSession())
            {
                IRavenQueryable<UserSearch.Result> users = session.Query<UserSearch.Result, UserSearch>();
                // With wait set, the query waits until the index has caught up with writes made so
                // far, such as a member just added.
                if (wait)
                {
                    users = users.Customize(x => x.WaitForNonStaleResultsAsOfNow());
                }
                users = users.Where(x => x.Hubs.Contains(hubid));

                // TakeAll is given the session and collects every matching result rather than a
                // single page.
                var allusers = users.TakeAll(session).ToArray();

                // Users whose HubsAndRoles contains "<hubid>:owner" are left out, so owners never
                // appear in the result.
                var activitymanagers = allusers.Where(x => x.HubsAndRoles.Contains(hubid + ":owner") == false).Select(x => new { Id = x.UserId, Username = x.Username, Name = x.Name }).ToArray();

                // Only explicit grants on this hub count, so both sets hold the ids from
                // activitymanagers that have that operation granted directly.
                var readperms = _auth.FilterByExplicitPermissions(activitymanagers.Select(x => x.Id).ToArray(), hubid, Hub.Operation.ReadActivity);
                var manageperms = _auth.FilterByExplicitPermissions(activitymanagers.Select(x => x.Id).ToArray(), hubid, Hub.Operation.ManageActivity);

                // Users with both grants are Full, users with read but not manage are Read, and
                // all the rest are None, including users who have manage without read.
                var fullaccess = activitymanagers.Where(x => x.Id.In(manageperms.Intersect(readperms)));
                var readaccess = activitymanagers.Where(x => x.Id.In(readperms.Except(manageperms)));
                var noaccess = activitymanagers.Except(fullaccess).Except(readaccess);

                return fullaccess.Select(x => new KeyValuePair<string, Hub.ActivityAccess>(x.Id + ":" + x.Username + ":" + x.Name, Hub.ActivityAccess.Full))
                    .Concat(readaccess.Select(x => new KeyValuePair<string, Hub.ActivityAccess>(x.Id + ":" + x.Username + ":" + x.Name, Hub.ActivityAccess.Read)))
                    .Concat(noaccess.Select(x => new KeyValuePair<string, Hub.ActivityAccess>(x.Id + ":" + x.Username + ":" + x.Name, Hub.ActivityAccess.None))).ToDictionary(x => x.Key, x => x.Value);
            }
        }

        /// <summary>
        /// Group version of GetActivityAccessForUsers, keyed as "groupid:groupname", covering every
        /// user group the user service returns for the hub.
        /// </summary>
        public object GetActivityAccessForGroups(string execid, string hubid, bool wait = false)
        {
            if (_auth.IsAllowed(execid, Hub.Operation.AccessHub, hubid) == false)
            {
                return "Permission denied.";
            }

            string[] groupids;

            using (var session = _store.OpenSession())
            {
                // Loads all groups in one call by passing Int32.MaxValue and 0, under the caller's
                // execid.
                var groups = _users.GetUserGroups(execid, hubid, Int32.MaxValue, 0);
                groupids = groups.Select(x => x.Id).ToArray();

                var readperms = _auth.FilterByExplicitPermissions(groupids, hubid, Hub.Operation.ReadActivity);
                var manageperms = _auth.FilterByExplicitPermissions(groupids, hubid, Hub.Operation.ManageActivity);

                // Same sorting as for users: both grants give Full, read only gives Read, and
                // everything else gives None.
                var fullaccess = groupids.Where(x => x.In(manageperms.Intersect(readperms)));
                var readaccess = groupids.Where(x => x.In(readperms.Except(manageperms)));
                var noaccess = groupids.Except(fullaccess).Except(readaccess);

                // Each key looks up its group's name with Single, which throws if a group id
                // appears twice in groups.
                return fullaccess.Select(x => new KeyValuePair<string, Hub.ActivityAccess>(x + ":" + groups.Single(g => g.Id == x).Name, Hub.ActivityAccess.Full))
                    .Concat(readaccess.Select(x => new KeyValuePair<string, Hub.ActivityAccess>(x + ":" + groups.Single(g => g.Id == x).Name, Hub.ActivityAccess.Read)))
                    .Concat(noaccess.Select(x => new KeyValuePair<string, Hub.ActivityAccess>(x + ":" + groups.Single(g => g.Id == x).Name, Hub.ActivityAccess.None))).ToDictionary(x => x.Key, x => x.Value);
            }
        }

        /// <summary>
        /// Deletes the hub document and returns null or a message string.
        /// </summary>
        public string Delete(string execid, string hubid)
        {
            var sw = Stopwatch.StartNew();

            _logger.Info("Deleting hub {0}.", hubid);

            try
            {
                // Deleting needs the instance-level ManageInstance operation, a stricter check
                // than the CrudHub check used by Create.
                if (_auth.IsAllowed(execid, Instance.Operation.ManageInstance, SettingsUtil.INSTANCE_ID) == false)
                {
                    return "Permission denied.";
                }

                using (var s = _store.OpenSession())
                {
                    // The hub document is loaded into the session first and then deleted from it.
                    s.Delete(s.Load<Hub>(hubid));
                    s.SaveChanges();
                }

                _logger.Debug("Deleted {0}.", hubid);
                _logger.Elapsed("Delete", sw);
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

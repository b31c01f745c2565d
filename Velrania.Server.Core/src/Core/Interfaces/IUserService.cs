/*
 * Manages users and user groups: registering, activating and creating users, issuing registration
 * and password reset tokens, setting and resetting passwords, updating profiles and avatars, and
 * moving users into or out of groups. Lookups resolve an email or a username. Group membership
 * reads come paged, counted and filterable, and users outside a group are reached either through
 * the invert flag or through the separate NotIn variants.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Dto;
using System.Security;
using System.IO;

namespace Velrania.Server.Core.Interfaces {
	public interface IUserService {
		/// <summary>
		/// Passwords arrive as SecureString, so the clear text need not pass through an ordinary
		/// managed string in these signatures.
		/// </summary>
		string Activate(string execid, string registrationtoken, string email, SecureString password, UserDto userinfo);
		string AddUsersToUserGroup(string execid, string[] userids, string groupid);
		string CheckEmail(string execid, string email);
		/// <summary>
		/// Avatars are passed as Func&lt;Stream&gt; factories that default to null, so a caller can
		/// omit either image. A stream is obtained only if the implementation invokes the delegate.
		/// </summary>
		object Create(string execid, UserDto user, bool isactive, Func<Stream> smallavatar = null, Func<Stream> largeavatar = null);
		object CreateGroup(string execid, string hubid, UserGroupDto group);
		string Delete(string execid, string userid);
		string DeleteAvatar(string execid, string userid);
		string DeleteGroup(string execid, string groupid);
		string GetPasswordResetToken(string execid, string userid);
		string GetRegistrationToken(string execid, string userid);
		IEnumerable<UserGroupDto> GetUserGroups(string execid, string hubid, int pagesize, int page);
		object GetUserGroupsCount(string execid, string hubid);
		object GetUsersInUserGroup(string execid, string groupid, int pagesize, int page, string filter=null,bool wait=false,bool invert=false);
		object GetUsersInUserGroupCount(string execid, string groupid, string filter = null, bool wait = false,bool invert=false);
		object GetUsersNotInUserGroup(string execid, string groupid, int pagesize, int page, string filter = null, bool wait = false);
		object GetUsersNotInUserGroupCount(string execid, string groupid, string filter = null, bool wait = false);
		object Load(string execid, string userid);
		object LoadGroup(string execid, string groupid);
		object Register(string execid, string email);
		string RemoveUsersFromUserGroup(string execid, string[] userids, string groupid);
		string ResetPassword(string execid, string userid);
		string ResolveEmail(string execid, string email);
		string ResolveUsername(string execid, string username);
		string SetPassword(string execid, string userid, SecureString password);
		string Update(string execid, string userid, UserDto update, Func<Stream> smallavatar = null, Func<Stream> largeavatar = null);
		string UpdateGroup(string execid, string groupid, UserGroupDto update);

		IEnumerable<string> FilterUsersByUserGroup(string execid, string groupid, string hubid, IEnumerable<string> userids, bool wait = false);
	}
}

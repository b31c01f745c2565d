/*
 * Enum forms of the authorization calls: an operation or role enum value is stored and compared
 * under its name, as the permission scripts and the ExplicitPermissionSearch index compare it
 * ('AccessHub'), and the single-value and params overloads forward to IAuthorizationService.
 */
using System;
using Raven.Client;
using Raven.Client.Authorization;
using System.Collections.Generic;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.Extensions
{
    /// <summary>
    /// Stateless wrappers: each method makes exactly one call and hands back that call's result, or
    /// nothing, without checking arguments.
    /// </summary>
    public static class AuthorizationExtensions
    {
        /// <summary>
        /// Enum.ToString gives the member name for a defined value, so Hub.Operation.AccessHub
        /// becomes "AccessHub"; a combined flags value would give comma-separated names and an
        /// undefined value its number.
        /// </summary>
        public static string ToAuthString(this Enum operation)
        {
            return operation.ToString();
        }

        /// <summary>
        /// The enum is turned into its name before the call, so the string overload on the
        /// session's advanced operations does the actual check.
        /// </summary>
        public static bool IsOperationAllowedOnDocument(this ISyncAdvancedSessionOperation operation, string userid, Enum op, string documentid)
        {
            return operation.IsOperationAllowedOnDocument(userid, op.ToAuthString(), documentid);
        }

        /// <summary>
        /// The params array reaches the service as it is, so passing no operations sends an empty
        /// array rather than null.
        /// </summary>
        public static IDictionary<string, bool> CheckAccess(this IAuthorizationService service, string entityid, string userid, params Enum[] operations)
        {
            return service.CheckAccess(entityid, userid, operations);
        }

        public static void AddUsersToRoles(this IAuthorizationService service, IAuthorizableEntity entity, string[] userids, params Enum[] roles)
        {
            service.AddUsersToRoles(entity, userids, roles);
        }

        public static void RemoveUsersFromRoles(this IAuthorizationService service, IAuthorizableEntity entity, string[] userids, params Enum[] roles)
        {
            service.RemoveUsersFromRoles(entity, userids, roles);
        }

        /// <summary>
        /// The single operation is wrapped in a one-element Enum array so that the array form of
        /// the service call handles it; entityid, userid and reason pass through unchanged.
        /// </summary>
        public static void GrantOperationToUser<T>(this IAuthorizationService service, string entityid, Enum operation, string userid, string reason) where T : IAuthorizableEntity
        {
            service.GrantOperationToUser<T>(entityid, new[] { operation }, userid, reason);
        }

        /// <summary>
        /// This is the same one-element wrapping as for a user, with a group id in place of a user
        /// id.
        /// </summary>
        public static void GrantOperationToUserGroup<T>(this IAuthorizationService service, string entityid, Enum operation, string groupid, string reason) where T : IAuthorizableEntity
        {
            service.GrantOperationToUserGroup<T>(entityid, new[] { operation }, groupid, reason);
        }

        /// <summary>
        /// Revoking wraps the operation the same way as granting does.
        /// </summary>
        public static void RevokeOperationFromUser<T>(this IAuthorizationService service, string entityid, Enum operation, string userid, string reason) where T : IAuthorizableEntity
        {
            service.RevokeOperationFromUser<T>(entityid, new[] { operation }, userid, reason);
        }

        public static void RevokeOperationFromUserGroup<T>(this IAuthorizationService service, string entityid, Enum operation, string groupid, string reason) where T : IAuthorizableEntity
        {
            service.RevokeOperationFromUserGroup<T>(entityid, new[] { operation }, groupid, reason);
        }
    }
}

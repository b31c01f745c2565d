/*
 * Contract for access control over IAuthorizableEntity documents: creating roles, adding and
 * removing users in roles, granting and revoking operations for users or user groups, checking
 * access, and querying what a user may reach. Operations and roles are passed as Enum values, so
 * one service covers every entity type. Queries take two steps: GetSecurePaths returns
 * SecurePathLookup results for a user and operations, and those results, or a path string, go to
 * GetSecureItems to list matching SecureItemsLookup results.
 */
using Velrania.Server.Core.Dto;
using Velrania.Server.Indexes;
using Raven.Client.Indexes;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
namespace Velrania.Server.Core.Interfaces
{
    public interface IAuthorizationService
    {
        void AddUsersToRoles(IAuthorizableEntity entity, string[] userids, Enum[] roles);
        IAuthorizableEntity ApplySecurity<T>(T entity) where T : IAuthorizableEntity;
        /// <summary>
        /// The generic form takes its operations from the struct type parameter TOperations, and
        /// the other form takes an explicit Enum array; both return a string-keyed map of bool.
        /// </summary>
        IDictionary<string, bool> CheckAccess<TOperations>(string entityid, string userid) where TOperations : struct;
        IDictionary<string, bool> CheckAccess(string entityid, string userid, Enum[] operations);
        void ClearExplicitPermissions(string trackedentityid);
        void CreateRoles(IAuthorizableEntity entity);
        IEnumerable<string> FilterByExplicitPermissions(IEnumerable<string> userorusergroupids, string entityid, Enum operation);
        IEnumerable<UserDto> GetEffectiveUsersWhoCanExplicitlyPerformOperation(string entityid, Enum operation);
        /// <summary>
        /// TEntityRoles is a struct type parameter, so the set of roles is given by type, and the
        /// roles come back as Enum values.
        /// </summary>
        IEnumerable<Enum> GetRolesForUser<TEntity, TEntityRoles>(string userid, string entityid) where TEntity : IAuthorizableEntity where TEntityRoles : struct;
        /// <summary>
        /// All GetSecureItems overloads share the same optional query shape. filter is a predicate,
        /// search works together with searchterms, and orderby or orderbydescending picks a sort
        /// key. skip and take page the results, and take defaults to Const.DEFAULT_QUERY_SIZE,
        /// which is 128. TTransformer must be a transformer over SecureItemsLookup.Result with a
        /// parameterless constructor, so an implementation can create one; results come back as
        /// TResult.
        /// </summary>
        IEnumerable<TResult> GetSecureItems<TResult, TTransformer>(
                    IEnumerable<SecurePathLookup.Result> searchin,
                    string entitytype,
                    Expression<Func<SecureItemsLookup.Result, bool>> filter = null,
                    Expression<Func<SecureItemsLookup.Result, object>> search = null,
                    string searchterms = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderby = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null,
                    int skip = 0, int take = Const.DEFAULT_QUERY_SIZE,
                    bool wait = false)
                    where TTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>, new();
        /// <summary>
        /// Same as the overload above, but the search paths are given as one string instead of
        /// lookup results.
        /// </summary>
        IEnumerable<TResult> GetSecureItems<TResult, TTransformer>(
                    string searchinpaths,
                    string entitytype,
                    Expression<Func<SecureItemsLookup.Result, bool>> filter = null,
                    Expression<Func<SecureItemsLookup.Result, object>> search = null,
                    string searchterms = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderby = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null,
                    int skip = 0, int take = Const.DEFAULT_QUERY_SIZE,
                    bool wait = false)
                    where TTransformer : AbstractTransformerCreationTask<SecureItemsLookup.Result>, new();
        /// <summary>
        /// The overloads without a transformer return the SecureItemsLookup results themselves; the
        /// next one accepts several entity types at once.
        /// </summary>
        IEnumerable<SecureItemsLookup.Result> GetSecureItems(
                    IEnumerable<SecurePathLookup.Result> searchin,
                    string entitytype,
                    Expression<Func<SecureItemsLookup.Result, bool>> filter = null,
                    Expression<Func<SecureItemsLookup.Result, object>> search = null,
                    string searchterms = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderby = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null,
                    int skip = 0, int take = Const.DEFAULT_QUERY_SIZE,
                    bool wait = false);
        IEnumerable<SecureItemsLookup.Result> GetSecureItems(
                    IEnumerable<SecurePathLookup.Result> searchin,
                    IEnumerable<string> entitytypes,
                    Expression<Func<SecureItemsLookup.Result, bool>> filter = null,
                    Expression<Func<SecureItemsLookup.Result, object>> search = null,
                    string searchterms = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderby = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null,
                    int skip = 0, int take = Const.DEFAULT_QUERY_SIZE,
                    bool wait = false);
        IEnumerable<SecureItemsLookup.Result> GetSecureItems(
                    string searchinpaths,
                    string entitytype,
                    Expression<Func<SecureItemsLookup.Result, bool>> filter = null,
                    Expression<Func<SecureItemsLookup.Result, object>> search = null,
                    string searchterms = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderby = null,
                    Expression<Func<SecureItemsLookup.Result, string>> orderbydescending = null,
                    int skip = 0, int take = Const.DEFAULT_QUERY_SIZE,
                    bool wait = false);
        /// <summary>
        /// Returns the lookup results that GetSecureItems takes as searchin; one overload takes
        /// several operations, the other takes a single operation.
        /// </summary>
        IEnumerable<SecurePathLookup.Result> GetSecurePaths(string userid, IEnumerable<string> operations, bool wait = false);
        IEnumerable<SecurePathLookup.Result> GetSecurePaths(string userid, string operation, bool wait = false);
        string GetSecurityGroupId<T>(string entityid, Enum role) where T : IAuthorizableEntity;
        /// <summary>
        /// Grant and revoke come in matching pairs: by accessor id with tags, for a user, and for a
        /// user group, each with a reason string.
        /// </summary>
        void GrantOperation(Enum operation, string accessorid, string[] tags, string reason);
        void GrantOperationToUser<T>(string entityid, Enum[] operations, string userid, string reason) where T : IAuthorizableEntity;
        void GrantOperationToUserGroup<T>(string entityid, Enum[] operations, string groupid, string reason) where T : IAuthorizableEntity;
        bool IsAllowed(string userid, Enum operation, string entityid);
        bool IsInRole<T>(string userid, Enum role, string entityid) where T : IAuthorizableEntity;
        void RemoveUsersFromRoles(IAuthorizableEntity entity, string[] userids, Enum[] roles);
        void RevokeOperation(Enum operation, string accessorid, string[] tags, string reason);
        void RevokeOperationFromUser<T>(string entityid, Enum[] operations, string userid, string reason) where T : IAuthorizableEntity;
        void RevokeOperationFromUserGroup<T>(string entityid, Enum[] operations, string groupid, string reason) where T : IAuthorizableEntity;
        IEnumerable<string> SearchExplicitPermissions(string entityid, Enum operation);
    }
}

/*
 * Contract for entities that carry access rules. It exposes the RavenDB authorization-bundle
 * document authorization and allowed entries, per-operation permissions and scripts keyed by enum,
 * security groups and the entity's id.
 */
using Raven.Bundles.Authorization.Model;
using System;
using System.Collections.Generic;
namespace Velrania.Server.Core.Interfaces
{
    public interface IAuthorizableEntity
    {
        DocumentAuthorization AuthorizationMap { get; }
        AuthorizationEntry[] AuthorizationsAllowed { get; set; }
        Dictionary<Enum, string[]> ExplicitOperationScripts { get; }
        string Id { get; set; }
        IDictionary<Enum, OperationPermission[]> PermissionMap { get; }
        IDictionary<string, string> SecurityGroups { get; set; }
        string SystemPermissionsScript { get; }
    }
}

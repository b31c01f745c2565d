/*
 * Contract for recording and reading activity on entities. It adds activity entries of a given
 * type within a hub, adds, edits and deletes comments, and lists an entity's activities between
 * optional before and after times, capped at max.
 */
using System;
namespace Velrania.Server.Core.Interfaces
{
    public interface IActivityService
    {
        object AddActivity<T>(string execid, object entity, string type, string hubid);
        object AddComment<T>(string execid, object entity, string comment);
        object AddComment(string execid, object entity, string comment);
        object DeleteActivity(string execid, string id);
        object EditComment(string execid, string id, string comment);
        object GetActivities(string execid, string entityid, DateTime? before, DateTime? after, int max, bool wait = false);
    }
}

/*
 * Turns a granting entity and a role enum into RavenDB Authorization Bundle permission entries.
 * The public GetPermissionsFor loops over every value of the role enum and hands each one to the
 * private overload. That overload picks a branch first by target type, then by the runtime type of
 * the granting entity (Hub, Instance or DataConnection), and finally by role. Every grant is built
 * by Generate as an allow entry with a tag list. ReduceSet merges role-keyed sets in which the
 * same role appears more than once. No state is kept between calls.
 */
using Velrania.Server.Core.Data;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Raven.Bundles.Authorization.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.Core
{
    public static class Authorization
    {
        /// <summary>
        /// Returns one entry per value of TRoles, including roles that receive nothing, whose
        /// arrays are then empty. TEntity grants the roles and TTarget is the kind of document they
        /// apply to. For example, a Hub with Hub.Role and target Dashboard yields the three
        /// dashboard operations for Owner and empty arrays for Publisher and Member.
        /// </summary>
        public static IDictionary<Enum, OperationPermission[]> GetPermissionsFor<TEntity, TRoles, TTarget>(this TEntity entity)
            where TEntity : IAuthorizableEntity
            where TRoles : struct
            where TTarget : IAuthorizableEntity
        {
            IDictionary<Enum, OperationPermission[]> set = new Dictionary<Enum, OperationPermission[]>();

            // TRoles must be an enum, because Enum.GetValues throws ArgumentException otherwise;
            // the struct constraint alone does not ensure this. An enum with two names for one
            // value returns that value twice, and the second Add then throws on the existing key.
            foreach (var x in Enum.GetValues(typeof(TRoles)))
                set.Add(x as Enum, GetPermissionsFor<TEntity, TTarget>(entity, x as Enum).ToArray());

            return set;
        }

        /// <summary>
        /// Grants are added only in a matching branch, so any pair not listed, such as a
        /// DataConnection entity with a Hub target, returns an empty list. Roles are compared with
        /// Enum.Equals, which checks both enum type and value, so a role from a different enum
        /// never matches.
        /// </summary>
        static IList<OperationPermission> GetPermissionsFor<TEntity, TTarget>(TEntity entity, Enum role)
            where TEntity : IAuthorizableEntity
            where TTarget : IAuthorizableEntity
        {
            IList<OperationPermission> set = new List<OperationPermission>();
        
            // A hub grants its own dashboards under its id plus the group and dashboard prefixes.
            // A hub with Id 'hubs/1' yields the tags 'hubs/1/', 'dashboardgroup/' and
            // 'dashboard/'.
            if (typeof(TTarget) == typeof(Dashboard))
            {
                if (entity is Hub)
                {
                    Hub hub = (entity as Hub);

                    var tags = new string[]
                    {
                        hub.Id + "/",
                        "dashboardgroup/",
                        "dashboard/"
                    };

                    // Only Owner gets dashboard operations from a hub; Publisher and Member
                    // receive none in this branch.
                    if (role.Equals(Hub.Role.Owner))
                    {
                        set.Add(Generate(Dashboard.Operation.AccessDashboard, tags));
                        set.Add(Generate(Dashboard.Operation.UpdateDashboard, tags));
                        set.Add(Generate(Dashboard.Operation.DeleteDashboard, tags));
                    }
                }
                else if (entity is Instance)
                {
                    // The instance grant uses the generic 'hub/' prefix in place of a specific hub
                    // id, and only InstanceAdmin receives it.
                    var tags = new string[]
                    {
                        "hub/",
                        "dashboardgroup/",
                        "dashboard/"
                    };

                    if (role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(Dashboard.Operation.AccessDashboard, tags));
                        set.Add(Generate(Dashboard.Operation.UpdateDashboard, tags));
                        set.Add(Generate(Dashboard.Operation.DeleteDashboard, tags));
                    }
                }
            }
            else if (typeof(TTarget) == typeof(DashboardGroup))
            {
                if (entity is Hub)
                {
                    Hub hub = (entity as Hub);

                    // Group grants from a hub carry the hub's own tag and the 'dashboardgroup/'
                    // prefix.
                    var tags = new string[]
                    {
                        hub.Id + "/",
                        "dashboardgroup/"
                    };

                    // Publisher shares only PublishDashboard with Owner. For Owner the list holds
                    // PublishDashboard first, then the four Owner-only group operations.
                    if (role.Equals(Hub.Role.Owner) ||
                        role.Equals(Hub.Role.Publisher))
                    {
                        set.Add(Generate(DashboardGroup.Operation.PublishDashboard, tags));
                    }

                    if (role.Equals(Hub.Role.Owner))
                    {
                        set.Add(Generate(DashboardGroup.Operation.AccessDashboardGroup, tags));
                        set.Add(Generate(DashboardGroup.Operation.ReindexDashboards, tags));
                        set.Add(Generate(DashboardGroup.Operation.DeleteDashboardGroup, tags));
                        set.Add(Generate(DashboardGroup.Operation.UpdateDashboardGroup, tags));
                    }
                }
                else if (entity is Instance)
                {
                    var tags = new string[]
                    {
                        "hub/",
                        "dashboardgroup/"
                    };

                    // InstanceAdmin receives all five group operations under the generic prefixes.
                    if (role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(DashboardGroup.Operation.AccessDashboardGroup, tags));
                        set.Add(Generate(DashboardGroup.Operation.PublishDashboard, tags));
                        set.Add(Generate(DashboardGroup.Operation.ReindexDashboards, tags));
                        set.Add(Generate(DashboardGroup.Operation.UpdateDashboardGroup, tags));
                        set.Add(Generate(DashboardGroup.Operation.DeleteDashboardGroup, tags));
                    }
                }
            }
            else if (typeof(TTarget) == typeof(Hub))
            {
                if (entity is Hub)
                {
                    Hub hub = (entity as Hub);

                    // Hub grants are tagged with the hub's id alone.
                    var tags = new string[]
                    {
                        hub.Id + "/"
                    };

                    // All three hub roles may open the hub, and Publisher and Member get nothing
                    // beyond AccessHub.
                    if (role.Equals(Hub.Role.Owner) ||
                        role.Equals(Hub.Role.Publisher) ||
                        role.Equals(Hub.Role.Member))
                    {
                        set.Add(Generate(Hub.Operation.AccessHub, tags));
                    }

                    // Owner adds seven management operations, for eight in total with AccessHub.
                    if (role.Equals(Hub.Role.Owner))
                    {
                        set.Add(Generate(Hub.Operation.ManageMembers, tags));
                        set.Add(Generate(Hub.Operation.CrudDashboardGroup, tags));
                        set.Add(Generate(Hub.Operation.CrudDataSourceContainer, tags));
                        set.Add(Generate(Hub.Operation.CrudUserGroup, tags));
                        set.Add(Generate(Hub.Operation.ReindexDashboardGroups, tags));
                        set.Add(Generate(Hub.Operation.ReadActivity, tags));
                        set.Add(Generate(Hub.Operation.ManageActivity, tags));
                    }
                }
                else if (entity is Instance)
                {
                    var tags = new string[]
                    {
                        "hub/"
                    };

                    // InstanceAdmin gets the same eight operations as a hub owner, but under the
                    // generic 'hub/' tag.
                    if (role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(Hub.Operation.AccessHub, tags));
                        set.Add(Generate(Hub.Operation.ManageMembers, tags));
                        set.Add(Generate(Hub.Operation.CrudDashboardGroup, tags));
                        set.Add(Generate(Hub.Operation.CrudDataSourceContainer, tags));
                        set.Add(Generate(Hub.Operation.CrudUserGroup, tags));
                        set.Add(Generate(Hub.Operation.ReindexDashboardGroups, tags));
                        set.Add(Generate(Hub.Operation.ReadActivity, tags));
                        set.Add(Generate(Hub.Operation.ManageActivity, tags));
                    }
                }
            }
            else if (typeof(TTarget) == typeof(Instance))
            {
                // Instance operations can only be granted by an Instance, and they carry an empty
                // tag list.
                if (entity is Instance)
                {
                    var tags = new string[]
                    {
                    };

                    // Both instance roles get AccessInstance; only InstanceAdmin also gets
                    // CrudHub, CrudUser and ManageInstance.
                    if (role.Equals(Instance.Role.InstanceUser) ||
                        role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(Instance.Operation.AccessInstance, tags));
                    }

                    if (role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(Instance.Operation.CrudHub, tags));
                        set.Add(Generate(Instance.Operation.CrudUser, tags));
                        set.Add(Generate(Instance.Operation.ManageInstance, tags));
                    }
                }
            }
            else if (typeof(TTarget) == typeof(User))
            {
                // User grants come only from an Instance, under the 'user/' prefix. Any instance
                // role may access users, and only InstanceAdmin may update them.
                if (entity is Instance)
                {
                    var tags = new string[]
                    {
                        "user/"
                    };

                    if (role.Equals(Instance.Role.InstanceUser) ||
                        role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(User.Operation.AccessUser, tags));
                    }

                    if (role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(User.Operation.UpdateUser, tags));
                    }
                }
            }
            else if (typeof(TTarget) == typeof(UserGroup))
            {
                // From an Instance, only InstanceAdmin reaches user groups, with both access and
                // update.
                if (entity is Instance)
                {
                    var tags = new string[]
                    {
                        "usergroup/"
                    };

                    if (role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(UserGroup.Operation.AccessUserGroup, tags));
                        set.Add(Generate(UserGroup.Operation.UpdateUserGroup, tags));
                    }
                }
                else if (entity is Hub)
                {
                    Hub hub = (entity as Hub);

                    var tags = new string[]
                    {
                        hub.Id + "/",
                        "usergroup/"
                    };

                    // From a hub, Owner and Member may access user groups while Publisher gets
                    // nothing; only Owner may update.
                    if (role.Equals(Hub.Role.Owner) ||
                        role.Equals(Hub.Role.Member))
                    {
                        set.Add(Generate(UserGroup.Operation.AccessUserGroup, tags));
                    }

                    if (role.Equals(Hub.Role.Owner))
                    {
                        set.Add(Generate(UserGroup.Operation.UpdateUserGroup, tags));
                    }
                }
            }
            else if (typeof(TTarget) == typeof(DataContainer))
            {
                // Container grants from a hub follow the user group rule: Owner and Member may
                // access, only Owner may administer, and Publisher receives nothing.
                if (entity is Hub)
                {
                    Hub hub = (entity as Hub);

                    var tags = new string[]
                    {
                        hub.Id + "/",
                        "datacontainer/"
                    };

                    if (role.Equals(Hub.Role.Owner) ||
                        role.Equals(Hub.Role.Member))
                    {
                        set.Add(Generate(DataContainer.Operation.AccessContainer, tags));
                    }

                    if (role.Equals(Hub.Role.Owner))
                    {
                        set.Add(Generate(DataContainer.Operation.AdminContainer, tags));
                    }
                }

                // InstanceAdmin gets both container operations under the generic 'hub/' prefix.
                if (entity is Instance)
                {
                    var tags = new string[]
                    {
                        "hub/",
                        "datacontainer/"
                    };

                    if (role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(DataContainer.Operation.AdminContainer, tags));
                        set.Add(Generate(DataContainer.Operation.AccessContainer, tags));
                    }
                }
            }
            else if (typeof(TTarget) == typeof(DataConnection))
            {
                // A data connection grants roles on itself, tagged with its HubId and its own Id.
                // Connection 'dataconnections/4' in hub 'hubs/1' yields 'hubs/1/' and
                // 'dataconnections/4/'.
                if (entity is DataConnection)
                {
                    DataConnection connection = (entity as DataConnection);

                    var tags = new string[]
                    {
                        connection.HubId + "/",
                        connection.Id + "/"
                    };

                    // Viewer may only access the connection; Admin may access and modify it.
                    if (role.Equals(DataConnection.Role.Admin) ||
                        role.Equals(DataConnection.Role.Viewer))
                    {
                        set.Add(Generate(DataConnection.Operation.AccessDataConnection, tags));
                    }

                    if (role.Equals(DataConnection.Role.Admin))
                    {
                        set.Add(Generate(DataConnection.Operation.ModifyDataConnection, tags));
                    }
                }


                if (entity is Hub)
                {
                    Hub hub = (entity as Hub);

                    var tags = new string[]
                    {
                        hub.Id + "/",
                        "dataconnection/"
                    };

                    // Only a hub Owner gets both connection operations; Publisher and Member get
                    // none.
                    if (role.Equals(Hub.Role.Owner))
                    {
                        set.Add(Generate(DataConnection.Operation.AccessDataConnection, tags));
                        set.Add(Generate(DataConnection.Operation.ModifyDataConnection, tags));
                    }
                }

                if (entity is Instance)
                {
                    var tags = new string[]
                    {
                        "hub/",
                        "dataconnection/"
                    };

                    if (role.Equals(Instance.Role.InstanceAdmin))
                    {
                        set.Add(Generate(DataConnection.Operation.AccessDataConnection, tags));
                        set.Add(Generate(DataConnection.Operation.ModifyDataConnection, tags));
                    }
                }
            }


            // An empty list here becomes an empty array in the public overload, so every role
            // still gets a key.
            return set;
        }


        /// <summary>
        /// Builds one allow entry. The operation enum passes through ToAuthString, and ToList
        /// copies the tag array into a new list, so the entry does not share the caller's array.
        /// The priority defaults to 50, which every call in this class uses.
        /// </summary>
        static OperationPermission Generate(Enum operation, string[] tags, int priority = 50)
        {
            return new OperationPermission()
            {
                Allow = true,
                Operation = operation.ToAuthString(),
                Tags = tags.ToList(),
                Priority = priority
            };
        }


        /// <summary>
        /// This has been designed to work around a bug where there are two OperationPermission sets generated.
        /// When synchronizing the map, this would lead to a 'duplicate key exception'.
        /// </summary>
        /// <param name="perms"></param>
        /// <returns></returns>
        public static IDictionary<Enum, OperationPermission[]> ReduceSet(this IEnumerable<KeyValuePair<Enum,OperationPermission[]>> perms)
        {
            // Groups the pairs by role and concatenates their arrays in input order, so [Owner: A]
            // and [Owner: B, C] become Owner: A, B, C. Identical permissions are kept, not
            // removed. Each key ends up in exactly one group, so ToDictionary cannot meet a
            // duplicate key. A null array in any pair makes SelectMany throw.
            return
                perms
                .GroupBy(x => x.Key)
                .ToDictionary(x => x.Key, x => x.SelectMany(y => y.Value).ToArray());
        }
    }
}

/*
 * Supports performance counter setup in two ways: EnsureMonitoringAccess adds a Windows account to
 * the machine's built-in Performance Monitor Users group so it can read counters, and Register
 * adds one counter's description to an Autofac builder as IPerformanceCounterMetadata.
 * ModuleRegistration.RegisterPerformanceCounters calls Register once per attribute it finds.
 */
using Autofac;
using Velrania.Server.Core.Attributes;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Performance;
using System;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Web;

namespace Velrania.Server.Core.Util
{
    public class PerformanceCounterUtil
    {
        /// <summary>
        /// Adds AD or local user to local group 'Performance Monitor Users'
        /// </summary>
        /// <param name="username"></param>
        public static void EnsureMonitoringAccess(string username)
        {
            // The group is found by its well-known SID rather than by name, so the lookup does not
            // depend on the system's display language.
            SecurityIdentifier groupsid = new SecurityIdentifier(WellKnownSidType.BuiltinPerformanceMonitoringUsersSid, null);

            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            {
                Principal principal;
                // Names starting with IIS or NT AUTHORITY are translated to a SID and looked up as
                // local group principals, and Translate throws if the name is unknown; every other
                // name is looked up as a local user by name.
                if (username.StartsWith("IIS", StringComparison.OrdinalIgnoreCase) ||
                    username.StartsWith("NT AUTHORITY", StringComparison.OrdinalIgnoreCase))
                {
                    NTAccount account = new NTAccount(username);
                    IdentityReference sid = account.Translate(typeof(SecurityIdentifier));
                    principal = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, sid.Value);
                }
                else
                    principal = UserPrincipal.FindByIdentity(context, IdentityType.Name, username);

                if (principal == null)
                    throw new InvalidOperationException("Could not find principal for user " + username + " to grant him an access to Performance Counters");

                // Find Performance Monitoring Users via well known sid
                using (principal)
                using (GroupPrincipal group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, groupsid.Value))
                {
                    if (group == null)
                        throw new InvalidOperationException("Could not find principal for Performance Monitoring Users group");

                    try
                    {
                        // Members are added only when absent, so repeated calls leave the group
                        // unchanged; lacking rights to change the group surfaces as
                        // InvalidOperationException.
                        if (!group.Members.Contains(principal))
                        {
                            group.Members.Add(principal);
                            group.Save();
                        }
                    }
                    catch (UnauthorizedAccessException x)
                    {
                        throw new InvalidOperationException("Could not add user " + username + " Performance Monitoring Users group", x);
                    }
                }
            }
        }

        public static void Register(ContainerBuilder builder, string id, string name, string description, string categoryname, string categorydescription, PerformanceCounterType countertype)
        {
            // Each call adds a separate registration whose factory builds a new metadata object on
            // every resolve, using the arguments captured from this call.
            builder
                .Register<PerformanceCounterMetadata>(c =>
                {
                    return new PerformanceCounterMetadata()
                    {
                        CounterType = countertype,
                        Name = name,
                        Id = id,
                        Description = description,
                        CategoryName = categoryname,
                        CategoryDescription = categorydescription
                    };
                })
                .As<IPerformanceCounterMetadata>();
        }
    }
}

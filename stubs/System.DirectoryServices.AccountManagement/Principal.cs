// Stand-in for System.DirectoryServices.AccountManagement (principals and collections): no principal can be
// found here, since no context can be opened; lookups and writes answer as an unreachable store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
	public abstract class Principal : IDisposable
	{
		internal Principal()
		{
		}

		public SecurityIdentifier Sid { get; internal set; }

		public string SamAccountName { get; internal set; }

		public string UserPrincipalName { get; internal set; }

		public void Save()
		{
			// Save always throws PrincipalServerDownException in this stub, where the real Save
			// writes the principal to its store.
			throw PrincipalContext.Unreachable(ContextType.Domain, null);
		}

		public void Dispose()
		{
		}

		internal static Principal Find(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			// Any lookup with a context throws here, where the real FindByIdentity searches the
			// store and gives null when nothing matches.
			throw PrincipalContext.Unreachable(ContextType.Domain, null);
		}
	}

	public class AuthenticablePrincipal : Principal
	{
		internal AuthenticablePrincipal()
		{
		}

		public bool? Enabled { get; internal set; }
	}

	public class UserPrincipal : AuthenticablePrincipal
	{
		internal UserPrincipal()
		{
		}

		public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
		{
			return (UserPrincipal)Find(context, IdentityType.SamAccountName, identityValue);
		}

		public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			return (UserPrincipal)Find(context, identityType, identityValue);
		}

		public PrincipalSearchResult<Principal> GetAuthorizationGroups()
		{
			throw PrincipalContext.Unreachable(ContextType.Domain, null);
		}
	}

	public class GroupPrincipal : Principal
	{
		readonly PrincipalCollection members = new PrincipalCollection();

		internal GroupPrincipal()
		{
		}

		public PrincipalCollection Members
		{
			get { return members; }
		}

		public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			return (GroupPrincipal)Find(context, identityType, identityValue);
		}
	}

	public class PrincipalCollection : IEnumerable<Principal>
	{
		readonly List<Principal> items = new List<Principal>();

		internal PrincipalCollection()
		{
		}

		public void Add(Principal principal)
		{
			items.Add(principal);
		}

		public bool Contains(Principal principal)
		{
			return items.Contains(principal);
		}

		public IEnumerator<Principal> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
	{
		readonly List<T> items = new List<T>();

		internal PrincipalSearchResult()
		{
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Dispose()
		{
		}
	}
}

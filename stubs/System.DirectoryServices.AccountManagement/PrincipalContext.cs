// Stand-in for System.DirectoryServices.AccountManagement (PrincipalContext and its enums): there is no
// Active Directory or Windows account store here, so every context answers as a store that cannot be reached.
using System;

namespace System.DirectoryServices.AccountManagement
{
	public enum ContextType
	{
		Machine = 0,
		Domain = 1,
		ApplicationDirectory = 2
	}

	public enum IdentityType
	{
		SamAccountName = 0,
		Name = 1,
		UserPrincipalName = 2,
		DistinguishedName = 3,
		Sid = 4,
		Guid = 5
	}

	[Flags]
	public enum ContextOptions
	{
		Negotiate = 1,
		SimpleBind = 2,
		SecureSocketLayer = 4,
		Signing = 8,
		Sealing = 16,
		ServerBind = 32
	}

	public class PrincipalServerDownException : Exception
	{
		public PrincipalServerDownException(string message)
			: base(message)
		{
		}
	}

	public class PrincipalContext : IDisposable
	{
		public PrincipalContext(ContextType contextType)
			: this(contextType, null, null, null, null)
		{
		}

		public PrincipalContext(ContextType contextType, string name)
			: this(contextType, name, null, null, null)
		{
		}

		public PrincipalContext(ContextType contextType, string name, string userName, string password)
			: this(contextType, name, null, userName, password)
		{
		}

		public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
		{
			// Opening a context binds to the store, which fails here for every context type.
			throw Unreachable(contextType, name);
		}

		public bool ValidateCredentials(string userName, string password)
		{
			return ValidateCredentials(userName, password, ContextOptions.Negotiate);
		}

		public bool ValidateCredentials(string userName, string password, ContextOptions options)
		{
			throw Unreachable(ContextType.Domain, null);
		}

		public void Dispose()
		{
		}

		internal static PrincipalServerDownException Unreachable(ContextType contextType, string name)
		{
			return new PrincipalServerDownException(string.Format("The {0} account store{1} could not be contacted.",
				contextType.ToString().ToLowerInvariant(), string.IsNullOrEmpty(name) ? "" : " '" + name + "'"));
		}
	}
}

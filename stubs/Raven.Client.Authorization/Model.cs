// Stand-in for the model of RavenDB 2.5's Authorization bundle (Raven.Bundles.Authorization.Model):
// users and roles carry tag-based operation permissions, and a secured document carries a
// DocumentAuthorization (tags plus explicit permissions) in its metadata. The server plugin in
// stubs/Raven.Bundles.Authorization reads the same JSON shapes.
using System.Collections.Generic;
using Raven.Imports.Newtonsoft.Json;

namespace Raven.Bundles.Authorization.Model
{
	/// <summary>A user document: the ids of its role documents and its own permissions.</summary>
	public class AuthorizationUser
	{
		public List<string> Roles { get; set; }

		public List<OperationPermission> Permissions { get; set; }

		public AuthorizationUser()
		{
			Roles = new List<string>();
			Permissions = new List<OperationPermission>();
		}
	}

	/// <summary>A role document whose permissions apply to every user listing it in Roles.</summary>
	public class AuthorizationRole
	{
		public List<OperationPermission> Permissions { get; set; }

		public AuthorizationRole()
		{
			Permissions = new List<OperationPermission>();
		}
	}

	/// <summary>
	/// Allows (or denies) an operation on every document whose tags start with each of these tags;
	/// no tags means every document.
	/// </summary>
	public class OperationPermission
	{
		public string Operation { get; set; }

		public List<string> Tags { get; set; }

		public bool Allow { get; set; }

		public int Priority { get; set; }

		public string Note { get; set; }

		public OperationPermission()
		{
			Tags = new List<string>();
		}
	}

	/// <summary>An explicit permission on one document for a user or a role.</summary>
	public class DocumentPermission
	{
		public string Operation { get; set; }

		public string User { get; set; }

		public string Role { get; set; }

		public bool Allow { get; set; }

		public int Priority { get; set; }

		public string Note { get; set; }

		/// <summary>Readable summary of what the entry allows or denies, and to whom.</summary>
		[JsonIgnore]
		public string Explain
		{
			get
			{
				return string.Format("{0} {1} for {2}", Allow ? "Allow" : "Deny", Operation,
					User != null ? "user " + User : Role != null ? "role " + Role : "no user or role");
			}
		}
	}

	/// <summary>The authorization stored under the Raven-Document-Authorization metadata key.</summary>
	public class DocumentAuthorization
	{
		public List<string> Tags { get; set; }

		public List<DocumentPermission> Permissions { get; set; }

		public DocumentAuthorization()
		{
			Tags = new List<string>();
			Permissions = new List<DocumentPermission>();
		}
	}
}

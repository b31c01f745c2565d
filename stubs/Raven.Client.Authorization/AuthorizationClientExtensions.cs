// Stand-in for the client calls of RavenDB 2.5's Authorization bundle (Raven.Client.Authorization):
// reading and writing a document's authorization metadata through the session, and asking the
// server whether a user may perform an operation on a document. The server plugin in
// stubs/Raven.Bundles.Authorization answers that question from the headers named below.
using System;
using Raven.Abstractions.Extensions;
using Raven.Bundles.Authorization.Model;
using Raven.Client.Connection;
using Raven.Client.Document;
using Raven.Client.Exceptions;
using Raven.Json.Linq;

namespace Raven.Client.Authorization
{
	public static class AuthorizationClientExtensions
	{
		/// <summary>Metadata key holding a document's DocumentAuthorization.</summary>
		const string AuthorizationMetadataKey = "Raven-Document-Authorization";

		/// <summary>Request headers naming the user and operation a read or write is made for.</summary>
		const string UserHeader = "Raven-Authorization-User";
		const string OperationHeader = "Raven-Authorization-Operation";

		/// <summary>The entity's authorization, or null when its document is not secured.</summary>
		public static DocumentAuthorization GetAuthorizationFor(this IDocumentSession session, object entity)
		{
			var auth = GetMetadata(session, entity)[AuthorizationMetadataKey] as RavenJObject;
			return auth == null ? null : auth.JsonDeserialization<DocumentAuthorization>();
		}

		/// <summary>Replaces the entity's authorization; written on the next SaveChanges.</summary>
		public static void SetAuthorizationFor(this IDocumentSession session, object entity, DocumentAuthorization authorization)
		{
			GetMetadata(session, entity)[AuthorizationMetadataKey] = RavenJObject.FromObject(authorization);
		}

		/// <summary>
		/// Asks the server whether the user may perform the operation on the document: the document
		/// is read on the user's behalf, and the server refuses the read when the user is not allowed.
		/// A document that does not exist gives false.
		/// </summary>
		public static bool IsOperationAllowedOnDocument(this ISyncAdvancedSessionOperation advanced, string userId, string operation, string documentId)
		{
			var commands = GetCommands(advanced);
			var headers = commands.OperationsHeaders;
			headers[UserHeader] = userId ?? "";
			headers[OperationHeader] = operation;
			try
			{
				var metadata = commands.Head(documentId);
				return metadata != null && metadata.Metadata["Raven-Read-Veto"] == null;
			}
			catch (ReadVetoException)
			{
				return false;
			}
			finally
			{
				headers.Remove(UserHeader);
				headers.Remove(OperationHeader);
			}
		}

		static IDatabaseCommands GetCommands(ISyncAdvancedSessionOperation advanced)
		{
			var session = advanced as DocumentSession;
			return session != null ? session.DatabaseCommands : advanced.DocumentStore.DatabaseCommands;
		}

		/// <summary>
		/// The metadata the session tracks for the entity. An entity this session has not loaded is
		/// loaded by its id first, so the document's other metadata is kept when it is saved.
		/// </summary>
		static RavenJObject GetMetadata(IDocumentSession session, object entity)
		{
			if (session.Advanced.GetDocumentId(entity) == null)
			{
				var identity = session.Advanced.DocumentStore.Conventions.GetIdentityProperty(entity.GetType());
				var id = identity == null ? null : identity.GetValue(entity, null) as string;
				var loaded = id == null ? null : session.Load<object>(id);
				if (loaded == null)
					throw new InvalidOperationException("No stored document for " + entity.GetType().Name + " " + id);
				entity = loaded;
			}
			return session.Advanced.GetMetadataFor(entity);
		}
	}
}

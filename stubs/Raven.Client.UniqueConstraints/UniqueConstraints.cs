// Stand-in for the client side of RavenDB 2.5's UniqueConstraints bundle
// (Raven.Client.UniqueConstraints). Properties marked [UniqueConstraint] are listed by the store
// listener in the metadata entry Ensure-Unique-Constraints as {Name, CaseInsensitive}; the server
// plugin (stubs/Raven.Bundles.UniqueConstraints) refuses a second document with the same value and
// keeps one constraint document per value, keyed as ConstraintKey builds it, holding the owner's
// id in RelatedId. LoadByUniqueConstraint reads that document and loads the owner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Raven.Client.Document;
using Raven.Client.Listeners;
using Raven.Json.Linq;

namespace Raven.Client.UniqueConstraints
{
	[AttributeUsage(AttributeTargets.Property)]
	public class UniqueConstraintAttribute : Attribute
	{
		/// <summary>Values that differ only in case count as the same value.</summary>
		public bool CaseInsensitive { get; set; }
	}

	/// <summary>One entry of the Ensure-Unique-Constraints metadata.</summary>
	public class ConstraintConfig
	{
		public string Name { get; set; }

		public bool CaseInsensitive { get; set; }
	}

	public class UniqueConstraintsStoreListener : IDocumentStoreListener
	{
		const string MetadataKey = "Ensure-Unique-Constraints";

		public bool BeforeStore(string key, object entityInstance, RavenJObject metadata, RavenJObject original)
		{
			var constraints = UniqueConstraintExtensions.ConstrainedProperties(entityInstance.GetType())
				.Select(x => new ConstraintConfig { Name = x.Key.Name, CaseInsensitive = x.Value.CaseInsensitive })
				.ToArray();
			if (constraints.Length > 0)
				metadata[MetadataKey] = RavenJToken.FromObject(constraints);
			return false;
		}

		public void AfterStore(string key, object entityInstance, RavenJObject metadata)
		{
		}
	}

	public class UniqueConstraintCheckResult<T>
	{
		/// <summary>The stored documents that already hold one of the entity's constrained values.</summary>
		public T[] LoadedDocuments { get; internal set; }
	}

	public static class UniqueConstraintExtensions
	{
		/// <summary>The document holding this value of the constrained property, or null.</summary>
		public static T LoadByUniqueConstraint<T>(this IDocumentSession session, Expression<Func<T, object>> keySelector, object value)
		{
			var body = keySelector.Body is UnaryExpression ? ((UnaryExpression)keySelector.Body).Operand : keySelector.Body;
			var property = (PropertyInfo)((MemberExpression)body).Member;
			return Load<T>(session, typeof(T), property, value);
		}

		/// <summary>Looks up every constrained value of the entity.</summary>
		public static UniqueConstraintCheckResult<T> CheckForUniqueConstraints<T>(this IDocumentSession session, T entity)
		{
			var found = ConstrainedProperties(entity.GetType())
				.Select(x => Load<T>(session, entity.GetType(), x.Key, x.Key.GetValue(entity, null)))
				.Where(x => x != null)
				.Distinct()
				.ToArray();
			return new UniqueConstraintCheckResult<T> { LoadedDocuments = found };
		}

		internal static IEnumerable<KeyValuePair<PropertyInfo, UniqueConstraintAttribute>> ConstrainedProperties(Type type)
		{
			return type.GetProperties()
				.Select(x => new KeyValuePair<PropertyInfo, UniqueConstraintAttribute>(x, x.GetCustomAttribute<UniqueConstraintAttribute>(true)))
				.Where(x => x.Value != null);
		}

		static T Load<T>(IDocumentSession session, Type type, PropertyInfo property, object value)
		{
			if (value == null)
				return default(T);
			var attribute = property.GetCustomAttribute<UniqueConstraintAttribute>(true);
			var key = ConstraintKey(session.Advanced.DocumentStore.Conventions.GetTypeTagName(type), property.Name,
				value.ToString(), attribute != null && attribute.CaseInsensitive);
			var documentSession = session as DocumentSession;
			var commands = documentSession != null ? documentSession.DatabaseCommands : session.Advanced.DocumentStore.DatabaseCommands;
			var constraint = commands.Get(key);
			var owner = constraint == null ? null : constraint.DataAsJson.Value<string>("RelatedId");
			return owner == null ? default(T) : session.Load<T>(owner);
		}

		/// <summary>
		/// Key of the constraint document for a value; the server plugin builds the same key from the
		/// document's Raven-Entity-Name metadata. Document keys ignore case, so the value goes in as
		/// the hex SHA-1 of its UTF-8 bytes (lower-cased first for a case-insensitive constraint).
		/// </summary>
		static string ConstraintKey(string entityName, string propertyName, string value, bool caseInsensitive)
		{
			using (var sha1 = SHA1.Create())
			{
				var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(caseInsensitive ? value.ToLowerInvariant() : value));
				return "UniqueConstraints/" + (entityName ?? "").ToLowerInvariant() + "/" + propertyName.ToLowerInvariant() + "/"
					+ string.Concat(hash.Select(x => x.ToString("x2")));
			}
		}
	}
}

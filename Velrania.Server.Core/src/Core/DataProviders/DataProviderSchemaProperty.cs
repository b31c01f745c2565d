/*
 * Serializable rules for one provider property as read from the schema XML: its default value,
 * type, read-only, optional and masking flags, and the value constraints that the validator
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class DataProviderSchemaProperty
	{
		public string Name { get; set; }
		public IEnumerable<string> Aliases { get; set; }
		public string Value { get; set; }
		public string Type { get; set; }
		public bool ReadOnly { get; set; }
		public bool Optional { get; set; }
		public bool Masked { get; set; }
		public bool MaskedForNonOwner { get; set; }
		public bool AllowPathTraversal { get; set; }
		public string StartsWith { get; set; }
		public string Pattern { get; set; }
		public IEnumerable<string> Options { get; set; }

		public bool NameOrAliasEquals(string name)
		{
			// Aliases must not be null here; the serializer always assigns a list, which may be
			// empty.
			return string.Equals(Name, name, StringComparison.OrdinalIgnoreCase) ||
				   Aliases.Any(alias => string.Equals(alias, name, StringComparison.OrdinalIgnoreCase));
		}
	}
}

/*
 * Checks a provider's properties against its schema and then confirms that they form a usable
 * connection string, reporting every failure as DataProviderSchemaValidationException. Each
 * property must be named in the schema, then it goes through type, option, prefix, pattern and
 * path traversal checks in that order. After that the schema builds a connection string from the
 * properties and parses it back. The first failure stops validation.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Velrania.Server.Core.Exceptions;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.DataProviders
{
	internal class DataProviderSchemaValidator : IDataProviderSchemaValidator
	{
		/// <summary>
		/// Every property is checked before the connection string is built, so an unknown or badly
		/// typed property is reported ahead of any builder error.
		/// </summary>
		public void Validate(DataProviderSchema schema, DataProvider provider)
		{
			// examine each property as it relates to the schema
			foreach (DataProviderProperty property in provider.Properties)
			{
				this.ValidateProperty(schema, property);
			}

			// determine if the provider can successfully parse the constructed connection string
			this.ValidateConnectionString(schema, provider);
		}

		private void ValidateConnectionString(DataProviderSchema schema, DataProvider provider)
		{
			string connectionString;
			try
			{
				// The base schema throws NotSupportedException here, which surfaces as a build
				// failure; the generic helper instead returns null when the builder rejects a
				// value.
				connectionString = schema.BuildConnectionString(provider);
			}
			catch (Exception ex)
			{
				throw new DataProviderSchemaValidationException("Failed to build connection string", ex);
			}

			try
			{
				// A null string from a failed build reaches here, and the generic parser then
				// throws ArgumentNullException, which is reported as a parse failure.
				DataProvider parsedProvider = schema.ParseConnectionString(connectionString);
				if (parsedProvider == null)
				{
					throw new DataProviderSchemaValidationException("Failed to parse constructed connection string");
				}
			}
			catch (DataProviderSchemaValidationException vex)
			{
				// Keeps validation exceptions from being wrapped a second time by the general
				// handler below.
				throw vex;
			}
			catch (Exception ex)
			{
				throw new DataProviderSchemaValidationException("Failed to parse constructed connection string", ex);
			}
		}

		private void ValidateProperty(DataProviderSchema schema, DataProviderProperty property)
		{
			// Lookup compares Name only, ignoring case, and does not consult aliases, so a
			// property spelled with an alias is reported as not found.
			DataProviderSchemaProperty schemaProperty = schema.Properties.FirstOrDefault(sp => string.Equals(sp.Name, property.Name, StringComparison.OrdinalIgnoreCase));
			if (schemaProperty == null)
			{
                throw new DataProviderSchemaValidationException(string.Format("Schema validation failed for property '{0}': not found in schema", property.Name));
			}

			// Properties with a null value pass every one of the checks below.
			this.ValidatePropertyValueType(schemaProperty, property);
			this.ValidatePropertyValueInOptions(schemaProperty, property);
			this.ValidatePropertyValueStartsWith(schemaProperty, property);
			this.ValidatePropertyValueForPattern(schemaProperty, property);
			this.ValidatePropertyValueForPathTraversal(schemaProperty, property);
		}

		private void ValidatePropertyValueType(DataProviderSchemaProperty schemaProperty, DataProviderProperty property)
		{
			if (property.Value != null)
			{
				// A missing type is treated as STRING.
				switch ((schemaProperty.Type ?? "STRING").ToUpper())
				{
					case "STRING": break;
					case "NUMBER":
						{
							double value;
							// Parsing follows the current culture, so "30" and "1.5" pass, while
							// "abc" fails.
							if (!double.TryParse(property.Value, out value))
							{
                                throw new DataProviderSchemaValidationException(string.Format("Type validation failed for property '{0}': value not a number", property.Name));
							}
							break;
						}

					case "BOOLEAN":
						{
							bool value;
							// Accepts "true" or "False" but not "1" or "yes".
							if (!bool.TryParse(property.Value, out value))
							{
                                throw new DataProviderSchemaValidationException(string.Format("Type validation failed for property '{0}': value not a boolean", property.Name));
							}
							break;
						}
					// A type the schema names but this switch does not know fails for every
					// non-null value.
					default:
                        {
                            throw new DataProviderSchemaValidationException(string.Format("Type validation failed for property '{0}': unrecognized type", property.Name));
                        }
				}
			}
		}

		private void ValidatePropertyValueInOptions(DataProviderSchemaProperty schemaProperty, DataProviderProperty property)
		{
			// An empty or absent option list means any value is allowed; otherwise the value must
			// equal one option, ignoring case, so "sspi" matches the option "SSPI".
			if (property.Value != null && schemaProperty.Options != null && schemaProperty.Options.Count() > 0)
			{
				foreach (string option in schemaProperty.Options)
				{
					if (string.Equals(property.Value, option, StringComparison.OrdinalIgnoreCase))
					{
						return;
					}
				}

				throw new DataProviderSchemaValidationException(string.Format("Range validation failed for property '{0}': value not in list of options", property.Name));
			}
		}

		private void ValidatePropertyValueStartsWith(DataProviderSchemaProperty schemaProperty, DataProviderProperty property)
		{
			if (!string.IsNullOrEmpty(schemaProperty.StartsWith) && property.Value != null)
			{
				// Both sides are upper-cased, so a StartsWith of "tcp:" accepts "TCP:server".
				if (!property.Value.ToUpper().StartsWith(schemaProperty.StartsWith.ToUpper()))
				{
					throw new DataProviderSchemaValidationException(string.Format("Format validation failed for property '{0}': value does not start with correct pattern", property.Name));
				}
			}
		}

		private void ValidatePropertyValueForPattern(DataProviderSchemaProperty schemaProperty, DataProviderProperty property)
		{
			if (property.Value != null && !string.IsNullOrEmpty(schemaProperty.Pattern))
			{
				// The pattern is not anchored, so "\d+" accepts "a1"; a schema that needs a full
				// match must include ^ and $ itself.
				if (!Regex.IsMatch(property.Value, schemaProperty.Pattern))
				{
					throw new DataProviderSchemaValidationException(string.Format("Format validation failed for property '{0}': value does not match correct pattern", property.Name));
				}
			}
		}

		private void ValidatePropertyValueForPathTraversal(DataProviderSchemaProperty schemaProperty, DataProviderProperty property)
		{
			// Runs only for string-typed properties, and only when the schema has not set
			// AllowPathTraversal.
			if (property.Value != null && 
				!schemaProperty.AllowPathTraversal && 
				string.Equals(schemaProperty.Type ?? "STRING", "STRING", StringComparison.OrdinalIgnoreCase))
			{
				// Matches two dots followed by a backslash or a forward slash, so "..\data" and
				// "../x" are rejected, while a trailing "C:\data\.." is not.
				if (Regex.IsMatch(property.Value, @"\.{2}[\\//]"))
				{
					throw new DataProviderSchemaValidationException(string.Format("Format validation failed for property '{0}': path traversal detected", property.Name));
				}
			}
		}
	}
}

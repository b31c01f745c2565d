/*
 * Reads a data provider schema from an XML stream, optionally validating the document against an
 * XSD set first. Deserialize reads the root's id and enabled flag and returns a minimal base
 * schema for a disabled provider. For an enabled provider it asks the injected factory for the
 * subclass that matches the type element, then fills in the name and the property rules.
 * DeserializeProperties builds one rule object per property element and uses
 * DeserializePropertyStringCollection for the alias and option lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Schema;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.DataProviders
{
	internal class DataProviderSchemaSerializer : IDataProviderSchemaSerializer
	{
		/// <summary>
		/// Chooses the schema subclass for each type code read from the XML.
		/// </summary>
		private IDataProviderSchemaFactory _factory;

		public DataProviderSchemaSerializer(IDataProviderSchemaFactory factory)
		{
			_factory = factory;
		}

		public DataProviderSchema Deserialize(Stream stream, XmlSchemaSet xmlSchemaSet)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			XDocument doc = XDocument.Load(stream);
			if (xmlSchemaSet != null)
			{
				// Only errors stop the load, and the first error is rethrown directly; warnings
				// are ignored.
				doc.Validate(xmlSchemaSet, (o, a) => { if (a.Severity == XmlSeverityType.Error) { throw a.Exception; } } );
			}

			XElement dataProviderSchemaElement = doc.Element("dataproviderschema");
			XElement idElement = dataProviderSchemaElement.Element("id");
			// An id made only of whitespace counts as empty and is rejected.
			if (string.IsNullOrWhiteSpace(idElement.Value))
			{
				throw new Exception("dataproviderschema id is empty");
			}

            XElement enabledElement = dataProviderSchemaElement.Element("enabled");
            bool enabled = false;
            // Only "true" in any letter case enables the provider; "1", "yes" or unparsable text
            // leaves it disabled rather than throwing.
            bool.TryParse(enabledElement.Value, out enabled);
            if (!enabled)
            {
				// bare minimum deserialization for disabled providers
                DataProviderSchema disabledSchema = _factory.CreateDataProviderSchema(null);
                disabledSchema.Id = idElement.Value;
                disabledSchema.Enabled = enabled;

                return disabledSchema;
            }

			XElement typeElement = dataProviderSchemaElement.Element("type");
			if (string.IsNullOrWhiteSpace(typeElement.Value))
			{
				throw new Exception("dataproviderschema type is empty");
			}

			XElement nameElement = dataProviderSchemaElement.Element("name");
			if (string.IsNullOrWhiteSpace(nameElement.Value))
			{
				throw new Exception("dataproviderschema name is empty");
			}
			
			// The factory matches the type ignoring case, while Type stores the text exactly as
			// written.
			DataProviderSchema schema = _factory.CreateDataProviderSchema(typeElement.Value);
			schema.Id = idElement.Value;
			schema.Type = typeElement.Value;
			schema.Name = nameElement.Value;
            schema.Enabled = enabled;

			XElement propertiesElement = dataProviderSchemaElement.Element("properties");
			// A missing properties element gives an empty list, not null.
			schema.Properties = DeserializeProperties(propertiesElement);

			return schema;
		}

		private IEnumerable<DataProviderSchemaProperty> DeserializeProperties(XElement propertiesElement)
		{
			// Property elements are kept in document order.
			List<DataProviderSchemaProperty> propertiesList = new List<DataProviderSchemaProperty>();

			if (propertiesElement != null)
			{
				IEnumerable<XElement> propertyElements = propertiesElement.Elements("property");
				foreach (XElement propertyElement in propertyElements)
				{
					XElement nameElement = propertyElement.Element("name");
					// Whitespace-only names are rejected, as they are for the schema id.
					if (string.IsNullOrWhiteSpace(nameElement.Value))
					{
						throw new Exception("property name is empty");
					}

					DataProviderSchemaProperty schemaProperty = new DataProviderSchemaProperty();
					schemaProperty.Name = nameElement.Value;
					// Aliases and Options are always lists, possibly empty, never null, which the
					// alias and option matching elsewhere depends on.
					schemaProperty.Aliases = DeserializePropertyStringCollection(propertyElement.Element("aliases"), "alias");

					XElement valueElement = propertyElement.Element("value");
					if (valueElement != null)
					{
						schemaProperty.Value = valueElement.Value;
					}

					XElement typeElement = propertyElement.Element("type");
					if (typeElement != null)
					{
						schemaProperty.Type = typeElement.Value;
					}

					XElement readonlyElement = propertyElement.Element("readonly");
					if (readonlyElement != null)
					{
						// Unlike the enabled flag, bool.Parse throws FormatException on text other
						// than "true" or "false", so a malformed flag aborts the whole load.
						schemaProperty.ReadOnly = bool.Parse(readonlyElement.Value);
					}

					XElement optionalElement = propertyElement.Element("optional");
					if (optionalElement != null)
					{
						schemaProperty.Optional = bool.Parse(optionalElement.Value);
					}

					XElement maskedElement = propertyElement.Element("masked");
					if (maskedElement != null)
					{
						schemaProperty.Masked = bool.Parse(maskedElement.Value);
					}

					XElement maskedForNonOwnerElement = propertyElement.Element("maskedForNonOwner");
					if (maskedForNonOwnerElement != null)
					{
						schemaProperty.MaskedForNonOwner = bool.Parse(maskedForNonOwnerElement.Value);
					}

					XElement allowPathTraversalElement = propertyElement.Element("allowPathTraversal");
					if (allowPathTraversalElement != null)
					{
						schemaProperty.AllowPathTraversal = bool.Parse(allowPathTraversalElement.Value);
					}

					XElement startsWithElement = propertyElement.Element("startsWith");
					if (startsWithElement != null)
					{
						schemaProperty.StartsWith = startsWithElement.Value;
					}
					
					XElement patternElement = propertyElement.Element("pattern");
					if (patternElement != null)
					{
						schemaProperty.Pattern = patternElement.Value;
					}

					schemaProperty.Options = DeserializePropertyStringCollection(propertyElement.Element("options"), "option");

					propertiesList.Add(schemaProperty);
				}
			}

			return propertiesList;
		}

		/// <summary>
		/// Collects the text of each direct child with the given name; a missing container gives an
		/// empty list.
		/// </summary>
		private IEnumerable<string> DeserializePropertyStringCollection(XElement elementCollection, string elementName)
		{
			List<string> stringList = new List<string>();

			if (elementCollection != null)
			{
				IEnumerable<XElement> elements = elementCollection.Elements(elementName);
				foreach (var element in elements)
				{
					stringList.Add(element.Value);
				}
			}

			return stringList;
		}
	}
}

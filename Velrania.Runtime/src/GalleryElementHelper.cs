/*
 * Writes a gallery element to XML and rebuilds one from XML. Writing records the element's name
 * and assembly-qualified type under a GalleryElement node, followed by one SchemaItem child for
 * each schema item that has an input. Reading creates the type by reflection and passes in the
 * data provider. The element then reads its own properties before the schema items are matched by
 * id and any items not listed are blanked. The instance helpers write single values as child
 * elements or attributes, and read them back by trying a child element first and then an attribute
 * of the same name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Runtime
{
	public class GalleryElementHelper
	{
		private UserControl element;
		private DashboardElementSchema schema;

		public GalleryElementHelper(IGalleryElement element)
		{
			// The cast yields null when the IGalleryElement passed in is not a UserControl.
			this.element = element as UserControl;
		}

		public void ProcessSchemaItemChange(DashboardElementSchemaItem schemaItem, Object newValue)
		{
		}
		
		public DashboardElementSchema Schema
		{
			get
			{
				// The schema is created on first access and then reused.
				if (schema == null)
				{
					schema = new GalleryElementSchema();
				}

				// Owner is reassigned on every get, so the returned schema always points at this
				// helper's element.
				schema.Owner = element;
				return schema;
			}
		}
		
		public XmlElement Serialize(XmlElement parentNode)
		{
			XmlElement elementNode = parentNode.OwnerDocument.CreateElement("GalleryElement");
			parentNode.AppendChild(elementNode);

			elementNode.SetAttribute("Name", element.Name);
			elementNode.SetAttribute("Type", element.GetType().AssemblyQualifiedName);

			// Serialize schema
			XmlElement schemaItemNode;

			foreach (DashboardElementSchemaItem schemaItem in this.Schema.Items)
			{
				// Only mapped items are written; Deserialize later blanks any item missing from
				// the XML, so an unmapped item stays unmapped after a round trip.
				if (!String.IsNullOrEmpty(schemaItem.Input))
				{
					schemaItemNode = parentNode.OwnerDocument.CreateElement("SchemaItem");
					schemaItemNode.SetAttribute("Id", schemaItem.Id);
					schemaItemNode.SetAttribute("Input", schemaItem.Input);
					schemaItemNode.SetAttribute("AggregationRule", schemaItem.AggregationRule.ToString());
						
					// Filter names are joined with commas and the trailing comma is trimmed, e.g.
					// filters A and B give "A,B,", which becomes "A,B"; no filters gives an empty
					// attribute.
					string filters = "";
					foreach (string filterName in schemaItem.AppliedFilterNames)
					{
						filters += filterName + ",";
					}

					filters = filters.TrimEnd(',');
					schemaItemNode.SetAttribute("Filters", filters);
						
					elementNode.AppendChild(schemaItemNode);
				}
			}

			return elementNode;
		}
		
		public static IGalleryElement Deserialize(XmlElement elementNode, DashboardDataProvider dataProvider)
		{
			// The shorter overloads default isCopy to false and deserializeSchema to true unless
			// given.
			return Deserialize(elementNode, dataProvider, false, true);
		}

		public static IGalleryElement Deserialize(XmlElement elementNode, bool deserializeSchema, DashboardDataProvider dataProvider)
		{
			return Deserialize(elementNode, dataProvider, false, deserializeSchema);
		}

		public static IGalleryElement Deserialize(XmlElement elementNode, DashboardDataProvider dataProvider, bool isCopy)
		{
			return Deserialize(elementNode, dataProvider, isCopy, true);
		}

		public static IGalleryElement Deserialize(XmlElement elementNode, DashboardDataProvider dataProvider, bool isCopy, bool deserializeSchema)
		{
			// A node with any other local name produces null.
			if (elementNode.LocalName == "GalleryElement")
			{
				string elementTypeString = elementNode.GetAttribute("Type");
				Type elementType = Type.GetType(elementTypeString);
				if (elementType == null || !typeof(IGalleryElement).IsAssignableFrom(elementType))
				{
					return null;
				}
				IGalleryElement element = Activator.CreateInstance(elementType) as IGalleryElement;

				element.IsDeserialized = true;

				// Set a name and data provider
				FrameworkElement asElement = element as FrameworkElement;

				// For a copy the stored Name is not applied, so the new instance keeps its default
				// name.
				if (!isCopy)
				{
					asElement.Name = elementNode.GetAttribute("Name");
				}

				// DeserializeSchema and DataProvider are assigned before DeserializeProperties
				// runs, so both are already set while the element reads its properties.
				element.DeserializeSchema = deserializeSchema;
				element.DataProvider = dataProvider;

				element.DeserializeProperties(elementNode);

				// Deserialize schema item mapping
				if (deserializeSchema)
				{
					// GetElementsByTagName matches SchemaItem nodes at any depth below
					// elementNode, not only direct children.
					XmlNodeList schemaItemNodes = elementNode.GetElementsByTagName("SchemaItem");
					List<DashboardElementSchemaItem> deserializedSchemaItems = new List<DashboardElementSchemaItem>();

					foreach (XmlElement schemaItemNode in schemaItemNodes)
					{
						String id = schemaItemNode.GetAttribute("Id");
						String input = schemaItemNode.GetAttribute("Input");
						String aggregationRuleStr = schemaItemNode.GetAttribute("AggregationRule");

						if (!String.IsNullOrEmpty(id) && !String.IsNullOrEmpty(input))
						{
							// The schema lookup may return null; that null still goes into the
							// list, but only a found item is updated.
							DashboardElementSchemaItem schemaItem = element.Schema[id];
							deserializedSchemaItems.Add(schemaItem);

							if (schemaItem != null)
							{
								// Elements do not serialize data provider since it is shared. The data provider will serialize according to its own rules.
								schemaItem.Input = input;

								String filters = schemaItemNode.GetAttribute("Filters");
								AggregationKind aggregationRule;
								// Parsing is case-sensitive; a missing or unknown rule leaves the
								// item's current aggregation rule unchanged.
								if (Enum.TryParse(aggregationRuleStr, false, out aggregationRule))
								{
									schemaItem.AggregationRule = aggregationRule;
								}
								
								// Each comma-separated name is added; an empty Filters attribute
								// instead clears the item's applied filters.
								if (!String.IsNullOrEmpty(filters))
								{
									foreach (string filterName in filters.Split(','))
									{
										schemaItem.AddAppliedFilterName(filterName);
									}
								}
								else
								{
									schemaItem.ClearAppliedFilterNames();
								}
							}
						}
					}

					// Clear the schema items that were not listed in this XML node.
					foreach (DashboardElementSchemaItem schemaItem in element.Schema.Items)
					{
						// Example: if the schema has items X and Y and the XML lists only X, then
						// Y's Input is set to the empty string.
						if (!deserializedSchemaItems.Contains(schemaItem))
						{
							schemaItem.Input = "";
						}
					}
				}
				return element;
			}

			return null;
		}

		public void SerializeAsElement(XmlElement parentNode, string tagName, object value)
		{
			// A null value is passed on as a null string; any other value is stored as its
			// ToString() text.
			SerializeAsElement(parentNode, tagName, value != null ? value.ToString() : null);
		}

		public void SerializeAsElement(XmlElement parentNode, string tagName, string value)
		{
			XmlElement subNode = parentNode.OwnerDocument.CreateElement(tagName);
			subNode.AppendChild(parentNode.OwnerDocument.CreateTextNode(value));
			parentNode.AppendChild(subNode);
		}

		public void SerializeAsAttribute(XmlElement parentNode, string tagName, object value)
		{
			SerializeAsAttribute(parentNode, tagName, value != null ? value.ToString() : null);
		}

		public void SerializeAsAttribute(XmlElement parentNode, string tagName, string value)
		{
			parentNode.SetAttribute(tagName, value);
		}
		
		public string DeserializeAsString(XmlNode node)
		{
			// Returns the empty string when the node is missing or its NodeValue() result is null.
			if (node == null || node.NodeValue() == null)
			{
				return string.Empty;
			}
			return node.NodeValue().ToString();
		}

		public string DeserializeAsString(XmlElement parentNode, string tagName)
		{
			if (parentNode == null)
			{
				return string.Empty;
			}
			
			// Takes the text of the first matching descendant element; if no such element exists,
			// falls back to an attribute of the same name, and a missing attribute also yields the
			// empty string.
			XmlNodeList valueNodes = parentNode.GetElementsByTagName(tagName);
			if (valueNodes.Count > 0)
			{
				return DeserializeAsString(valueNodes[0].FirstChild);
			}
			else
			{
				return parentNode.GetAttribute(tagName) ?? string.Empty;
			}
		}
		
		public static Object Instantiate(string fullTypeName)
		{
			// fullTypeName must resolve through Type.GetType, so types outside the calling or core
			// assembly need an assembly-qualified name.
			Type type = Type.GetType(fullTypeName);
			return Activator.CreateInstance(type);
		}
	}
}

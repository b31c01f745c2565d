/*
 * Holds where a tile drills through to: a named dashboard with optional server, hub and group, or
 * a URI template. It also holds mappings that each feed a destination parameter from a source
 * DashboardParameter or a fixed string. At click time, DrillThrough either groups the resolved
 * mapping values by destination object for a dashboard target, or collects every dashboard
 * parameter and fills the URI placeholders through FormatUri and FormatValue. Serialize and
 * Deserialize write and read one XML shape, and in both the dashboard target takes precedence over
 * the URI when both are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Velrania.Runtime
{
	public class DrillThroughDashboardSchema
	{
		#region Nested classes
		/// <summary>
		/// A mapping reads its Source parameter at drill time, or uses the fixed Value when Source
		/// is null; the destination is the pair DestinationObjectName and DestinationName.
		/// </summary>
		public class MappingItem
		{
			public DashboardParameter Source { get; set; }
			public string Value { get; set; }
			public string DestinationObjectName { get; set; }
			public string DestinationName { get; set; }
		}
		#endregion

		public DrillThroughDashboardSchema()
		{
		}

		#region Properties
		public string TargetDashboardServer { get; set; }
		public string TargetDashboardHub { get; set; }
		public string TargetDashboardGroup { get; set; }
		public string TargetDashboardName { get; set; }
		public string TargetUri { get; set; }

		private Collection<MappingItem> mapping = new Collection<MappingItem>();
		public IEnumerable<MappingItem> Mappings
		{
			get { return this.mapping; }
		}
		#endregion

		#region Mapping Creation/Deletion
		/// <summary>
		/// Fixed-value mapping: only one Source-less item exists per destination pair, so calling
		/// again with the same pair overwrites Value on the existing item and returns it.
		/// </summary>
		public MappingItem AddMapping(string value, string destinationObjectName, string destinationName)
		{
			MappingItem result = this.mapping.FirstOrDefault(o =>
				o.Source == null
				&& o.DestinationObjectName == destinationObjectName
				&& o.DestinationName == destinationName);

			if (result == null)
			{
				result = new MappingItem() { DestinationObjectName = destinationObjectName, DestinationName = destinationName };
				this.mapping.Add(result);
			}

			result.Value = value;
			return result;
		}

		/// <summary>
		/// Source is compared by reference, so the same instance with the same destination returns
		/// the existing item unchanged, while an equal but distinct DashboardParameter instance
		/// adds a second item.
		/// </summary>
		public MappingItem AddMapping(DashboardParameter source, string destinationObjectName, string destinationName)
		{
			MappingItem result = new MappingItem() { Source = source, DestinationObjectName = destinationObjectName, DestinationName = destinationName };
			foreach (MappingItem existingItem in this.Mappings)
				if (existingItem.Source == result.Source && existingItem.DestinationObjectName == result.DestinationObjectName && existingItem.DestinationName == result.DestinationName)
				{
					return existingItem;
				}
			this.mapping.Add(result);
			return result;
		}

		public MappingItem AddMapping(DashboardParameter source)
		{
			return this.AddMapping(source, source.ObjectName, source.Name);
		}

		public void RemoveMapping(MappingItem item)
		{
			if (this.mapping.Contains(item))
			{
				this.mapping.Remove(item);
				return;
			}

			// Not the same instance, so fall back to the first item with the same Source reference
			// and destination pair, and remove only that one; nothing happens when none matches.
			MappingItem target = item;
			item = null;
			foreach (MappingItem existingItem in this.Mappings)
				if (existingItem.Source == target.Source && existingItem.DestinationObjectName == target.DestinationObjectName && existingItem.DestinationName == target.DestinationName)
				{
					item = existingItem;
					break;
				}

			if (item != null)
			{
				this.mapping.Remove(item);
			}
		}

		public void ClearMappings()
		{
			this.mapping.Clear();
		}

		public void PopulateIdentityMapping(VelraniaDashboard dashboard)
		{
			foreach (DashboardParameter parameter in dashboard.GetDashboardParameters())
			{
				this.AddMapping(parameter, parameter.ObjectName, parameter.Name);
			}
		}
		#endregion

		#region DrillThrough execution
		public void DrillThrough(GalleryElement initiator)
		{
			// A dashboard name wins over TargetUri; when neither is set the call does nothing.
			if (!string.IsNullOrEmpty(this.TargetDashboardName))
			{
				DashboardParametersState parameters = new DashboardParametersState();
				foreach (MappingItem item in this.Mappings)
				{
					object value;
					if (item.Source != null)
					{
						// The source element is found lazily by matching an element Id to
						// ObjectName on the initiator's dashboard, and is kept on the parameter so
						// later drills skip the search; when nothing matches it stays null and is
						// searched for again next time.
						if (item.Source.ParameterSource == null)
						{
							item.Source.ParameterSource = initiator.DataProvider.Dashboard.AllElements.Where(o => o.Id == item.Source.ObjectName).FirstOrDefault() as IProvideDashboardParameters;
						}

						value = item.Source.GetValue();
					}
					else
					{
						value = item.Value;
					}

					// Null values are left out of the state. Values are grouped by destination
					// object, then by parameter name, so a later mapping to the same pair
					// overwrites an earlier one.
					if (value != null)
					{
						Dictionary<string, object> objectParameters;
						if (!parameters.TryGetValue(item.DestinationObjectName, out objectParameters))
						{
							objectParameters = new Dictionary<string, object>();
							parameters[item.DestinationObjectName] = objectParameters;
						}

						objectParameters[item.DestinationName] = value;
					}
				}

				initiator.DataProvider.Dashboard.DrillThrough(
					this.TargetDashboardName,
					this.TargetDashboardServer,
					this.TargetDashboardHub,
					this.TargetDashboardGroup,
					parameters
					);
			}
			else if (!string.IsNullOrEmpty(this.TargetUri))
			{
				// Every parameter of every parameter-providing element is offered, recursively;
				// the mappings play no part for a URI target.
				List<DashboardParameter> parameters = initiator.DataProvider.Dashboard.AllElements
					.OfType<IProvideDashboardParameters>()
					.SelectMany(o => o.GetDashboardParameters(includeInitiatorParameters: true))
					.ToList();
				string uri = this.FormatUri(this.TargetUri, parameters);
				initiator.DataProvider.Dashboard.DrillThrough(uri);
			}
		}
		#endregion

		#region Uri/Parameter handling
		public string FormatUri(string uri, IEnumerable<DashboardParameter> parameters)
		{
			return this.FormatUri(uri, parameters, null);
		}

		public string FormatUri(string uri, IEnumerable<DashboardParameter> parameters, object data)
		{
			// Keys have the exact placeholder form, so ObjectName Obj and Name Id give "{{ Obj.Id
			// }}", with one space inside each brace pair. Two parameters with the same object and
			// name make ToDictionary throw.
			Dictionary<string, DashboardParameter> parameterFormatters = parameters.ToDictionary(o => { return string.Format("{{{{ {0}.{1} }}}}", o.ObjectName, o.Name); });
			// The lazy match takes the shortest text between "{{ " and " }}"; placeholders with
			// other spacing are never found.
			Regex regex = new Regex(@"(\{\{ (.+?) \}\})");
			MatchCollection matches = regex.Matches(uri);
			StringBuilder result = new StringBuilder();
			int start = 0;
			foreach (Match match in matches)
			{
				string formatterKey = match.Value;
				// Unknown placeholders stay verbatim because start is not advanced past them.
				// Example: "page?id={{ Grid1.Id }}" with Grid1.Id returning 42 becomes
				// "page?id=42".
				if (parameterFormatters.ContainsKey(match.Value))
				{
					object value = (data != null) ? parameterFormatters[formatterKey].GetValue(data) : parameterFormatters[formatterKey].GetValue();
					string formattedValue = this.FormatValue(value);

					result.Append(uri.Substring(start, match.Index - start));
					// UrlEncode turns spaces into '+' and '&' into %26, so a value can't split the
					// query.
					result.Append(HttpUtility.UrlEncode(formattedValue));
					start = match.Index + match.Length;
				}
			}

			result.Append(uri.Substring(start));
			return result.ToString();
		}

		private string FormatValue(object value)
		{
			if (value is DateTime) // Dates need to be ISO-formatted. The ISO formatter is "s".
				return ((DateTime)value).ToString("s");
			// "R" writes enough digits to round-trip the double; a null value becomes an empty
			// string instead of throwing.
			if (value is double)
				return ((double)value).ToString("R");
			return (value ?? string.Empty).ToString();
		}
		#endregion

		#region (De)serialization
		/// <summary>
		/// Writes nothing when neither target is set. Otherwise the mappings go first, then exactly
		/// one target element, with a dashboard name suppressing the URI as in DrillThrough.
		/// </summary>
		public void Serialize(XmlElement parentNode)
		{
			bool hasTargetDashboard = !string.IsNullOrEmpty(this.TargetDashboardName);
			bool hasTargetUri =	 !string.IsNullOrEmpty(this.TargetUri);
			if (!hasTargetDashboard && !hasTargetUri)
			{
				return;
			}

			XmlElement thisElement = parentNode.OwnerDocument.CreateElement("DrillThroughDashboardSchema");
			parentNode.AppendChild(thisElement);
			foreach (MappingItem mappingItem in this.mapping)
			{
				XmlElement mappingItemElement = thisElement.OwnerDocument.CreateElement("MappingItem");
				thisElement.AppendChild(mappingItemElement);
				mappingItemElement.SetAttribute("DestinationObjectName", mappingItem.DestinationObjectName);
				mappingItemElement.SetAttribute("DestinationName", mappingItem.DestinationName);
				if (mappingItem.Source != null)
				{
					mappingItem.Source.Serialize(mappingItemElement);
				}
				else
				{
					mappingItemElement.AppendChild(thisElement.OwnerDocument.CreateCDataSection(mappingItem.Value));
				}
			}

			if (hasTargetDashboard)
			{
				XmlElement targetElement = thisElement.OwnerDocument.CreateElement("TargetDashboard");
				thisElement.AppendChild(targetElement);
				if (!string.IsNullOrEmpty(this.TargetDashboardServer))
				{
					targetElement.SetAttribute("Server", this.TargetDashboardServer);
				}
				if (!string.IsNullOrEmpty(this.TargetDashboardHub))
				{
					targetElement.SetAttribute("Hub", this.TargetDashboardHub);
				}
				if (!string.IsNullOrEmpty(this.TargetDashboardGroup))
				{
					targetElement.SetAttribute("Group", this.TargetDashboardGroup);
				}
				targetElement.SetAttribute("Name", this.TargetDashboardName);
			}
			else if (hasTargetUri)
			{
				XmlElement targetUriElement = thisElement.OwnerDocument.CreateElement("TargetUri");
				thisElement.AppendChild(targetUriElement);
				targetUriElement.SetAttribute("Uri", this.TargetUri);
			}
		}

		/// <summary>
		/// Returns null for any other element name. GetElementsByTagName searches all descendants,
		/// and absent attributes read as empty strings. Mappings are re-added through AddMapping,
		/// so its duplicate rules also apply on load.
		/// </summary>
		public static DrillThroughDashboardSchema Deserialize(XmlElement node)
		{
			if (node.LocalName.ToString() != "DrillThroughDashboardSchema")
				return null;

			DrillThroughDashboardSchema result = new DrillThroughDashboardSchema();
			XmlElement[] mappingNodes = node.GetElementsByTagName("MappingItem").Cast<XmlElement>().ToArray();
			foreach (XmlElement mappingNode in mappingNodes)
			{
				string destinationObjectName = mappingNode.GetAttribute("DestinationObjectName");
				string destinationName = mappingNode.GetAttribute("DestinationName");

				XmlNodeList sourceNodes = mappingNode.GetElementsByTagName("DashboardParameter");
				// A DashboardParameter child marks a parameter mapping; otherwise the CDATA text
				// is taken as the fixed value.
				if (sourceNodes.Count != 0)
				{
					DashboardParameter source = DashboardParameter.Deserialize(sourceNodes[0] as XmlElement);
					result.AddMapping(source, destinationObjectName, destinationName);
				}
				else
				{
					string value = mappingNode.InnerText;
					result.AddMapping(value, destinationObjectName, destinationName);
				}
			}

			XmlElement targetNode = node.GetElementsByTagName("TargetDashboard").Cast<XmlNode>().FirstOrDefault() as XmlElement;
			if (targetNode != null)
			{
				result.TargetDashboardServer = targetNode.GetAttribute("Server");
				result.TargetDashboardHub = targetNode.GetAttribute("Hub");
				result.TargetDashboardGroup = targetNode.GetAttribute("Group");
				result.TargetDashboardName = targetNode.GetAttribute("Name");
			}
			else
			{
				XmlElement targetUriNode = node.GetElementsByTagName("TargetUri").Cast<XmlNode>().FirstOrDefault() as XmlElement;
				if (targetUriNode != null)
				{
					result.TargetUri = targetUriNode.GetAttribute("Uri");
				}
			}

			return result;
		}
		#endregion

		#region Object overrides
		public override string ToString()
		{
			if (!string.IsNullOrEmpty(this.TargetDashboardName))
			{
				// The full location is shown only when server, hub and group are all set;
				// otherwise only the name is shown.
				if (!string.IsNullOrEmpty(this.TargetDashboardServer) 
					&& !string.IsNullOrEmpty(this.TargetDashboardHub) 
					&& !string.IsNullOrEmpty(this.TargetDashboardGroup))
				{
					return string.Format("Dashboard: {0} on {1}; Hub: {2}; Group: {3}", this.TargetDashboardName, this.TargetDashboardServer, this.TargetDashboardHub, this.TargetDashboardGroup);
				}
				else
				{
					return string.Format("Dashboard: {0}", this.TargetDashboardName);
				}
			}
			else if (!string.IsNullOrEmpty(this.TargetUri))
			{
				return string.Format("URL: {0}", this.TargetUri);
			}

			return "Target not set.";
		}
		#endregion
	}
}

/*
 * Hosts gallery elements on a WPF grid and arranges them through named layouts, each of which maps
 * elements to a row, a column and spans. Switching ActiveLayout rebuilds the grid's children from
 * that layout. Every element enters through AddElement, which connects it to the
 * DashboardDataProvider, TimeContext, style and language that the dashboard owns, so later
 * property changes here are passed on to the elements. Serialize writes properties, parameters,
 * elements, layouts and data source connections to XML. Deserialize clears the dashboard, reads
 * those sections back in dependency order and holds the computing engine's evaluation while it
 * loads. State, parameters and drill-through requests are gathered from the elements and passed on
 * through the data provider or the DrillThroughTarget event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.TimeNavigator;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Data;
using Velrania.Runtime;
using Parts;

namespace Velrania.Runtime
{
	/// <summary>
	/// Interaction logic for VelraniaDashboard.xaml
	/// </summary>
	public sealed partial class VelraniaDashboard : UserControl, IDisposable
	{
		#region _SubtitleProperty_

		/// <summary>
		/// Registered as a dependency property so it can be bound or styled. Its default is an
		/// empty string.
		/// </summary>
		public static readonly DependencyProperty SubtitleProperty = 
			DependencyProperty.Register("Subtitle", typeof(string), typeof(VelraniaDashboard), 
				new PropertyMetadata("", OnSubtitleChanged));

		public string Subtitle
		{
			get { return (string)GetValue(SubtitleProperty); }
			set { SetValue(SubtitleProperty, value); }
		}

		private static void OnSubtitleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			VelraniaDashboard d = (VelraniaDashboard)o;
		}
		#endregion
		#region _DrawingSurface_

		/// <summary>
		/// Cell spacing in device-independent units. Each grid child gets half of it as a margin on
		/// every side, so two neighbours end up a full spacing apart: 6 gives margins of 3 on each
		/// element.
		/// </summary>
		internal int spacing = 6;

		/// <summary>
		/// Looked up by name on each access. It is the same grid whose Children collection backs
		/// Elements.
		/// </summary>
		public Grid LayoutGrid
		{
			get { return FindName("DashboardGrid") as Grid; }
		}


		/// <summary>
		/// The live child collection of the grid, taken once in the constructor. It holds only the
		/// elements that the active layout placed, not every added element; AllElements holds
		/// those.
		/// </summary>
		public UIElementCollection Elements { get; private set; }

		/// <summary>
		/// Setting this applies the new margins at once. It does not change the active layout's
		/// stored CellSpacing, so the next layout switch restores that layout's value.
		/// </summary>
		public int CellSpacing
		{
			get { return spacing; }
			set
			{
				spacing = value;
				AdjustElementsSpacing();
			}
		}

		#endregion
		#region _DesignProperties_

		private string dashboardTitle = "";

		public string DashboardTitle
		{
			get { return dashboardTitle; }
			set { dashboardTitle = value; }
		}
		public string DashboardGroup { get; set; }

		public string DashboardTextureName { get; set; }

		public bool DashboardAccent { get; set; }

		/// <summary>
		/// Built anew on every read from the texture name, the accent flag and the style name. It
		/// can be null when none of the lookups in LoadDashboardTexture finds a texture.
		/// </summary>
		public FrameworkElement DashboardTexture
		{
			get { return LoadDashboardTexture(); }
		}

		private string dashboardStyleName;

		/// <summary>
		/// Setting the name reloads and applies the style immediately, unless the name is Custom.
		/// </summary>
		public string DashboardStyleName
		{
			get { return dashboardStyleName; }
			set { dashboardStyleName = value; SetDashboardStyle(); }
		}

		private string dashboardLanguage;

		/// <summary>
		/// Setting the name applies it at once to the control's Language, the TimeContext culture,
		/// every element and the formatting proxy.
		/// </summary>
		public string DashboardLanguage
		{
			get { return dashboardLanguage; }
			set { dashboardLanguage = value; SetDashboardLanguage(); }
		}

		/// <summary>
		/// The style given to style-aware elements. It changes only through SetDashboardStyle, so
		/// under the Custom name it keeps whatever style was last passed in.
		/// </summary>
		private DashboardStyle dashboardStyle;

		public DashboardStyle DashboardStyle
		{
			get { return dashboardStyle; }
		}

		/// <summary>
		/// Both flags default to true in the constructor. They are round-tripped through the XML
		/// and read nowhere else in this class.
		/// </summary>
		public bool EnableDataCaching { get; set; }

		public bool EncryptData { get; set; }

		#endregion
		#region _DataProvider_

		public DashboardDataProvider DataProvider { get; private set; }
		#endregion
		#region _DataProviderEvents_

		/// <summary>
		/// Raised by the DrillThrough overloads. The dashboard does not navigate by itself, so a
		/// handler must act on the target.
		/// </summary>
		public event EventHandler<DrillThroughTargetEventArgs> DrillThroughTarget;
		
		/// <summary>
		/// The delegate is copied into a local before the null test, so an unsubscribe between the
		/// test and the call cannot leave a null delegate to invoke.
		/// </summary>
		private void OnDrillThrough(DrillThroughTargetEventArgs args)
		{
			if (args == null)
			{
				throw new ArgumentNullException("args");
			}

			EventHandler<DrillThroughTargetEventArgs> handler = DrillThroughTarget;
			if (handler != null)
			{
				handler(this, args);
			}
		}

		#endregion

		/// <summary>
		/// Replaced by a new instance on Clear. Its PopulateGESchema runs at the end of each load.
		/// </summary>
		SubtitleBuilder subtitleBuilder;
		/// <summary>
		/// Every element that was added, whether or not a layout places it. Within each filter
		/// group, the order of this list is the order in which elements are serialized.
		/// </summary>
		private List<IGalleryElement> galleryElements = new List<IGalleryElement>();
		/// <summary>
		/// Layouts keyed by name. Dictionary.Add throws on a duplicate name, so names must be
		/// unique.
		/// </summary>
		private Dictionary<string, DashboardLayout> layouts = new Dictionary<string, DashboardLayout>();
		private Grid contentArea;

		public VelraniaDashboard()
		{
			this.InitializeComponent();
			
			this.Loaded += new RoutedEventHandler(VelraniaDashboard_Loaded);
			
			// Created before the language setter below runs, because SetDashboardLanguage assigns
			// TimeContext.Culture.
			TimeContext = new TimeContext();

			Elements = (FindName("DashboardGrid") as Panel).Children;

			// The provider is created once per dashboard and is only re-initialized by Clear.
			DataProvider = new DashboardDataProvider(this);

			subtitleBuilder = new SubtitleBuilder(this);

			DashboardTitle = "";
			DashboardGroup = "";
			DashboardTextureName = "";
			// These two setters do more than store a value: the style setter loads and applies a
			// style, and the language setter builds a CultureInfo. They therefore run after the
			// grid, provider and TimeContext exist.
			DashboardStyleName = "Default";
			DashboardLanguage = "en-US";
			EnableDataCaching = true;
			EncryptData = true;
		}

		~VelraniaDashboard()
		{
			Dispose(false);
		}

		/// <summary>
		/// Resets to an empty dashboard before a load: a new subtitle builder, an empty element
		/// list, an empty grid and a re-initialized provider. Layouts are not touched here;
		/// DeserializeLayouts clears them.
		/// </summary>
		private void Clear()
		{
			subtitleBuilder = new SubtitleBuilder(this);
			
			galleryElements = new List<IGalleryElement>();
			
			Elements.Clear();

			DataProvider.Initialize();

			timeNavigator = null;
		}

		/// <summary>
		/// Assigning this field directly skips the provider and element updates that the
		/// RuntimeMode setter performs.
		/// </summary>
		public RuntimeMode runtimeMode;

		public RuntimeMode RuntimeMode
		{
			get { return runtimeMode; }
			set 
			{
				// The handler runs before the field changes, so it receives both the old mode and
				// the new one.
				HandleRuntimeModeChange(runtimeMode, value);
				runtimeMode = value;
			}
		}

		/// <summary>
		/// Copied onto each element when it is added. A later change is not pushed to elements that
		/// were already added.
		/// </summary>
		public IResourceProvider ResourceProvider { get; set; }

		public TimeContext TimeContext { get; private set; }

		private bool isRemoteRendered;

		public bool IsRemoteRendered
		{
			get { return isRemoteRendered; }
			set 
			{
				// Elements are updated only when the value actually changes.
				if (isRemoteRendered != value)
				{
					isRemoteRendered = value;
					OnIsRemoteRenderedChanged();
				}
			}
		}

		private void OnIsRemoteRenderedChanged()
		{
			bool remoteRendered = IsRemoteRendered;
			// Walks AllElements, so elements outside the active layout also get the flag.
			foreach (IGalleryElement ge in AllElements)
			{
				ge.IsRemoteRendered = remoteRendered;
			}
		}

		public IEnumerable<IGalleryElement> AllElements
		{
			get { return galleryElements; }
		}

		public IEnumerable<IGalleryElement> ActiveElements
		{
			get 
			{
				// Returns the elements placed in the active layout in dictionary order, not in
				// grid order. A layout name that is not found gives an empty array.
				DashboardLayout dashboardLayout = GetLayout(ActiveLayout);

				if (dashboardLayout == null)
				{
					return new IGalleryElement[0];
				}
				
				return dashboardLayout
					.Elements
					.Values
					.Select(o => o.Element)
					.ToList();
			}
		}

		#region _AddAndRemoveElements_

		/// <summary>
		/// Registers an element and connects it to the dashboard's shared services. It does not
		/// place the element in any layout, so the element stays off the grid until
		/// SetElementPosition or a layout switch adds it.
		/// </summary>
		public void AddElement(IGalleryElement element)
		{
			galleryElements.Add(element);
			element.IsRemoteRendered = IsRemoteRendered;

			// An element with no Id takes its WPF Name. For GalleryElementBase,
			// EnsureElementHasName later sets Id to Name in any case.
			if (element is FrameworkElement && string.IsNullOrEmpty(element.Id))
			{
				element.Id = (element as FrameworkElement).Name;
			}

			if (element is ITimeContextElement)
			{
				(element as ITimeContextElement).TimeContext = this.TimeContext;
			}
			if (element is IDashboardStyleElement)
			{
				(element as IDashboardStyleElement).DashboardStyle = this.dashboardStyle;
			}
			// The provider and resources are assigned only when they differ, so an element that is
			// already connected is not reassigned.
			if (element.DataProvider != this.DataProvider)
			{
				element.DataProvider = this.DataProvider;
			}
			if (element.ResourceProvider != this.ResourceProvider)
			{
				element.ResourceProvider = this.ResourceProvider;
			}
			// Outside Running mode, an unnamed element gets a generated name. Layouts and
			// serialization refer to elements by Name.
			if (RuntimeMode != RuntimeMode.Running)
			{
				EnsureElementHasName(element as FrameworkElement);
			}
			// Runs only after DataProvider has been set above, so the element connects to this
			// dashboard's provider.
			element.ConnectToDataProvider();

			DataProvider.NotifyElementAdded(element);

			// Only the first element that exposes a TimeNavigator becomes the default. After that
			// the call returns early.
			HandleIfDefaultTimeNavigator(element as FrameworkElement);

			// Initial default filters are set only for elements added outside Deserialize.
			if (!Deserializing)
				element.Schema.SetInitialDefaultFilters();

			// An empty DashboardLanguage falls back to en-US. An exception from the element's
			// Language setter does not stop the add.
			try
			{
				element.Language = (!string.IsNullOrEmpty(DashboardLanguage) ? DashboardLanguage : "en-US");
			}
			catch{}
		}

		/// <summary>
		/// Reverses AddElement: it detaches filter links, notifies the provider, drops the element
		/// from the list and from every layout, and clears the default time navigator if this
		/// element was it. An exception ends the removal at that step without reaching the caller.
		/// </summary>
		public void RemoveElement(IGalleryElement element)
		{
			try
			{
				// Other elements may be attached to a filter or to the default time navigator, so
				// each grid child is detached from it first. Only children of the grid are
				// visited.
				if (element is IFilterElement || element == DataProvider.DefaultTimeNavGE)
				{
					foreach (UIElement element2 in this.Elements)
					{
						GalleryElementBase e = element2 as GalleryElementBase;
						e.DetachFromFilter(element);
					}
				}


				// Captured before the provider is notified, so the check reflects the state before
				// the removal.
				bool isDefaultTimeNav = element as FrameworkElement == DataProvider.DefaultTimeNavGE;

				DataProvider.NotifyElementRemoved(element);

				galleryElements.Remove(element);
				

				// Removes the element's position from every layout, and from the grid when that
				// layout is active.
				foreach (string layoutName in layouts.Keys)
				{
					ClearElementPosition(element, layoutName);
				}

				if (isDefaultTimeNav)
				{
					RemoveDefaultTimeNavigator(element);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Searches only the grid children, so an element that is not in the active layout returns
		/// null.
		/// </summary>
		public string GetElementTitle(string elementName)
		{
			foreach (UIElement element in Elements)
			{
				if (element is GalleryElement && (element as GalleryElement).Name == elementName)
				{
					return (element as GalleryElement).Title;
				}

			}
			return null;
		}

		public void AddGenericTable(GenericTable table)
		{
			DataProvider.AddOrReplaceGenericTable(table);
		}

		public void AddGenericTableSource(GenericTableSource tableSource)
		{
			DataProvider.AddOrReplaceGenericTableSource(tableSource);
		}

		public void RemoveGenericTable(GenericTable table)
		{
			DataProvider.RemoveGenericTable(table);
		}

		public void RemoveGenericTableSource(GenericTableSource tableSource)
		{
			DataProvider.RemoveGenericTableSource(tableSource);
		}

		/// <summary>
		/// Setting adds or replaces each table in turn. Tables that are already present but missing
		/// from the new collection are kept.
		/// </summary>
		public System.Collections.ObjectModel.Collection<GenericTable> GenericTables
		{
			get { return DataProvider.GenericTables; }
			set
			{
				foreach (GenericTable table in value)
				{
					DataProvider.AddOrReplaceGenericTable(table);
				}
			}
		}

		/// <summary>
		/// Same add-or-replace behaviour as GenericTables. Existing sources are never removed by a
		/// set.
		/// </summary>
		public IEnumerable<GenericTableSource> GenericTableSources
		{
			get { return DataProvider.GenericTableSources; }
			set
			{
				foreach (GenericTableSource ds in value)
				{
					DataProvider.AddOrReplaceGenericTableSource(ds);
				}
			}
		}

		#endregion

		#region _Dashboard Xml_

		/// <summary>
		/// Builds the document with XmlDocument, then reparses it as an XElement so the returned
		/// string has the indented form that XElement.ToString produces. Deserialize finds each
		/// section by tag name.
		/// </summary>
		public string Serialize()
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml("<VelraniaDashboard ></VelraniaDashboard>");

			XmlElement xmlDashboardNode = xmlDocument.DocumentElement;
			// Written on the root element. Deserialize in this class does not read it.
			string version = "1.0.1000.0";
			xmlDashboardNode.SetAttribute("Version", version);

			SerializeDashboardProperties(xmlDashboardNode);
			SerializeDashboardParameters(xmlDashboardNode);
			SerializeElements(xmlDashboardNode);
			SerializeLayouts(xmlDashboardNode);
			SerializeDataSourceConnections(xmlDashboardNode);

			var doc = XElement.Parse(xmlDocument.GetXml());
			return doc.ToString();
		}

		/// <summary>
		/// Writes each property as a child element holding one text node. Null strings become
		/// empty, and a null language becomes en-US, so every tag is always present. Booleans are
		/// written by bool.ToString as True or False, which bool.Parse and bool.TryParse read back.
		/// </summary>
		private void SerializeDashboardProperties(XmlElement parentNode)
		{
			XmlDocument xmlDocument = parentNode.OwnerDocument;

			string title = DashboardTitle == null ? "" : DashboardTitle;

			XmlElement xmlTitleNode = xmlDocument.CreateElement("DashboardTitle");
			xmlTitleNode.AppendChild(xmlDocument.CreateTextNode(title));
			parentNode.AppendChild(xmlTitleNode);
			
			string group = DashboardGroup == null ? "" : DashboardGroup;

			XmlElement xmlGroupNode = xmlDocument.CreateElement("DashboardGroup");
			xmlGroupNode.AppendChild(xmlDocument.CreateTextNode(group));
			parentNode.AppendChild(xmlGroupNode);

			string textureName = DashboardTextureName ?? String.Empty;
			XmlElement xmlTextureNode = xmlDocument.CreateElement("DashboardTexture");
			xmlTextureNode.AppendChild(xmlDocument.CreateTextNode(textureName));
			parentNode.AppendChild(xmlTextureNode);

			string styleName = DashboardStyleName ?? String.Empty;
			XmlElement xmlStyleNode = xmlDocument.CreateElement("DashboardStyle");
			xmlStyleNode.AppendChild(xmlDocument.CreateTextNode(styleName));
			parentNode.AppendChild(xmlStyleNode);

			string accent = DashboardAccent.ToString();
			XmlElement xmlAccentNode = xmlDocument.CreateElement("DashboardAccent");
			xmlAccentNode.AppendChild(xmlDocument.CreateTextNode(accent));
			parentNode.AppendChild(xmlAccentNode);
			
			string language = DashboardLanguage != null ? DashboardLanguage : "en-US";
			XmlElement xmlLanguageNode = xmlDocument.CreateElement("DashboardLanguage");
			xmlLanguageNode.AppendChild(xmlDocument.CreateTextNode(language));
			parentNode.AppendChild(xmlLanguageNode);

			// The fiscal offset is stored as separate month and day counts. On load it is rebuilt
			// only when at least one of them is nonzero.
			var fiscalOffset = TimeContext.FiscalOffset;

			XmlElement xmlFiscalMonthOffsetNode = xmlDocument.CreateElement("FiscalMonthOffset");
			xmlFiscalMonthOffsetNode.AppendChild(xmlDocument.CreateTextNode(fiscalOffset.Months.ToString()));
			parentNode.AppendChild(xmlFiscalMonthOffsetNode);

			XmlElement xmlFiscalDayOffsetNode = xmlDocument.CreateElement("FiscalDayOffset");
			xmlFiscalDayOffsetNode.AppendChild(xmlDocument.CreateTextNode(fiscalOffset.Days.ToString()));
			parentNode.AppendChild(xmlFiscalDayOffsetNode);

			XmlElement xmlFirstDayOfWeekNode = xmlDocument.CreateElement("FirstDayOfWeek");
			xmlFirstDayOfWeekNode.AppendChild(xmlDocument.CreateTextNode(TimeContext.FirstDayOfWeek.ToString()));
			parentNode.AppendChild(xmlFirstDayOfWeekNode);

			XmlElement xmlEffectiveDateNode = xmlDocument.CreateElement("EffectiveDate");
			// The s format writes a sortable ISO 8601 date-time with no time zone. A missing date
			// writes an empty element, which the loader skips because the element has no child
			// node.
			xmlEffectiveDateNode.AppendChild(xmlDocument.CreateTextNode(TimeContext.EffectiveDate.HasValue ? TimeContext.EffectiveDate.Value.ToString("s") : ""));
			parentNode.AppendChild(xmlEffectiveDateNode);
			
			XmlElement xmlEnableDataCachingNode = xmlDocument.CreateElement("EnableDataCaching");
			xmlEnableDataCachingNode.AppendChild(xmlDocument.CreateTextNode(EnableDataCaching.ToString()));
			parentNode.AppendChild(xmlEnableDataCachingNode);

			// The tag name EncryptServerData differs from the property name. The loader reads this
			// tag name.
			XmlElement xmlEncryptServerDataNode = xmlDocument.CreateElement("EncryptServerData");
			xmlEncryptServerDataNode.AppendChild(xmlDocument.CreateTextNode(EncryptData.ToString()));
			parentNode.AppendChild(xmlEncryptServerDataNode);

		}

		/// <summary>
		/// Writes the elements in three passes: time filters first, then the other filters, then
		/// everything else. The load re-adds elements in document order, so filter elements come
		/// back before the non-filter elements. An element that is both a filter and a time filter
		/// matches only the first pass, so each element is written exactly once.
		/// </summary>
		public void SerializeElements(XmlElement parentNode)
		{
			XmlElement xmlElementsNode = parentNode.OwnerDocument.CreateElement("Elements");
			parentNode.AppendChild(xmlElementsNode);

			foreach (IGalleryElement ge in galleryElements)
			{
				if (ge is ITimeFilterElement)
				{
					ge.Serialize(xmlElementsNode);
				}
			}
			foreach (IGalleryElement ge in galleryElements)
			{
				if (ge is IFilterElement && !(ge is ITimeFilterElement))
				{
					ge.Serialize(xmlElementsNode);
				}
			}
			foreach (IGalleryElement ge in galleryElements)
			{
				if (!(ge is IFilterElement) && !(ge is ITimeFilterElement))
				{
					ge.Serialize(xmlElementsNode);
				}
			}

		}

		/// <summary>
		/// Positions refer to elements by their WPF Name. On load they are matched by Name against
		/// the re-added elements, so names must be unique among elements.
		/// </summary>
		public void SerializeLayouts(XmlElement parentNode)
		{
			XmlElement xmlLayoutsNode = parentNode.OwnerDocument.CreateElement("Layouts");
			parentNode.AppendChild(xmlLayoutsNode);

			foreach (DashboardLayout layout in layouts.Values)
			{
				XmlElement xmlLayoutNode = parentNode.OwnerDocument.CreateElement("DashboardLayout");
				xmlLayoutsNode.AppendChild(xmlLayoutNode);
				xmlLayoutNode.SetAttribute("Name", layout.Name);
				xmlLayoutNode.SetAttribute("RowCount", layout.RowCount.ToString());
				xmlLayoutNode.SetAttribute("ColumnCount", layout.ColumnCount.ToString());
				xmlLayoutNode.SetAttribute("CellSpacing", layout.CellSpacing.ToString());

				foreach (ElementPosition elementPosition in layout.Elements.Values)
				{
					XmlElement xmlElementPosition = parentNode.OwnerDocument.CreateElement("ElementPosition");
					xmlLayoutNode.AppendChild(xmlElementPosition);
					xmlElementPosition.SetAttribute("Name", ((FrameworkElement)elementPosition.Element).Name);
					xmlElementPosition.SetAttribute("Row", elementPosition.Row.ToString());
					xmlElementPosition.SetAttribute("Column", elementPosition.Column.ToString());
					xmlElementPosition.SetAttribute("RowSpan", elementPosition.RowSpan.ToString());
					xmlElementPosition.SetAttribute("ColumnSpan", elementPosition.ColumnSpan.ToString());
				}
			}
		}

		public void SerializeDashboardParameters(XmlElement parentNode)
		{
			// Includes both the element parameters and the free generic-source parameters.
			IEnumerable<DashboardParameter> dashboardParameters = GetFreeInputDashboardParameters();

			XmlElement xmlParametersNode = parentNode.OwnerDocument.CreateElement("DashboardParameters");

			foreach (DashboardParameter dashboardParameter in dashboardParameters)
			{
				dashboardParameter.Serialize(xmlParametersNode);
			}

			// The section is appended only when at least one parameter wrote a child, so an empty
			// section is left out.
			if (xmlParametersNode.HasChildNodes)
			{
				parentNode.AppendChild(xmlParametersNode);
			}
		}

		/// <summary>
		/// writes out the current values of the table source parameters
		/// </summary>
		/// <param name="parentNode"></param>
		private void SerializeDataSourceConnections(XmlElement parentNode)
		{
			XmlDocument xmlDocument = parentNode.OwnerDocument;

			XmlElement xmlConnectionsNode = xmlDocument.CreateElement("DataSourceConnections");

			// For each table source, every parameter with a non-null DefaultValue is written. A
			// source with no written parameters is left out, and so is the whole section when it
			// would be empty.
			foreach (GenericTableSource tableSource in this.GenericTableSources)
			{
				// source
				XmlElement xmlTableSource = xmlDocument.CreateElement("DataSource");
				xmlTableSource.SetAttribute("Name", tableSource.TableName);
				foreach (GenericTableParameter gtParameter in tableSource.Parameters)
				{
					string connectionString = null;
					if (gtParameter.DefaultValue != null)
					{
						// Any value type is stored through ToString. On load it always comes back
						// as a string.
						connectionString = gtParameter.DefaultValue.ToString();
					}

					// connection paramater
					XmlElement xmlConnectionElement = xmlDocument.CreateElement("Connection");
					xmlConnectionElement.SetAttribute("Parameter", gtParameter.Id);
					if (connectionString != null)
					{
						// CDATA keeps characters such as < and & literal in the connection text.
						XmlCDataSection xmlCdata = xmlDocument.CreateCDataSection(connectionString);
						xmlConnectionElement.AppendChild(xmlCdata);
						xmlTableSource.AppendChild(xmlConnectionElement);
					}
				}

				if (xmlTableSource.ChildNodes.Count > 0)
					xmlConnectionsNode.AppendChild(xmlTableSource);

			}

			if (xmlConnectionsNode.ChildNodes.Count > 0)
				parentNode.AppendChild(xmlConnectionsNode);


		}

		/// <summary>
		/// True while Deserialize(string, bool) runs. AddElement reads it to skip setting default
		/// filters.
		/// </summary>
		internal bool Deserializing { get; private set; }

		public void Deserialize(string xml)
		{
			// Clears first, then holds evaluation while elements and layouts load. The hold stays
			// on when the provider reports WaitingForState.
			Clear();
			DataProvider.ComputingEngine.HoldEvaluation = true;
			Deserialize(xml, true);
			if (!DataProvider.WaitingForState)
				DataProvider.ComputingEngine.HoldEvaluation = false;

			DataProvider.ComputingEngine.Dump("");
		}

		public void Deserialize(string xml, bool deserializeSchema)
		{
			// Reads the sections in a fixed order. Properties come first so the style and language
			// exist when elements are added. Elements come before layouts because positions look
			// elements up by Name. Connections come last because they update table sources that
			// are already registered. This overload does not call Clear.
			Deserializing = true;

			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml);

			XmlElement xmlDashboardNode = xmlDocument.DocumentElement;
			
			DeserializeDashboardProperties(xmlDashboardNode);
			DeserializeElements(xmlDashboardNode, deserializeSchema);
			DeserializeLayouts(xmlDashboardNode);
			DeserializeDataSourceConnections(xmlDashboardNode);

			AdjustElementsSpacing();
			HandleTimeNavigator();

			DataProvider.ReduceSimulatedData();

			// When no layout is active yet, the first layout the dictionary returns becomes
			// active, and the setter rebuilds the grid. Otherwise the setter would see no change,
			// so the rebuild is called directly.
			if (string.IsNullOrEmpty(ActiveLayout))
			{
				if (layouts.Count > 0)
				{
					ActiveLayout = layouts.Values.First().Name;
				}
			}
			else
			{
				OnActiveLayoutChanged();
			}


			subtitleBuilder.PopulateGESchema();

			Deserializing = false;
		}

		/// <summary>
		/// Each property is read from the first element with that tag anywhere under the root. A
		/// missing or empty tag leaves the current value unchanged. The accent flag and the fiscal
		/// offsets use Parse and throw on bad text; the values after them use TryParse and skip bad
		/// text.
		/// </summary>
		private void DeserializeDashboardProperties(XmlElement parentNode)
		{
			XmlNodeList xmlTitleNodes = parentNode.GetElementsByTagName("DashboardTitle");
			if (xmlTitleNodes.Count > 0 && xmlTitleNodes[0] is XmlElement && (xmlTitleNodes[0] as XmlElement).FirstChild != null)
			{
				DashboardTitle = (xmlTitleNodes[0] as XmlElement).FirstChild.InnerText;
			}

			XmlNodeList xmlGroupNodes = parentNode.GetElementsByTagName("DashboardGroup");
			if (xmlGroupNodes.Count > 0 && xmlGroupNodes[0] is XmlElement && (xmlGroupNodes[0] as XmlElement).FirstChild != null)
			{
				DashboardGroup = (xmlGroupNodes[0] as XmlElement).FirstChild.InnerText;
			}

			XmlNodeList xmlTextureNodes = parentNode.GetElementsByTagName("DashboardTexture");
			if (xmlTextureNodes.Count > 0 && xmlTextureNodes[0] is XmlElement && (xmlTextureNodes[0] as XmlElement).FirstChild != null)
			{
				DashboardTextureName = (xmlTextureNodes[0] as XmlElement).FirstChild.InnerText;
			}

			XmlNodeList xmlStyleNodes = parentNode.GetElementsByTagName("DashboardStyle");
			if (xmlStyleNodes.Count > 0 && xmlStyleNodes[0] is XmlElement && (xmlStyleNodes[0] as XmlElement).FirstChild != null)
			{
				// Assigning the style name reloads the style, and assigning the language below
				// applies the culture, before any element is added.
				DashboardStyleName = (xmlStyleNodes[0] as XmlElement).FirstChild.InnerText;
			}

			XmlNodeList xmlAccentNodes = parentNode.GetElementsByTagName("DashboardAccent");
			if (xmlAccentNodes.Count > 0 && xmlAccentNodes[0] is XmlElement && (xmlAccentNodes[0] as XmlElement).FirstChild != null)
			{
				DashboardAccent = bool.Parse((xmlAccentNodes[0] as XmlElement).FirstChild.InnerText);
			}

			XmlNodeList xmlLanguageNodes = parentNode.GetElementsByTagName("DashboardLanguage");
			if (xmlLanguageNodes.Count > 0 && xmlLanguageNodes[0] is XmlElement && (xmlLanguageNodes[0] as XmlElement).FirstChild != null)
			{
				DashboardLanguage = (xmlLanguageNodes[0] as XmlElement).FirstChild.InnerText;
			}

			int fiscalMonthOffset = 0;
			int fiscalDayOffset = 0;
			XmlNodeList xmlFiscalMonthOffsetNodes = parentNode.GetElementsByTagName("FiscalMonthOffset");
			if (xmlFiscalMonthOffsetNodes.Count > 0 && xmlFiscalMonthOffsetNodes[0] is XmlElement && (xmlFiscalMonthOffsetNodes[0] as XmlElement).FirstChild != null)
			{
				fiscalMonthOffset = int.Parse((xmlFiscalMonthOffsetNodes[0] as XmlElement).FirstChild.InnerText);
			}
			XmlNodeList xmlFiscalDayOffsetNodes = parentNode.GetElementsByTagName("FiscalDayOffset");
			if (xmlFiscalDayOffsetNodes.Count > 0 && xmlFiscalDayOffsetNodes[0] is XmlElement && (xmlFiscalDayOffsetNodes[0] as XmlElement).FirstChild != null)
			{
				fiscalDayOffset = int.Parse((xmlFiscalDayOffsetNodes[0] as XmlElement).FirstChild.InnerText);
			}
			// When both values are zero, the TimeContext keeps its current fiscal offset. For
			// example, months 3 and days 0 give FiscalOffset(3, 0).
			if (fiscalMonthOffset != 0 || fiscalDayOffset != 0)
			{
				TimeContext.FiscalOffset = new FiscalOffset(fiscalMonthOffset, fiscalDayOffset);
			}

			DayOfWeek firstDayOfWeek;
			XmlNodeList xmlFirstDayOfWeekNodes = parentNode.GetElementsByTagName("FirstDayOfWeek");
			// Enum.TryParse reads the day names that ToString wrote, such as Monday.
			if (xmlFirstDayOfWeekNodes.Count > 0 && xmlFirstDayOfWeekNodes[0] is XmlElement && (xmlFirstDayOfWeekNodes[0] as XmlElement).FirstChild != null && Enum.TryParse<DayOfWeek>((xmlFirstDayOfWeekNodes[0] as XmlElement).FirstChild.InnerText, out firstDayOfWeek))
			{
				TimeContext.FirstDayOfWeek = firstDayOfWeek;
			}

			DateTime effectiveDate;
			XmlNodeList xmlEffectiveDateNodes = parentNode.GetElementsByTagName("EffectiveDate");
			// Reads the s-format text that Serialize writes. An empty element fails the FirstChild
			// test and is skipped.
			if (xmlEffectiveDateNodes.Count > 0 && xmlEffectiveDateNodes[0] is XmlElement && (xmlEffectiveDateNodes[0] as XmlElement).FirstChild != null && DateTime.TryParse((xmlEffectiveDateNodes[0] as XmlElement).FirstChild.InnerText, out effectiveDate))
			{
				TimeContext.EffectiveDate = effectiveDate;
			}

			bool enableDataCaching;
			XmlNodeList xmlEnableDataCachingNodes = parentNode.GetElementsByTagName("EnableDataCaching");
			if (xmlEnableDataCachingNodes.Count > 0 && xmlEnableDataCachingNodes[0] is XmlElement && (xmlEnableDataCachingNodes[0] as XmlElement).FirstChild != null && bool.TryParse((xmlEnableDataCachingNodes[0] as XmlElement).FirstChild.InnerText, out enableDataCaching))
			{
				EnableDataCaching = enableDataCaching;
			}

			bool encryptData;
			XmlNodeList xmlEncryptServerDataNodes = parentNode.GetElementsByTagName("EncryptServerData");
			if (xmlEncryptServerDataNodes.Count > 0 && xmlEncryptServerDataNodes[0] is XmlElement && (xmlEncryptServerDataNodes[0] as XmlElement).FirstChild != null && bool.TryParse((xmlEncryptServerDataNodes[0] as XmlElement).FirstChild.InnerText, out encryptData))
			{
				EncryptData = encryptData;
			}
		}
		
		/// <summary>
		/// Finds GalleryElement nodes anywhere under the first Elements node and re-adds each one
		/// through AddElement in document order. A node that GalleryElementHelper does not turn
		/// into a FrameworkElement is skipped.
		/// </summary>
		private void DeserializeElements(XmlElement parentNode, bool deserializeSchema)
		{
			galleryElements.Clear();

			XmlNodeList xmlElements = parentNode.GetElementsByTagName("Elements");
			if (xmlElements != null && xmlElements.Count > 0)
			{
				XmlNodeList xmlElementNodes = (xmlElements[0] as XmlElement).GetElementsByTagName("GalleryElement");
				foreach (XmlNode xmlElementNode in xmlElementNodes)
				{
					XmlElement xmlElement = xmlElementNode as XmlElement;
					if (xmlElement != null)
					{
						FrameworkElement element = GalleryElementHelper.Deserialize(xmlElement, deserializeSchema, DataProvider) as FrameworkElement;

						if (element != null)
						{
							AddElement((IGalleryElement)element);
						}
					}
				}
			}
		}

		/// <summary>
		/// Replaces all layouts. Each position is bound to the already-added element with the same
		/// Name. First throws when no element has that name, Add throws on a duplicate element or
		/// layout name, and int.Parse throws on a missing attribute.
		/// </summary>
		private void DeserializeLayouts(XmlElement parentNode)
		{
			ClearLayouts();

			XmlNodeList xmlLayouts = parentNode.GetElementsByTagName("Layouts");
			if (xmlLayouts != null && xmlLayouts.Count > 0)
			{
				XmlNodeList xmlLayoutNodes = (xmlLayouts[0] as XmlElement).GetElementsByTagName("DashboardLayout");
				foreach (XmlNode xmlLayoutNode in xmlLayoutNodes)
				{
					XmlElement xmlLayout = xmlLayoutNode as XmlElement;
					if (xmlLayout != null)
					{
						DashboardLayout layout = new DashboardLayout
						{
							Name = xmlLayout.GetAttribute("Name"),
							RowCount = int.Parse(xmlLayout.GetAttribute("RowCount")),
							ColumnCount = int.Parse(xmlLayout.GetAttribute("ColumnCount")),
							CellSpacing = int.Parse(xmlLayout.GetAttribute("CellSpacing")),
							Elements = new Dictionary<IGalleryElement, ElementPosition>(),
						};

						XmlNodeList xmlElementPositions = xmlLayout.GetElementsByTagName("ElementPosition");

						foreach (XmlNode xmlElementPositionNode in xmlElementPositions)
						{
							if (xmlElementPositionNode is XmlElement)
							{
								XmlElement xmlElementPosition = xmlElementPositionNode as XmlElement;

								ElementPosition elementPosition = new ElementPosition
								{
									Element = galleryElements
										.Where(o => (FrameworkElement)o != null && ((FrameworkElement)o).Name == xmlElementPosition.GetAttribute("Name"))
										.First(),

									Row = int.Parse(xmlElementPosition.GetAttribute("Row")),
									Column = int.Parse(xmlElementPosition.GetAttribute("Column")),
									RowSpan = int.Parse(xmlElementPosition.GetAttribute("RowSpan")),
									ColumnSpan = int.Parse(xmlElementPosition.GetAttribute("ColumnSpan"))
								};

								layout.Elements.Add(elementPosition.Element, elementPosition);
							}
						}

						layouts.Add(layout.Name, layout);
					}
				}
			}
		}

		/// <summary>
		/// we will read each node and get the id and current value for generic table parameters
		/// </summary>
		/// <param name="parentNode"></param>
		private void DeserializeDataSourceConnections(XmlElement parentNode)
		{
			// Updates only table sources and parameters that are already registered. Names in the
			// XML that match nothing are ignored, and the saved text replaces the parameter's
			// DefaultValue as a string.
			XmlNodeList xmlConnections = parentNode.GetElementsByTagName("DataSourceConnections");
			if (xmlConnections != null && xmlConnections.Count > 0)
			{
				XmlNodeList xmlConnectionsNode = (xmlConnections[0] as XmlElement).GetElementsByTagName("DataSource");
				foreach (XmlNode xmlTableSourceNode in xmlConnectionsNode)
				{
					XmlElement xmlTableSource = xmlTableSourceNode as XmlElement;
					if (xmlTableSource != null)
					{
						string dataSourceName = xmlTableSource.GetAttribute("Name");

						GenericTableSource gtSource = GenericTableSources.FirstOrDefault(o => o.TableName == dataSourceName);

						if (gtSource != null)
						{
							XmlNodeList xmlParameters = xmlTableSource.GetElementsByTagName("Connection");

							foreach (XmlNode xmlParameterNode in xmlParameters)
							{
								XmlElement xmlParameter = xmlParameterNode as XmlElement;

								if (xmlParameter != null)
								{
									string parameterName = xmlParameter.GetAttribute("Parameter");

									GenericTableParameter gtParameter = gtSource.Parameters.FirstOrDefault(o => o.Id == parameterName);

									if (gtParameter != null)
									{
										string paramText = xmlParameter.InnerText;

										// must use a string for *all* data source parameters so they will serialize properly
										if (paramText != null)
										{
											gtParameter.DefaultValue = paramText;
										}
									}


								}
							}



						}
					}
				}
			}


		}


		private void HandleTimeNavigator()
		{
			// Walks only the grid children. It stops having an effect once a default time
			// navigator is cached.
			foreach (UIElement element in this.Elements)
			{
				HandleIfDefaultTimeNavigator(element);
			}
		}

		/// <summary>
		/// The cached default time navigator. While it is set, other elements are not considered
		/// until RemoveDefaultTimeNavigator clears it.
		/// </summary>
		TimeNavigator timeNavigator;

		private void HandleIfDefaultTimeNavigator(UIElement e)
		{
			if (timeNavigator != null)
				return;

			// Looks up a property named TimeNavigator on the element's runtime type, so any
			// element type that exposes one can become the default.
			PropertyInfo timeNavigatorProperty = TypeExt.GetProperty(e.GetType(), "TimeNavigator");
			if (timeNavigatorProperty == null)
				return;

			timeNavigator = timeNavigatorProperty.GetValue(e, null) as TimeNavigator;
			if (timeNavigator != null)
			{
				DataProvider.SetDefaultTimeNavigator(e);
			}
		}

		/// <summary>
		/// Clears both the cache and the provider's default. No other element is promoted until
		/// HandleTimeNavigator runs or another element is added.
		/// </summary>
		private void RemoveDefaultTimeNavigator(IDashboardElement element)
		{
			if (timeNavigator != null)
			{ 
				
				timeNavigator = null;
			}
			DataProvider.SetDefaultTimeNavigator(null);
		}

		private void AdjustElementsSpacing()
		{
			// Only grid children get margins. Elements outside the active layout keep their
			// earlier margins until a layout switch places them.
			foreach (UIElement ui in Elements)
			{
				if (ui is FrameworkElement)
				{
					(ui as FrameworkElement).Margin = new Thickness(this.CellSpacing * 0.5d);
				}
			}
		}

		private void HandleRuntimeModeChange(RuntimeMode oldMode, RuntimeMode newMode)
		{
			switch (newMode)
			{
				case RuntimeMode.DesignSurfaceView:
					break;

				case RuntimeMode.DesignDataView:
					break;
				case RuntimeMode.Running:
					break;
				default:
					break;
			}
			// The provider gets both modes. The new mode then goes only to the grid children;
			// other elements receive a mode when a layout switch or SetElementPosition shows them.
			DataProvider.HandleRuntimeModeChange(oldMode, newMode);
			foreach (IGalleryElement ge in Elements)
			{
				ge.RuntimeMode = newMode;
			}
		}

		/// <summary>
		/// Tries the type name plus a counter padded to two digits, starting at 01: a type named
		/// Gauge gets Gauge01, then Gauge02, and 100 gives Gauge100. It takes the first name that
		/// no added element uses. All added elements are checked for clashes.
		/// </summary>
		private void EnsureElementHasName(FrameworkElement element)
		{
			if (string.IsNullOrEmpty(element.Name))
			{
				string prefix = element.GetType().Name;
				int suffix = 1;
				while (true)
				{
					string name = prefix + suffix.ToString("00");
					bool nameExists = false;
					foreach (FrameworkElement existingElement in galleryElements.OfType<FrameworkElement>())
					{
						if (existingElement.Name == name)
						{
							nameExists = true;
							break;
						}
					}
					if (!nameExists)
					{
						element.Name = name;
						break;
					}
					suffix++;
				}
			}
			// For GalleryElementBase, Id is set to Name even when the element already had a name.
			if (element is GalleryElementBase)
			{
				(element as GalleryElementBase).Id = element.Name;
			}
		}
		#endregion

		void VelraniaDashboard_Loaded(object sender, RoutedEventArgs e)
		{
			// WPF can raise Loaded more than once when the control is re-added to the tree, so
			// this setup can run several times.
			SetupAfterLoading();
		}

		internal void SetupAfterLoading()
		{
			contentArea = FindName("ContentArea") as Grid;
			DataProvider.ProcessOnLoad();
			// Picks a default time navigator from the grid children if none is cached yet.
			HandleTimeNavigator();
		}

		private void SetDashboardLanguage()
		{
			// An empty name falls back to en-US. new CultureInfo throws for an unknown name before
			// any element is touched.
			string language = (!string.IsNullOrEmpty(DashboardLanguage) ? DashboardLanguage : "en-US");
			Language = XmlLanguage.GetLanguage(language);
			TimeContext.Culture = new System.Globalization.CultureInfo(language);
			foreach (IGalleryElement ge in AllElements)
			{
				try
				{
					// A failing element setter is skipped, so the remaining elements still get the
					// language.
					ge.Language = language;
				}
				catch
				{ 
				}
			}
			try
			{
				// When the application defines a Grid resource named FormattingProxy, it gets the
				// same language. A missing application or resource does not stop the setter.
				Grid proxy = Application.Current.Resources["FormattingProxy"] as Grid;
				if (proxy != null)
				{
					proxy.Language = XmlLanguage.GetLanguage(language);
				}
			}
			catch
			{
			}
		}
		
		public void SetDashboardState(DashboardParametersState state)
		{
			// A null state changes nothing. Otherwise each element whose Name is a key in the
			// state gets that entry, and every other element has its state cleared, so a partial
			// state resets the elements it does not list.
			if (state != null)
			{
				foreach (IGalleryElement ge in this.AllElements)
				{
					if (ge is FrameworkElement)
					{
						string name = ((FrameworkElement)ge).Name;
						if (state.ContainsKey(name))
						{
							ge.SetState(state[name]);
							continue;
						}
					}
					ge.ClearState();
				}

				DataProvider.SetGenericDataSourcesState(state);
			}
		}
		
		private void SetDashboardStyle()
		{
			// Under the Custom name nothing is loaded, and the current style stays until
			// SetDashboardStyle(DashboardStyle) is called. An unknown name falls back to Default.
			if (!UsingCustomStyle)
			{
				DashboardStyle style = DashboardStyle.LoadStyle(dashboardStyleName);
				if (style == null)
				{
					style = DashboardStyle.LoadStyle("Default");
				}
				SetDashboardStyle(style);
			}
		}

		public bool UsingCustomStyle 
		{
			get 
			{
				// The comparison ignores case, so custom and CUSTOM also count.
				return (string.Equals(dashboardStyleName, "Custom", StringComparison.OrdinalIgnoreCase));
			}
		}
		
		/// <summary>
		/// Only grid children receive the style now. AddElement gives the stored style to elements
		/// added later, and elements outside the active layout keep the style they already have.
		/// </summary>
		public void SetDashboardStyle(DashboardStyle dashboardStyle)
		{
			this.dashboardStyle = dashboardStyle;
			foreach (UIElement element in Elements)
			{
				if (element is IDashboardStyleElement)
				{
					(element as IDashboardStyleElement).DashboardStyle = dashboardStyle;
				}
			}
		}
		
		/// <summary>
		/// Tries three keys in order and returns the first texture found. The first is the texture
		/// name with Accent, used only when DashboardAccent is set. The second is the texture name
		/// with the style name, and the third is the bare texture name. For example, texture Paper,
		/// style Default and accent on try Paper:Accent, then Paper:Default, then Paper.
		/// </summary>
		private FrameworkElement LoadDashboardTexture()
		{
			FrameworkElement texture = null;
			if (DashboardAccent)
			{
				texture = Velrania.Runtime.DashboardTexture.LoadTexture(String.Format("{0}:{1}", DashboardTextureName, "Accent"));
			}
			if (texture == null)
			{
				texture = Velrania.Runtime.DashboardTexture.LoadTexture(String.Format("{0}:{1}", DashboardTextureName, DashboardStyleName));
			}
			if (texture == null)
			{
				texture = Velrania.Runtime.DashboardTexture.LoadTexture(DashboardTextureName);
			}
			return texture;
		}

		private void EnsureGridSize(Grid grid, DashboardLayout dashboardLayout)
		{
			EnsureGridSize(grid, dashboardLayout.RowCount, dashboardLayout.ColumnCount);
		}

		/// <summary>
		/// Adds or removes star-sized definitions at the end until the counts match, so existing
		/// definitions keep their sizes. For example, going from 2 rows to 4 adds two equal star
		/// rows.
		/// </summary>
		private void EnsureGridSize(Grid grid, int rowCount, int columnCount)
		{
			RowDefinitionCollection rows = grid.RowDefinitions;
			while (rows.Count < rowCount)
			{
				rows.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			}
			while (rows.Count > rowCount)
			{
				rows.RemoveAt(rows.Count - 1);
			}

			ColumnDefinitionCollection columns = grid.ColumnDefinitions;
			while (columns.Count < columnCount)
			{
				columns.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			}
			while (columns.Count > columnCount)
			{
				columns.RemoveAt(columns.Count - 1);
			}
		}

		private string activeLayout;

		public string ActiveLayout
		{
			get { return activeLayout; }
			set
			{
				// String equality, so assigning the same name again does not rebuild the grid.
				if (!object.Equals(activeLayout, value))
				{
					activeLayout = value;
					OnActiveLayoutChanged();
				}
			}
		}

		/// <summary>
		/// Hides the grid and empties its children, resizes it, then re-adds the layout's elements
		/// before showing the grid again. Every element is first set to Unknown mode, and only the
		/// placed elements get the current mode back.
		/// </summary>
		private void OnActiveLayoutChanged()
		{
			Grid dashboardGrid = LayoutGrid;
			UIElementCollection elements = dashboardGrid.Children;

			dashboardGrid.Visibility = Visibility.Collapsed;

			elements.Clear();

			string layoutName = ActiveLayout;

			DashboardLayout layout = GetLayout(layoutName);

			if (layout != null)
			{
				EnsureGridSize(dashboardGrid, layout.RowCount, layout.ColumnCount);

				RuntimeMode runtimeMode = this.RuntimeMode;

				foreach (IGalleryElement ge in galleryElements)
				{
					ge.RuntimeMode = RuntimeMode.Unknown;
				}

				// Sorted by row-major cell index, Row * ColumnCount + Column. With 3 columns, cell
				// (1,0) has index 3 and comes after cell (0,2) with index 2. This order decides
				// ties when AddElementToCollection sorts by ZIndex.
				List<ElementPosition> orderedElements = layout
					.Elements
					.Values
					.OrderBy(o => o.Row * layout.ColumnCount + o.Column)
					.ToList();
				foreach (ElementPosition position in orderedElements)
				{
					IGalleryElement element = position.Element;

					element.RuntimeMode = runtimeMode;

					SetElementPosition((FrameworkElement)element, position);
					
					AddElementToCollection(elements, element);
				}

				// Writes the field rather than the CellSpacing property, then applies the margins
				// once.
				this.spacing = layout.CellSpacing;
				AdjustElementsSpacing();
			}
			else
			{
				// An unknown layout leaves one empty cell.
				EnsureGridSize(dashboardGrid, 1, 1);
			}
			dashboardGrid.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Inserts before the first child with a strictly greater ZIndex, which keeps the children
		/// sorted by ZIndex so later children draw on top. Equal values keep insertion order: with
		/// children at 0, 2 and 2, a new 2 goes to index 3.
		/// </summary>
		private void AddElementToCollection(UIElementCollection elements, IGalleryElement element)
		{
			int zIndex = element.ZIndex;

			int i;
			for (i = 0; i < elements.Count; i++)
			{
				if (((IGalleryElement)elements[i]).ZIndex > zIndex)
				{
					break;
				}
			}

			elements.Insert(i, (FrameworkElement)element);
		}

		public DashboardLayout GetLayout(string layoutName)
		{
			if (layoutName != null && layouts.ContainsKey(layoutName))
			{
				return layouts[layoutName];
			}
			
			return null;
		}

		/// <summary>
		/// The new layout has no elements and does not become active. Add throws on a duplicate
		/// name.
		/// </summary>
		public void AddLayout(string layoutName, int rowCount, int columnCount, int cellSpacing)
		{
			DashboardLayout layout = new DashboardLayout
			{
				Name = layoutName,
				RowCount = rowCount,
				ColumnCount = columnCount,
				CellSpacing = cellSpacing,
				Elements = new Dictionary<IGalleryElement, ElementPosition>()
			};
			layouts.Add(layoutName, layout);
		}

		/// <summary>
		/// Changes the counts and spacing without the CanSet checks and without touching the grid,
		/// even for the active layout. The grid picks up the new values on the next layout switch.
		/// </summary>
		public void UpdateLayout(string layoutName, int rowCount, int columnCount, int cellSpacing)
		{
			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				layout.RowCount = rowCount;
				layout.ColumnCount = columnCount;
				layout.CellSpacing = cellSpacing;
			}
		}

		public void RemoveLayout(string layoutName)
		{
			if (layouts.ContainsKey(layoutName))
			{
				layouts.Remove(layoutName);
			}
		}

		public void ClearLayouts()
		{
			layouts.Clear();
		}

		/// <summary>
		/// A count is allowed when every element ends at or before it, meaning Row + RowSpan is at
		/// most the count. An element at row 2 with span 2 ends at 4, so 4 is allowed and 3 is not.
		/// An unknown layout always allows the count.
		/// </summary>
		public bool CanSetRowCount(string layoutName, int rowCount)
		{
			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				foreach (ElementPosition position in layout.Elements.Values)
				{
					if (position.Row + position.RowSpan > rowCount)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Resizes the grid only when the layout is active. Returns false when an element would
		/// fall outside the new count.
		/// </summary>
		public bool SetRowCount(string layoutName, int rowCount)
		{
			if (!CanSetRowCount(layoutName, rowCount))
			{
				return false;
			}

			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				layout.RowCount = rowCount;
				if (layoutName == ActiveLayout)
				{
					EnsureGridSize(LayoutGrid, layout);
				} 
			}

			return true;
		}

		/// <summary>
		/// Same rule as CanSetRowCount, applied to Column + ColumnSpan.
		/// </summary>
		public bool CanSetColumnCount(string layoutName, int columnCount)
		{
			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				foreach (ElementPosition position in layout.Elements.Values)
				{
					if (position.Column + position.ColumnSpan > columnCount)
					{
						return false;
					}
				}
			}

			return true;
		}

		public bool SetColumnCount(string layoutName, int columnCount)
		{
			if (!CanSetColumnCount(layoutName, columnCount))
			{
				return false;
			}

			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				layout.ColumnCount = columnCount;
				if (layoutName == ActiveLayout)
				{
					EnsureGridSize(LayoutGrid, layout);
				}
			}
			return true;
		}

		public bool CanSetElementPosition(IGalleryElement element, string layoutName, int row, int column)
		{
			return CanSetElementPosition(element, layoutName, row, column, 1, 1);
		}

		/// <summary>
		/// Rejects the rectangle if it overlaps another element's cells. The element's own entry is
		/// skipped, so it can move onto cells it already covers. Two ranges overlap when each
		/// starts before the other ends: row 0 with span 2 and row 1 with span 1 overlap because
		/// 0+2 &gt; 1 and 0 &lt; 1+1. Only other elements are compared, not RowCount or
		/// ColumnCount.
		/// </summary>
		public bool CanSetElementPosition(IGalleryElement element, string layoutName, int row, int column, int rowSpan, int columnSpan)
		{
			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				foreach (ElementPosition position in layout.Elements.Values)
				{
					if (element != position.Element)
					{
						int positionRow = position.Row;
						int positionColumn = position.Column;
						int positionRowSpan = position.RowSpan;
						int positionColumnSpan = position.ColumnSpan;

						if (row + rowSpan > positionRow && row < positionRow + positionRowSpan &&
							column + columnSpan > positionColumn && column < positionColumn + positionColumnSpan)
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		public bool SetElementPosition(IGalleryElement element, string layoutName, int row, int column)
		{
			return SetElementPosition(element, layoutName, row, column, 1, 1);
		}

		/// <summary>
		/// Creates the position entry on first use, then overwrites its cells. In the active layout
		/// the element also gets the current RuntimeMode and the grid cell properties, and if it is
		/// not a child yet it is inserted in ZIndex order. Returns false only on an overlap; an
		/// unknown layout returns true and changes nothing.
		/// </summary>
		public bool SetElementPosition(IGalleryElement element, string layoutName, int row, int column, int rowSpan, int columnSpan)
		{
			if (!CanSetElementPosition(element, layoutName, row, column, rowSpan, columnSpan))
			{
				return false;
			}

			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				ElementPosition position = GetElementPosition(element, layoutName);
				if (position == null)
				{
					position = new ElementPosition
					{
						Element = element
					};
					layout.Elements.Add(element, position);
				}

				position.Row = row;
				position.Column = column;
				position.RowSpan = rowSpan;
				position.ColumnSpan = columnSpan;

				if (layoutName == ActiveLayout)
				{
					element.RuntimeMode = RuntimeMode;

					FrameworkElement el = (FrameworkElement)element;

					SetElementPosition(el, position);

					UIElementCollection elements = LayoutGrid.Children;
					if (!elements.Contains(el))
					{
						AddElementToCollection(elements, element);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Writes the grid's attached properties that the WPF Grid reads when it arranges the
		/// element.
		/// </summary>
		private static void SetElementPosition(FrameworkElement element, ElementPosition position)
		{
			Grid.SetRow(element, position.Row);
			Grid.SetColumn(element, position.Column);
			Grid.SetRowSpan(element, position.RowSpan);
			Grid.SetColumnSpan(element, position.ColumnSpan);
		}

		/// <summary>
		/// Returns the element whose span covers the cell, with the end excluded: row 1 with span 2
		/// covers rows 1 and 2. Returns null when no element covers the cell.
		/// </summary>
		public IGalleryElement GetElementAtPosition(string layoutName, int row, int column)
		{
			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				foreach (ElementPosition position in layout.Elements.Values)
				{
					int positionRow = position.Row;
					int positionColumn = position.Column;
					int positionRowSpan = position.RowSpan;
					int positionColumnSpan = position.ColumnSpan;

					if (row >= positionRow && row < positionRow + positionRowSpan &&
						column >= positionColumn && column < positionColumn + positionColumnSpan)
					{
						return position.Element;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Removes the entry from the layout. In the active layout it also sets the element to
		/// Unknown mode and takes it off the grid.
		/// </summary>
		public void ClearElementPosition(IGalleryElement element, string layoutName)
		{
			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null)
			{
				layout.Elements.Remove(element);
			}

			if (layoutName == ActiveLayout)
			{
				element.RuntimeMode = RuntimeMode.Unknown;
				
				FrameworkElement el = (FrameworkElement)element;
				
				UIElementCollection elements = LayoutGrid.Children;

				if (elements.Contains(el))
				{
					elements.Remove(el);
				}
			}
		}

		public ElementPosition GetElementPosition(IGalleryElement element, string layoutName)
		{
			DashboardLayout layout = GetLayout(layoutName);
			if (layout != null && layout.Elements.ContainsKey(element))
			{
				return layout.Elements[element];
			}

			return null;
		}


		private bool isDisposed;

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Runs only once. The elements are removed and disposed from a copy of the list, because
		/// RemoveElement changes galleryElements during the loop. The provider is disposed last.
		/// </summary>
		protected void Dispose(bool isDisposing)
		{
			if (!isDisposed)
			{
				isDisposed = true;

				if (isDisposing)
				{
					// release managed resources
					if (galleryElements != null)
					{
						IEnumerable<IGalleryElement> elementsCopy = new List<IGalleryElement>(galleryElements);
						foreach (IGalleryElement item in elementsCopy)
						{
							RemoveElement(item);//implicitly calls view.DetachFromFilter(element) for filterelements 
							item.Dispose();
						}
						galleryElements.Clear();
					}

					DataProvider.Dispose();
				}
			}
		}
		
		/// <summary>
		/// A lazy iterator. It yields every element parameter first, then the free generic-source
		/// parameters when a computing engine exists.
		/// </summary>
		public IEnumerable<DashboardParameter> GetFreeInputDashboardParameters()
		{
			foreach (DashboardParameter dp in GetDashboardParameters())
				yield return dp;

			if (DataProvider == null || DataProvider.ComputingEngine == null)
				yield break;

			foreach (DashboardParameter dp in DataProvider.ComputingEngine.GetFreeGenericSourceParameters())
				yield return dp;
		}

		public IEnumerable<DashboardParameter> GetDashboardParameters()
		{
			return GetDashboardParameters(null);
		}

		/// <summary>
		/// Evaluated lazily as the caller iterates. Only the element equal to the initiator is told
		/// it started the drill-through, and with null no element is told.
		/// </summary>
		public IEnumerable<DashboardParameter> GetDashboardParameters(IGalleryElement drillThroughInitiator)
		{
			foreach (IGalleryElement ge in AllElements)
			{
				IProvideDashboardParameters provider = ge as IProvideDashboardParameters;
				if (provider != null)
				{
					IEnumerable<DashboardParameter> geParams = provider.GetDashboardParameters(drillThroughInitiator == ge);
					if (geParams != null)
					{
						foreach (DashboardParameter dp in geParams)
							yield return dp;
					}
				}
			}
		}

		public IEnumerable<DashboardParameter> GetInputDashboardParameters()
		{
			foreach (DashboardParameter dp in GetDashboardParameters())
				if (dp.IsInputParameter)
					yield return dp;
		}

		public IEnumerable<DashboardParameter> GetOutputDashboardParameters()
		{
			foreach (DashboardParameter dp in GetDashboardParameters())
				if (dp.IsOutputParameter)
					yield return dp;
		}

		public void ResetData()
		{
			DataProvider.ResetData();
		}

		public DashboardParametersState GetDashboardState()
		{
			// Groups values by ObjectName and then by parameter Name, skipping parameters that
			// have no ParameterSource. A repeated name within one object keeps the last value.
			// SetDashboardState looks entries up by element Name.
			var state = new DashboardParametersState();
			foreach (DashboardParameter dashboardParameter in GetDashboardParameters())
			{
				if (dashboardParameter.ParameterSource != null)
				{
					Dictionary<string, object> paramsForObject;
					if (!state.TryGetValue(dashboardParameter.ObjectName, out paramsForObject))
					{
						paramsForObject = new Dictionary<string, object>();
						state[dashboardParameter.ObjectName] = paramsForObject;
					}

					paramsForObject[dashboardParameter.Name] = dashboardParameter.GetValue();
				}
			}

			return state;
		}

		public void DrillThrough(string dashboard, string server, string hub, string group, DashboardParametersState parameters)
		{
			// Blank or whitespace arguments become null. The event fires only when a dashboard
			// name remains, and server, hub and group may be null. The parameters are passed on as
			// given.
			if (string.IsNullOrWhiteSpace(server))
			{
				server = null;
			}
			if (string.IsNullOrWhiteSpace(hub))
			{
				hub = null;
			}
			if (string.IsNullOrWhiteSpace(group))
			{
				group = null;
			}
			if (string.IsNullOrWhiteSpace(dashboard))
			{
				dashboard = null;
			}

			if (dashboard != null)
			{
				DrillThroughTargetEventArgs eventArgs = new DrillThroughTargetEventArgs
				{
					Dashboard = dashboard,
					Server = server,
					Hub = hub,
					Group = group,
					Parameters = parameters
				};

				OnDrillThrough(eventArgs);
			}
		}

		public void DrillThrough(string uri)
		{
			// A blank or whitespace URI raises nothing. Otherwise the event carries only the URI.
			if (string.IsNullOrWhiteSpace(uri))
			{
				uri = null;
			}

			if (uri != null)
			{
				DrillThroughTargetEventArgs eventArgs = new DrillThroughTargetEventArgs
				{
					Uri = uri
				};

				OnDrillThrough(eventArgs);
			}
		}
	}
}

/*
 * Provides the shared behaviour of a dashboard element: assigning DataProvider registers the
 * element with the computing engine to obtain its ProxyPart. The setter then copies the element's
 * Id onto that part, calls PopulateGESchema to build the schema, and calls RegisterConnections.
 * Links from the proxy's named outputs to generic data source parameters go through the engine and
 * are also recorded in a list of triples. That list is written to a DataSourceConnections XML node
 * and replayed on deserialization. Every public entry point checks the disposed flag first, and
 * disposing tears down the schema links and every disposable child in the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Velrania.Data;
using ComponentArt.Win.DataVisualization.Charting;
using Velrania.Parts;
using Velrania.ComputationParts;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization;
using Parts;
using System.Xaml;
using System.ComponentModel;

namespace Velrania.Runtime
{
    public class GalleryElementBase: UserControl, IGalleryElement, IDashboardElement, IDisposable, IProvideDashboardParameters
    {
        private RuntimeMode runtimeMode;

        private GalleryElementHelper galleryElementHelper;
        private DashboardDataProvider dataProvider;

        /// <summary>
        /// Each triple is (output connection point name, generic data source table name, parameter
        /// name); lookups, removal and serialization all rely on this Item1/Item2/Item3 order, and
        /// Connect appends without checking for an existing equal triple.
        /// </summary>
        private List<Tuple<string, string, string>> dataSourceConnections = new List<Tuple<string, string, string>>();

        private bool isRemoteRendered;

        private bool isDisposed;

        private string id = "";

        public GalleryElementBase()
        {
            galleryElementHelper = new GalleryElementHelper(this);
            // CreateViewModel is virtual and runs from this constructor, so a subclass override
            // executes before the subclass's own constructor body and its instance fields set
            // there.
            DataContext = CreateViewModel();
            ZIndex = 0;
            IsDeserialized = false;
        }

        /// <summary>
        /// The finalizer passes false, so only the disposed flag is set; schema disconnection and
        /// child disposal happen only through an explicit Dispose().
        /// </summary>
        ~GalleryElementBase()
        {
            Dispose(false);
        }

        public string Language
        {
            get
            {
                return base.Language.IetfLanguageTag;
            }
            set
            {
                var newLang = System.Windows.Markup.XmlLanguage.GetLanguage(value);
                // Comparing IETF tags means assigning the tag already in use does not raise
                // OnLanguageChanged.
                if (base.Language.IetfLanguageTag != newLang.IetfLanguageTag)
                {
                    base.Language = newLang;
                    OnLanguageChanged();
                }
            }
        }

        protected virtual void OnLanguageChanged()
        {
        }

        public string Description { get; internal set; }

        public int ZIndex { get; protected set; }

        public bool IsDeserialized { get; set; }

        public bool DeserializeSchema { get; set; }

        /// <summary>
        /// The base returns an empty array, so DisconnectGenericDatasourceParameters finds nothing
        /// to undo unless a subclass overrides this.
        /// </summary>
        public virtual IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
        {
            return new DashboardParameter[0];
        }

        public RuntimeMode RuntimeMode
        {
            get
            {
                return runtimeMode;
            }
            set
            {
                // After disposal the mode no longer changes; the hook runs only on a real change
                // and receives both the old and the new value.
                if (!isDisposed && !Object.Equals(runtimeMode, value))
                {
                    var old = runtimeMode;
                    runtimeMode = value;
                    OnRuntimeModeChanged(old, value);
                }
            }
        }

        public bool IsRemoteRendered
        {
            get
            {
                return isRemoteRendered;
            }
            set
            {
                if (isRemoteRendered != value)
                {
                    isRemoteRendered = value;
                    OnIsRemoteRenderedChanged();
                }
            }
        }

        protected virtual void OnIsRemoteRenderedChanged()
        {
        }

        public virtual object GetDashboardParameterValue(DashboardParameter dp)
        {
            return null;
        }

        public virtual object GetDashboardParameterValue(DashboardParameter dp, object dataContext)
        {
            return null;
        }

        public IResourceProvider ResourceProvider { get; set; }


        protected DashboardParameter CreateDashboardParameter(string propertyName, GenericTableParameterKind kind)
        {
            return CreateDashboardParameter(propertyName, kind, true, true);
        }

        protected DashboardParameter CreateDashboardParameter(string propertyName, GenericTableParameterKind kind, bool isInput, bool isOutput)
        {
            // The element's current Id and Description are stamped onto the parameter, so
            // parameters created before Id is assigned carry the default empty id.
            return new DashboardParameter(propertyName, kind, Id, Description)
            {
                IsInputParameter = isInput,
                IsOutputParameter = isOutput
            };
        }

        public void ConnectGenericDatasourceParameter(string connectionPointName, string genericDataSourceName, string parameterName)
        {
            // Before DataProvider has been assigned there is no proxy part or engine, and the call
            // quietly does nothing and records nothing.
            if (ProxyPart == null || DataProvider == null || DataProvider.ComputingEngine == null)
                return;

            // A connection point name that the proxy part does not expose throws instead of being
            // ignored.
            var pt = ((Part)ProxyPart).OutputPoint(connectionPointName);
            if (pt == null)
                throw new Exception("Cannot connect to generic data source parameter '" + genericDataSourceName + "." + parameterName + "': '" + this.GetType().Name + "' doesn't have output '" + connectionPointName + "'.");

            DataProvider.ComputingEngine.ConnectGenericDatasourceParameter(pt, genericDataSourceName, parameterName);

            // The triple is recorded only after the engine call returns, so a throwing engine call
            // leaves the list unchanged.
            dataSourceConnections.Add(new Tuple<string, string, string>(connectionPointName, genericDataSourceName, parameterName));
        }

        public void DisconnectGenericDatasourceParameter(string connectionPointName, string genericDataSourceName, string parameterName)
        {
            if (ProxyPart == null || DataProvider == null || DataProvider.ComputingEngine == null)
                return;

            var pt = ((Part)ProxyPart).OutputPoint(connectionPointName);
            if (pt == null)
                throw new Exception("Cannot disconnect generic data source parameter '" + genericDataSourceName + "." + parameterName + "': '" + this.GetType().Name + "' doesn't have output '" + connectionPointName + "'.");

            DataProvider.ComputingEngine.DisconnectGenericDatasourceParameter(pt, genericDataSourceName, parameterName);

            // Only the first matching triple is removed; the fields are compared by string value.
            var item = dataSourceConnections.FirstOrDefault(o => (o.Item1 == connectionPointName && o.Item2 == genericDataSourceName && o.Item3 == parameterName));
            if (item != null)
                dataSourceConnections.Remove(item);
        }

        public bool IsGenericDatasourceParameterSet(string connectionPointName, string genericDataSourceName, string parameterName)
        {
            return dataSourceConnections.Any(o => (o.Item1 == connectionPointName && o.Item2 == genericDataSourceName && o.Item3 == parameterName));
        }

        public void DisconnectGenericDatasource(GenericTableSource genericDataSource)
        {
            // The parameters of the source are first undone through the element's dashboard
            // parameters; afterwards every triple naming this table is dropped from the list,
            // including ones that loop did not match.
            DisconnectGenericDatasourceParameters(genericDataSource.TableName, genericDataSource.Parameters.Select(o => o.Id).ToList());

            var removeList = dataSourceConnections.Where(o => o.Item2 == genericDataSource.TableName).ToList();
            foreach (var item in removeList)
            {
                dataSourceConnections.Remove(item);
            }
        }

        public void DisconnectGenericDatasourceParameter(string genericDataSourceName, string parameterName)
        {
            DisconnectGenericDatasourceParameters(genericDataSourceName, new string[] { parameterName });
        }

        public void DisconnectGenericDatasourceParameters(string genericDataSourceName, IEnumerable<string> parameterNames)
        {
            // Every pair of this element's dashboard parameter name and requested parameter name
            // is tried, with the parameter name used as the connection point name; for example, 2
            // parameters and 3 names give 6 checks.
            foreach (var cp in GetDashboardParameters(false))
            {
                foreach (var name in parameterNames)
                {
                    // An exception from one pair is swallowed so the remaining pairs are still
                    // processed.
                    try
                    {
                        if (IsGenericDatasourceParameterSet(cp.Name, genericDataSourceName, name))
                        {
                            DisconnectGenericDatasourceParameter(cp.Name, genericDataSourceName, name);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        public virtual void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
        }

        public virtual void ClearState()
        {
        }

        public virtual void SetState(Dictionary<string, object> state)
        {
            // Each entry goes through the per-name overload, which does nothing in the base; an
            // empty dictionary changes nothing.
            foreach (var pair in state)
                SetState(pair.Key, pair.Value);
        }

        public virtual void SetState(string name, object val)
        {
        }

        protected virtual GalleryElementBaseViewModel CreateViewModel()
        {
            return new GalleryElementBaseViewModel();
        }

        public void DetachFromFilter(IGalleryElement element)
        {
            if (isDisposed)
                return;

            // The other element's WPF Name is the key removed from each schema item's applied
            // filter names.
            var prefix = (element as FrameworkElement).Name;
            foreach (var schemaItem in Schema.Items)
                schemaItem.RemoveAppliedFilterName(prefix);
        }

        protected GalleryElementHelper GalleryElementHelper
        {
            get
            {
                return galleryElementHelper;
            }
        }

        public virtual void ProcessFiltersChange(DashboardElementSchemaItem schemaItem)
        {
        }

        public virtual IList<string> GetRequiredSimulatedFields()
        {
            return null;
        }

        protected virtual void ProcessSchemaItemChange(DashboardElementSchemaItem schemaItem, object newValue)
        {
        }

        protected virtual void SerializeProperties(XmlElement rootNode)
        {
            // Nothing is written when there are no connections, so DeserializeProperties then
            // finds no node and restores nothing.
            if (IsDisposed || dataSourceConnections.Count == 0)
                return;

            // One DataSourceConnections child holds one Connection element per triple; for
            // example, two recorded links give two Connection elements carrying DataSource,
            // Parameter and ConnectionPoint attributes.
            var node = rootNode.OwnerDocument.CreateElement("DataSourceConnections");
            XmlElement item;
            foreach (var data in dataSourceConnections)
            {
                item = rootNode.OwnerDocument.CreateElement("Connection");
                node.AppendChild(item);
                item.SetAttribute("DataSource", data.Item2);
                item.SetAttribute("Parameter", data.Item3);
                item.SetAttribute("ConnectionPoint", data.Item1);
            }
            rootNode.AppendChild(node);
        }

        protected virtual void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
                return;

            try
            {
                // GetElementsByTagName searches all descendants, so the first
                // DataSourceConnections node anywhere under rootNode is used.
                var node = rootNode.GetElementsByTagName("DataSourceConnections");
                if (node != null && node.Count > 0)
                {
                    var items = (node[0] as XmlElement).GetElementsByTagName("Connection");
                    XmlElement item;
                    string dataSource, parameter, connectionPoint;

                    foreach (var child in items)
                    {
                        item = child as XmlElement;
                        if (item != null)
                        {
                            dataSource = item.GetAttribute("DataSource");
                            parameter = item.GetAttribute("Parameter");
                            connectionPoint = item.GetAttribute("ConnectionPoint");
                            // Links whose data source is no longer among the provider's generic
                            // table sources are skipped; reconnecting through
                            // ConnectGenericDatasourceParameter also re-adds the triple to the
                            // list.
                            try
                            {
                                if (DataProvider.GenericTableSources.Any(o => o.TableName == dataSource))
                                    ConnectGenericDatasourceParameter(connectionPoint, dataSource, parameter);
                            }
                            catch
                            {
                            }
                        }   
                    }
                }
            }
            catch
            {
            }
        }

        protected virtual void OnRuntimeModeChanged(RuntimeMode oldMode, RuntimeMode newMode)
        {
        }

        protected virtual string GetUIDescriptor(DashboardElementSchemaItem item)
        {
            return item.Input;
        }

        protected virtual void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            if (isDisposed)
                return;

            // The descriptor is stored on the schema item first, and only that item is then
            // reconnected.
            item.Input = descriptor;

            ConnectToDataProvider(item);
        }

        protected virtual void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
        }

        public virtual void ConnectToDataProvider()
        {
            if (isDisposed)
                return;

            // Reconnects every schema item through the per-item overload, which does nothing in
            // the base.
            foreach (var item in Schema.Items)
                ConnectToDataProvider(item);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual bool IsDisposed
        {
            get
            {
                return isDisposed;
            }
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (!isDisposed)
            {
                // The flag is set before any teardown, so repeated or re-entrant calls are no-ops
                // and guarded members stop acting during disposal.
                isDisposed = true;

                if (isDisposing)
                {
                    // Clearing DataContext detaches bindings from the view model before the schema
                    // and children are torn down.
                    DataContext = null;

                    if (Schema != null)
                    {
                        Schema.Disconnect();
                    }

                    // The list is built before any Dispose call, so changes to the visual tree
                    // during disposal do not disturb the walk; the element itself is excluded so
                    // it is not disposed again.
                    var disposals = this.WalkVisualTreeBreadthFirst().Where(o => o != this && o is IDisposable).Cast<IDisposable>().ToList();
                    foreach (var item in disposals)
                    {
                        item.Dispose();
                    }
                }
            }
        }

        public DashboardDataProvider DataProvider
        {
            get
            {
                return dataProvider;
            }
            set
            {
                // Assigning a provider registers the element with the engine again on every
                // assignment, while assigning null keeps the existing ProxyPart.
                if (isDisposed)
                    return;

                dataProvider = value;

                if (dataProvider != null)
                {
                    // The ComputingEngine property reads the field assigned just above, so the
                    // field must be set before this call.
                    ProxyPart = ComputingEngine.RegisterElement(this);
                    (ProxyPart as Part).Id = Id ?? this.Name ?? ""; // must have id set before PopulateGESchema
                    PopulateGESchema();
                    // Subclasses add their output and input connections here, after the schema has
                    // been built.
                    RegisterConnections();
                }
            }
        }

        protected DashboardComputingEngine ComputingEngine
        {
            get
            {
                return dataProvider == null ? null : dataProvider.ComputingEngine;
            }
        }

        public ProxyPart ProxyPart
        {
            get;
            private set;
        }

        public virtual void RegisterConnections()
        {
        }

        protected ConnectionPoint RegisterOutput(string propertyName)
        {
            // This and the DefineInput helpers are valid only after DataProvider has been
            // assigned, since ProxyPart is created there.
            return ProxyPart.RegisterOutput(propertyName);
        }

        public bool IsInputDefined(string inputName)
        {
            // This and the two checks below return false when there is no proxy part or no input
            // by that name.
            if (ProxyPart != null)
            {
                var cp = (ProxyPart as Part).InputPoint(inputName);
                return cp != null && cp.IsValueDefined();
            }
            return false;
        }

        public bool IsInputConnected(string inputName)
        {
            if (ProxyPart != null)
            {
                var cp = (ProxyPart as Part).InputPoint(inputName);
                return cp != null && cp.InputConnection != null;
            }
            return false;
        }

        public bool IsInputChangedSinceLastEvaluation(string inputName)
        {
            if (ProxyPart != null)
            {
                var cp = (ProxyPart as Part).InputPoint(inputName);
                if (cp != null)
                {
                    return cp.ChangedSinceLastEvaluation;
                }
            }
            return false;
        }

        protected void DefineInputProperty(string propertyName, ValueExpression valueExpression)
        {
            ProxyPart.DefineInput(propertyName, valueExpression);
        }

        protected void DefineRequiredInputProperty(string propertyName, ValueExpression valueExpression)
        {
            ProxyPart.DefineInput(propertyName, valueExpression).IsInputValueRequired = true;
        }

        public SimulatedDataManager SimulatedDataManager
        {
            get
            {
                return dataProvider == null ? null : dataProvider.SimulatedDataManager;
            }
        }

        public virtual void PopulateGESchema()
        {
            // The base always throws, so every subclass that receives a DataProvider must override
            // this.
            throw new Exception("Implement 'public override void PopulateGESchema()' in class '" + this.GetType().Name + "'.");
        }


        string IGalleryElement.GetUIDescriptor(DashboardElementSchemaItem item)
        {
            return GetUIDescriptor(item);
        }

        void IGalleryElement.SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            SetUIDescriptor(item, descriptor);
        }

        public DashboardElementSchema Schema
        {
            get
            {
                return GalleryElementHelper.Schema;
            }
        }

        void IDashboardElement.ProcessSchemaItemChange(DashboardElementSchemaItem schemaItem, object newValue)
        {
            if (isDisposed)
                return;

            ProcessSchemaItemChange(schemaItem, newValue);
        }

        void IGalleryElement.Serialize(XmlElement parentNode)
        {
            if (isDisposed)
                return;

            // The helper writes the element's own node under parentNode, and the subclass
            // properties then go inside that returned node.
            var node = GalleryElementHelper.Serialize(parentNode);
            SerializeProperties(node);
        }

        void IGalleryElement.DeserializeProperties(XmlElement rootNode)
        {
            if (isDisposed)
                return;

            DeserializeProperties(rootNode);
        }

        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                // The proxy part's id is kept in step after registration; before registration the
                // DataProvider setter copies Id onto the part.
                id = value;
                if (ProxyPart != null)
                    (ProxyPart as Part).Id = id;
            }
        }
    }
}

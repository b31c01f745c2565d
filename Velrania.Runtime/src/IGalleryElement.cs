/*
 * Sets the contract a dashboard gallery uses to host an element, on top of the schema and
 * data-provider members of IDashboardElement, and the element must also be disposable. RuntimeMode
 * tells an element whether its gallery is showing the design surface, the design data view or a
 * running dashboard. Elements carry an id that is unique in the gallery, a z-index, a language and
 * a shared resource provider for assets. They write their properties to XML and read them back;
 * the IsDeserialized and DeserializeSchema flags record and steer that step. The gallery also
 * clears or sets element state, forwards filter changes and UI descriptors per schema item, and
 * asks the element to connect to its default data provider.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Velrania.Runtime
{
    /// <summary>
    /// Defines the dashboard gallery to which an element is currently rendered in,
    /// or will be rendered in.
    /// </summary>
    public enum RuntimeMode 
    {
        /// <summary>
        /// Being the zero value, Unknown is what an unassigned RuntimeMode field holds.
        /// </summary>
        Unknown = 0,
        // This mode means the element is currently been rendered in a gallery that is in the design surface view mode
        DesignSurfaceView = 1,
        // This mode means the element is currently been rendered in a gallery that is in the design Data view mode
        DesignDataView = 2,
        // This mode means the element is currently been rendered in a gallery that is in Running mode
        Running = 3,
    }

    /// <summary>
    /// A dashboard element that can exist in a dashboard gallery.
    /// </summary>
    public interface IGalleryElement : IDashboardElement, IDisposable
    {
        /// <summary>
        /// Gets or sets the id property which is a string id for this element.
        /// </summary>
        /// <value>The id value of this element (must be unique inside a dashboard gallery).</value>
        string Id { get; set; }

        /// <summary>
        /// Gets the Z-Index property that defines how this element is placed along the 
        /// canvas's vertical axis (Z-Axis)
        /// </summary>
        /// <value>The z-index value of the element.</value>
        int ZIndex { get; }

        /// <summary>
        /// Gets or sets the language to which this element will be locale sensitive in.
        /// </summary>
        /// <value>The language/locale code to format displayed strings.</value>
        string Language { get; set; }

        /// <summary>
        /// Gets or sets the mode in which this element is rendered.
        /// </summary>
        /// <value>The RuntimeMode enum that determines in which mode this element is rendered in.</value>
        RuntimeMode RuntimeMode { get; set; }    
        
        /// <summary>
        /// Gets or sets the cross assets resource provider.
        /// </summary>
        /// <value>The resource provider object.</value>
        IResourceProvider ResourceProvider { get; set; }

        /// <summary>
        /// Serializes this element's properties to the passed in XML node (as a child of the passed in node)
        /// </summary>
        /// <param name="parentNode">The parent node to serialize properties to.</param>
        void Serialize(XmlElement parentNode);

        /// <summary>
        /// Gets or sets a value indicating whether this element is deserialized.
        /// </summary>
        /// <value><c>true</c> if is deserialized; otherwise, <c>false</c>.</value>
        bool IsDeserialized { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to deserialize schema when this element gets processed.
        /// </summary>
        /// <value><c>true</c> if schema deserialization is enabled; otherwise, <c>false</c>.</value>
        bool DeserializeSchema { get; set; }

        /// <summary>
        /// Deserializes this element's properties from the passed in XML node.
        /// </summary>
        /// <param name="rootNode">The root node to deserialize properties from.</param>
        void DeserializeProperties(XmlElement rootNode);

        /// <summary>
        /// Clears the state associated with this element.
        /// </summary>
        void ClearState();

        /// <summary>
        /// Sets the dashboard element state based on the passed in string to string dictionary.
        /// </summary>
        /// <param name="state">The new state object to set this element state to.</param>
        void SetState(Dictionary<string, object> state);

        /// <summary>
        /// Processes the filters change that happens on the galley components
        /// passed in - if there is multiple value filters - e.g. filters whose
        /// SelectedValueString gets set with a comma separated list of striings -
        /// we may optimize by simply processing the last item.
        /// </summary>
        void ProcessFiltersChange(DashboardElementSchemaItem item);

        /// <summary>
        /// For single values returns a string descriptor. For multivalues returns comma separated descriptors
        /// </summary>
        string GetUIDescriptor(DashboardElementSchemaItem item);

        /// <summary>
        /// Sets the UI descriptor.
        /// </summary>
        /// <param name="item">The item.</param>
        void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor);
                
        /// <summary>
        /// Connects to data provider the element to the default data provider.
        /// </summary>
        void ConnectToDataProvider();

        /// <summary>
        /// Unlike ZIndex, this flag has a setter, so the gallery as well as the element can change
        /// it.
        /// </summary>
        bool IsRemoteRendered { get; set; }
    }
}

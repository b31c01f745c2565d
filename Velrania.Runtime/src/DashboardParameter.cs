/*
 * Binds a parameter name and kind to a named object, reads the current value through an optional
 * IProvideDashboardParameters source, and saves or restores the binding as a DashboardParameter
 * XML element. Only the name, kind, object name and description are written. A restored parameter
 * therefore has no source and has both input and output flags set to true.
 * DashboardParametersState is a plain two-level dictionary that holds parameter values by object
 * name and then by parameter name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using ComponentArt.Win.DataVisualization;

using Velrania.Data;

namespace Velrania.Runtime
{
    #region Parameter

    /// <summary>
    /// A dashboard parameter represents a named identifier bound to a 
    /// particular object (such as a parameterized command that takes a 
    /// command argument) enabling the runtime to get and set the value
    /// of the parameter dynamically at run time.
    /// </summary>
    public class DashboardParameter
    {
        /// <summary>
        /// Constructs a new parameter with the given name, kind and object name.
        /// </summary>
        public DashboardParameter(string name, GenericTableParameterKind kind, string objectName, string objectDescription)
        {
            this.Name = name;
            this.Kind = kind;
            this.ObjectName = objectName;

            // A null or empty description falls back to objectName, so one is always present
            // unless objectName is empty too.
            if (String.IsNullOrEmpty(objectDescription))
            {
                this.ObjectDescription = objectName;
            }
            else
            {
                this.ObjectDescription = objectDescription;
            }
            
            this.IsInputParameter = true;
            this.IsOutputParameter = true;
        }

        /// <summary>
        /// Returns the name of the dashboard parameter.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Returns the kind of the dashboard parameter.
        /// </summary>
        public GenericTableParameterKind Kind { get; private set; }

        /// <summary>
        /// Gets/Sets the name of the object bound to this parameter.
        /// </summary>
        public string ObjectName { get; set; }

        /// <summary>
        /// Gets/Sets the description of the object bound to this parameter.
        /// </summary>
        public string ObjectDescription { get; set; }

        /// <summary>
        /// Gets/Sets the parameter value source.
        /// </summary>
        public IProvideDashboardParameters ParameterSource { get; set; }

        /// <summary>
        /// Returns a flag indicating whether the dashboard item object bound to
        /// this parameter should be considered an input to the local dashboard 
        /// parameter binding scope. The default is true.
        /// </summary>
        public bool IsInputParameter { get; set; }

        /// <summary>
        /// Returns a flag indicating whether the dashboard item object bound to 
        /// this parameter should be considered an output of the local dashboard
        /// parameter binding scope. The default is true.
        /// </summary>
        public bool IsOutputParameter { get; set; }

        /// <summary>
        /// Returns the value of the dashboard parameter from the parameter source.
        /// </summary>
        public object GetValue()
        {
            // Without a source no value is available, and null is returned rather than an
            // exception thrown.
            if (this.ParameterSource != null)
                return this.ParameterSource.GetDashboardParameterValue(this);
            return null;
        }

        /// <summary>
        /// Returns the value of the dashboard parameter from the parameter source.
        /// </summary>
        public object GetValue(object dataContext)
        {
            // Same as GetValue(), but passes a data context through to the source.
            if (this.ParameterSource != null)
                return this.ParameterSource.GetDashboardParameterValue(this, dataContext);
            return null;
        }

        /// <summary>
        /// Serializes the dashboard parameter binding.
        /// </summary>
        public void Serialize(XmlElement parentNode)
        {
            XmlDocument document = parentNode.OwnerDocument;
            XmlElement parameterNode = document.CreateElement("DashboardParameter");

            // The node is attached before attributes are set; the order of the attributes does not
            // affect reading them back.
            parentNode.AppendChild(parameterNode);

            parameterNode.SetAttribute("ObjectName", this.ObjectName);
            parameterNode.SetAttribute("Name", this.Name);
            // The kind is written as its enum member name, which Deserialize parses back.
            parameterNode.SetAttribute("Kind", this.Kind.ToString());

            // An empty description is omitted; Deserialize then reads an empty string and the
            // constructor restores it from ObjectName.
            if (!String.IsNullOrEmpty(this.ObjectDescription))
            {
                parameterNode.SetAttribute("ObjectDescription", this.ObjectDescription);
            }
        }

        /// <summary>
        /// Deserializes the parameter binding formatted as XML.
        /// </summary>
        public static DashboardParameter Deserialize(XmlElement node)
        {
            // Any other element name yields null, so callers can pass every child node and keep
            // only the non-null results.
            if (node.LocalName.ToString() != "DashboardParameter")
                return null;

            try
            {
                // GetAttribute returns an empty string for a missing attribute, so a missing name
                // or object name becomes empty instead of failing.
                string parameterName = node.GetAttribute("Name");
                string parameterObjectName = node.GetAttribute("ObjectName");
                string objectDescription = node.GetAttribute("ObjectDescription");
                GenericTableParameterKind parameterKind;
                // Parsing is case-sensitive and also accepts numeric strings; a missing or unknown
                // Kind makes the method return null.
                if (Enum.TryParse<GenericTableParameterKind>(node.GetAttribute("Kind"), out parameterKind))
                {
                    return new DashboardParameter(
                        parameterName,
                        parameterKind,
                        parameterObjectName,
                        objectDescription);
                }
            }
            catch
            {
                // Ignore ill-formatted parameters...
            }
            return null;
        }
    }

    #endregion

    #region DashboardParametersState

    /// <summary>
    /// A dictionary used to describe a group of dashboard parameters and their localized values.
    /// </summary>
    /// <remarks>
    /// The association of parameter values is a set of key/value pairs where the key is the 
    /// name of the parameterized object (e.g.: command, (schema) item), and the value is 
    /// a collection of key/value pairs where the key is the name of the parameter and 
    /// the value is the value of the parameter.
    /// </remarks>
    public class DashboardParametersState : Dictionary<string, Dictionary<string, object>>
    {
        /// <summary>
        /// Values are stored in and read from the inherited dictionary; this class adds no members
        /// of its own.
        /// </summary>
        public DashboardParametersState()
        { }
    }

    #endregion
}

/*
 * Serves as the base class for sources that build a GenericTable from named parameters. Parameters
 * are kept in a dictionary keyed by id. Callers pass their own dictionary of values, and
 * GetParameterValue falls back to a parameter's default when a value is missing or undefined.
 * Subclasses override BeginTableCreation to build the table and pass it to the callback, and
 * CreateTable wraps items and adds one column per parameter. Serialize writes an element named
 * after the run-time type with Parameter children. The static Deserialize recognises only
 * GenericTableSourceTest, which reads those children back through DeserializeBase.
 */
namespace Velrania.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Xml;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Data;

    public class GenericTableSource
    {
        /// <summary>
        /// Keyed by parameter id, so there is at most one parameter per id.
        /// </summary>
        private Dictionary<string, GenericTableParameter> parameters = new Dictionary<string, GenericTableParameter>();

        protected Delegate callback;

        public static GenericTableSource Deserialize(XmlElement node)
        {
            GenericTableSource tableSource = null;

            // Only one subclass is tried, so any other element name gives null.
            tableSource = GenericTableSourceTest.Deserialize(node);
            if (tableSource != null)
            {
                return tableSource;
            }
            return null;
        }

        public string TableName { get; protected set; }

        public IEnumerable<GenericTableParameter> Parameters
        {
            get
            {
                return parameters.Values;
            }
        }

        public GenericTableParameter AddParameter(string id, GenericTableParameterKind kind, object defaultValue)
        {
            var p = new GenericTableParameter(id)
            {
                Kind = kind,
                DefaultValue = defaultValue
            };
            // The indexer replaces any parameter with the same id, so adding an id twice keeps
            // only the last kind and default.
            parameters[id] = p;
            return p;
        }

        public void RemoveParameter(string id)
        {
            parameters.Remove(id);
        }

        public GenericTableParameter GetParameter(string id)
        {
            GenericTableParameter p = null;
            parameters.TryGetValue(id, out p);
            return p;
        }

        public virtual void BeginTableCreation(IDictionary<string, object> parameterValues, Action<GenericTable> callback)
        {
            // The base version always throws, so every source used for table creation must
            // override it.
            throw new NotImplementedException("GetGenericTable() not implemented in type '" + this.GetType().Name + "'.");
        }

        public object GetParameterValue(string id, IDictionary<string, object> parameterValues)
        {
            object value = null;
            // parameterValues must not be null. An explicit null stored for the id passes the
            // check below and is returned as null, not replaced by the default.
            if (parameterValues.TryGetValue(id, out value))
            {
                // This is a reference comparison against the SpecialValue.Undefined marker.
                if (value != (object)SpecialValue.Undefined)
                {
                    return value;
                }
            }

            // If no parameter has this id either, p is null and reading DefaultValue throws
            // NullReferenceException.
            var p = GetParameter(id);
            return p.DefaultValue;
        }

        public GenericTable CreateTable(IEnumerable items)
        {
            // Passing this.Parameters makes GenericTableFromGenericSource add one column per
            // registered parameter.
            return new GenericTableFromGenericSource(items, this.Parameters);
        }

        public virtual void Serialize(System.Xml.XmlElement parentNode)
        {
            // The element takes the run-time type name, for example GenericTableSourceTest, which
            // is the name the static Deserialize checks for.
            var newChild = parentNode.OwnerDocument.CreateElement(this.GetType().Name);
            parentNode.AppendChild(newChild);

            newChild.SetAttribute("TableName", this.TableName);

            foreach (var parameter in this.Parameters)
            {
                var el = parentNode.OwnerDocument.CreateElement("Parameter");
                el.SetAttribute("Id", parameter.Id);
                el.SetAttribute("Kind", parameter.Kind.ToString());
                if (parameter.DefaultValue != null)
                {
                    // Defaults are written through ToString. DeserializeBase parses Numeric,
                    // String, Boolean and DateTime defaults by kind.
                    el.SetAttribute("DefaultValue", parameter.DefaultValue.ToString());
                }
                newChild.AppendChild(el);
            }
        }

        protected void DeserializeBase(XmlElement node)
        {
            this.TableName = node.GetAttribute("TableName");

            // GetElementsByTagName matches Parameter elements at any depth below node, not only
            // direct children.
            foreach (XmlElement parameterNode in node.GetElementsByTagName("Parameter"))
            {
                var parameterId = parameterNode.GetAttribute("Id");
                var parameterKind = parameterNode.GetAttribute("Kind");
                var parameterDefaultValue = parameterNode.GetAttribute("DefaultValue");

                GenericTableParameterKind parsedKind;
                // Entries with no id, no kind or a kind that is not a GenericTableParameterKind
                // name are skipped without notice.
                if (!string.IsNullOrEmpty(parameterId) && !string.IsNullOrEmpty(parameterKind) && Enum.TryParse(parameterKind, out parsedKind))
                {
                    object typedDefaultValue = null;
                    if (parameterNode.HasAttribute("DefaultValue"))
                    {
                        switch (parsedKind)
                        {
                            case GenericTableParameterKind.Numeric:
                                double numeric = 0;
                                // double.TryParse uses the current culture; if parsing fails, the
                                // parameter is still added with a null default.
                                if (double.TryParse(parameterDefaultValue, out numeric))
                                {
                                    typedDefaultValue = numeric;
                                }
                                break;
                            case GenericTableParameterKind.String:
                                typedDefaultValue = parameterDefaultValue;
                                break;
                            case GenericTableParameterKind.Boolean:
                                bool boolean = false;
                                if (bool.TryParse(parameterDefaultValue, out boolean))
                                {
                                    typedDefaultValue = boolean;
                                }
                                break;
                            case GenericTableParameterKind.DateTime:
                                DateTime dateTime;
                                if (DateTime.TryParse(parameterDefaultValue, out dateTime))
                                {
                                    typedDefaultValue = dateTime;
                                }
                                break;
                        }
                    }
                    // AddParameter replaces by id, so saved parameters override any defaults a
                    // subclass constructor registered earlier.
                    this.AddParameter(parameterId, parsedKind, typedDefaultValue);
                }
            }
        }
    }
}

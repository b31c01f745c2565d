using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Wellara.MultipartReader {
    /// <summary>
    /// Enumerable container class for multipart/form-data parts (FormDataPart)
    /// </summary>
    public class MultipartFormData : IEnumerable<FormDataPart> {
        private List<FormDataPart> parts;

        /// <summary>
        /// Class initialization
        /// </summary>
        /// <param name="parts">Enumerable object implementing IEnumerable &lt;FormDataPart&gt; - parts from HTML FORM</param>
        internal MultipartFormData(IEnumerable<FormDataPart> parts) {
            this.parts = parts.ToList();
        }

        /// <summary>
        /// Indexer that access a part by a name of multipart/form-data part
        /// </summary>
        /// <param name="name">Name of multipart/form-data part</param>
        /// <returns>If a part name exists returns FormDataPart - otherwise exception</returns>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">Thrown when a part name was not found</exception>        
        public FormDataPart this[string name] {
            get {
                foreach (var row in parts) {
                    if (string.Equals(row.Name, name, StringComparison.InvariantCultureIgnoreCase)) {
                        return row;
                    }
                }

                throw new KeyNotFoundException("Part name '" + name + "' not found. Try to enumerate this object.");
            }
        }

        /// <summary>
        /// IEnumerator implementation
        /// </summary>
        /// <returns>Implements System.Collections.IEnumerable of type FormDataPart</returns>
        public IEnumerator<FormDataPart> GetEnumerator() {
            return parts.GetEnumerator();
        }

        /// <summary>
        /// IEnumerable implementation
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            return parts.GetEnumerator();
        }
    }
}

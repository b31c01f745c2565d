/*
 * Holds what one rendering step knows about the element being rendered: its div id, the element
 * itself, the root and parent elements, the data and binding contexts, and a link to a parent
 * RenderContext.
 */
using System.Collections.Generic;
using System.Windows;
using Velrania.Rendering.Common;

namespace Velrania.Rendering.Common {
    /// <summary>Provides a way persist element information while rendering.</summary>
    public class RenderContext {
        /// <summary>Gets or sets the current div id.</summary>
        /// <value>The current div id.</value>
        public string DivId{ get; set; }

        /// <summary>Gets or sets the current FrameworkElement.</summary>
        /// <value>The current FrameworkElement.</value>
        public FrameworkElement Element{ get; set; }

        /// <summary>Gets or sets the root FrameworkElement.</summary>
        /// <value>The root FrameworkElement.</value>
        public FrameworkElement RootElement{ get; set; }

        /// <summary>
        /// Starts null like the other reference properties, and nothing in this class sets it.
        /// </summary>
        public FrameworkElement ParentDiv{ get; set; }

        /// <summary>Gets or sets the IGalleryElement.</summary>
        public Velrania.Runtime.IGalleryElement GalleryElement{ get; set; }

        /// <summary>Gets or sets if is a partial load.</summary>
        /// <value>If is partial load.</value>
        public bool IsPartialLoad{ get; set; }

        /// <summary>Gets or sets the binding context.</summary>
        /// <value>The binding context.</value>
        public List<string> BindingContext{ get; set; }

        /// <summary>Gets or sets the data context.</summary>
        /// <value>The data context.</value>
        public object DataContext{ get; set; }

        /// <summary>Gets or sets the parent context.</summary>
        /// <value>The parent context.</value>
        public RenderContext ParentContext{ get; set; }
    }
}

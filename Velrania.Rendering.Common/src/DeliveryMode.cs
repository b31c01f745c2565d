using System;

namespace Velrania.Rendering.Common
{
    /// <summary>
    /// How to deliver the dashboard to viewer
    /// </summary>
    [Serializable]
    public enum DeliveryMode
	{
        /// <summary>
        /// undefined - not used
        /// </summary>
        NULL,
		
        /// <summary>
		/// HTML5
		/// </summary>
		HTML5,
		
        /// <summary>
        /// Image Set, adaptive JPG Qualities
        /// </summary>
        IMAGE,
		
        /// <summary>
        /// Raw Image, adaptive PNG
        /// </summary>
        IMAGERAW,
		
        /// <summary>
		/// A Frame with Embedded Image like GWT-Chart
		/// </summary>
		NOJS,

        /// <summary>
        /// REST requests
        /// </summary>
        REST,

        /// <summary>
        /// A PDF written to a file, asked for outside a web request
        /// </summary>
        PdfFile,

        // The names the rendering server, service and viewer read, each standing for the mode above it serves.
        Html5 = HTML5,
        DynamicHtml = HTML5,
        RendererOnly = HTML5,
        Image = IMAGE,
        ImageNoJs = IMAGE,
        RenderBothToFiles = IMAGE,
        ImageRaw = IMAGERAW,
        NoJs = NOJS,
        StaticHtml = NOJS
    }
}

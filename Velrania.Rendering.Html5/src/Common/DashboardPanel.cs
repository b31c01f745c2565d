/*
 * Renders a dashboard panel either as a cached bitmap or as a panel built on the client, choosing
 * by the kind of gallery element it holds. Grid views and filter navigators get no bitmap;
 * instead, their container div receives a script that builds a Velrania.Controls.Panel with title,
 * subtitle, background colour and a drill-through flag. Every other panel is drawn to a PNG with
 * its children hidden and used as the container's background. Such a panel may also get a
 * drill-through script, whose target dashboard is resolved on the server through services from a
 * lazily built Autofac container. DrillThroughSettings is the JSON shape handed to the client-side
 * drill-through object.
 */
using System;
using Autofac;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Rendering.Common;
using Velrania.Runtime;
using Velrania.Gallery;
using Velrania.Server;
using Velrania.Server.Core.Interfaces;
using Newtonsoft.Json;

namespace Velrania.Rendering.Html5.Common
{
	public class DashboardPanel : RenderableControl
	{
		/// <summary>
		/// Static, so one container is shared by every panel instance; it is built on first use
		/// from the modules registered in ModuleRegistration's assembly.
		/// </summary>
		private static IContainer container;

		private static readonly object containerLock = new object();

		private static IContainer Container
		{
			get
			{
				lock (containerLock)
				{
					if (container == null)
					{
						var builder = new ContainerBuilder();
						builder.RegisterAssemblyModules<ModuleRegistration>(typeof(ModuleRegistration).Assembly);

						container = builder.Build();
					}

					return container;
				}
			}
		}

		public override bool ContainsRenderChildren()
		{
			return true;
		}

		public override string RenderParts(RenderContext context)
		{
            string id = context.DivId;
            string replId = (context.IsPartialLoad ? "repl_" : "") + id;

            String bitmapKey = null;
            // Grid views and filter navigators are not captured as images. bitmapKey then stays
            // null, which the private RenderParts reads as the signal to emit the client-side
            // panel script instead.
            var containsRenderedContent = (context.GalleryElement is Velrania.Gallery.GridViewBaseGalleryElement || context.GalleryElement is Velrania.Gallery.FilterNavigator);

            if (!containsRenderedContent)
            {
                var element = (ComponentArt.Win.DataVisualization.Common.DashboardPanel)context.Element;
                SetOpacityOnChildren(element, 0);

                // The key uses replId, so a partial load caches its image under a different key
                // from a full load.
                bitmapKey = Cache.CreateKey("dbpanelcontent_" + replId + "_", ".png", idd.CreateCacheKey(false));
                idd.ImageData.Add(new DashboardImage(bitmapKey, ExportToByteArray(RenderToBitmap(element))));
                SetOpacityOnChildren(element, 1);
            }

			var builder = new StringBuilder();
            builder.Append(RenderParts(context, replId, bitmapKey));

            if (context.IsPartialLoad)
                builder.Append(ConstructReplaceDivScript(id, replId));

			return builder.ToString();
		}

        private string RenderParts(RenderContext context, string id, string bitmapKey)
		{
            // A null or empty key means no bitmap was rendered for this panel.
            bool isEmptyBitmap = string.IsNullOrEmpty(bitmapKey);

			var dashboardPanel = (ComponentArt.Win.DataVisualization.Common.DashboardPanel)context.Element;
			var root = context.RootElement;
			var parentDiv = context.ParentDiv;

			// Returns an empty string when the context holds no element.
			if (dashboardPanel != null)
			{
			    int devicePixelRatio = (int) Math.Max(1, idd.DevicePixelRatio);
				Scale(devicePixelRatio, false);

                Point pt;
                // A failed transform writes the exception message into an HTML comment in place of
                // the panel.
                try
                {
                    pt = Scale(dashboardPanel.TransformToVisual(parentDiv).Transform(new Point(0, 0)));
                }
                catch (Exception ex)
                {
                    return "<div><!-- " + ex.Message + " -->";
                }

                
                int w = (int)Math.Round(Scale(dashboardPanel.ActualWidth));
                int h = (int)Math.Round(Scale(dashboardPanel.ActualHeight));

                StringBuilder sb = new StringBuilder();

                sb.Append("<div");
                // The container div is named <id>_Container; both the panel script's parent option
                // and the drill-through settings target this name.
                sb.Append(" id=\""+ id + "_Container\"");

                // Panels whose foreground passes IsLightStyle get the extra accent class.
                if(IsLightStyle(dashboardPanel))
                    sb.Append(" class=\"_container accent\"");    
                else
                    sb.Append(" class=\"_container\"");

                sb.Append(" style=\"");
                sb.Append("position:absolute;");                
                sb.Append("left:" + pt.X + "px;");
				sb.Append("top:" + pt.Y + "px;");
				sb.Append("width:" + w + "px;");
				sb.Append("height:" + h + "px;");
                // The font size is the scaled value of 10, rounded and capped at 12; for example,
                // a scale of 1.5 gives 15, so 12 is used.
                sb.Append("font-size:" + Math.Min(12, Math.Round(Scale(10))) +"px;");

                if (!isEmptyBitmap)
                {
                    var cache = CacheFactory.GetCache();
                    sb.Append("background-image:url(" + cache.GetRequestPath(bitmapKey) + ");");

                    // On high-density displays the background is pinned to the div's w×h CSS size.
                    if (idd.DevicePixelRatio > 1)
                    {
                        sb.Append("background-size:" + w + "px " + h + "px;");
                    }
                }

                sb.Append("\"");
                sb.Append(">");

                // Panels without a bitmap build their chrome on the client, while bitmap panels
                // only add drill-through behaviour.
                if (isEmptyBitmap)
                    sb.Append(BuildScripts(context.GalleryElement, dashboardPanel, id));
                else
                    sb.Append(IsDrillThroughScript(context.GalleryElement, id));

                return sb.ToString();

			}
			
			return "";

		}

        /// <summary>
        /// Compares the sum of the foreground's red, green and blue channels with the threshold's
        /// sum of 357. A darker foreground returns true, for example black with a sum of 0, while
        /// white with 765 returns false. A foreground that is not a solid colour brush returns false.
        /// </summary>
        public bool IsLightStyle(ComponentArt.Win.DataVisualization.Common.DashboardPanel dp)
        {
            Color thresholdColor = Color.FromArgb(255, 119, 119, 119); 
            var brush = dp.Foreground as SolidColorBrush;
            if (brush == null) return false;
            Color fgColor = brush.Color;

            int thresholdDelta = thresholdColor.R + thresholdColor.G + thresholdColor.B;
            int fgDelta = fgColor.R + fgColor.G + fgColor.B;
                                    
            return thresholdDelta > fgDelta;
            
        }

        private string BuildScripts(IGalleryElement ge, ComponentArt.Win.DataVisualization.Common.DashboardPanel panel, String id)
        {
            if (panel == null) return "";

            // Drill-through is flagged when the element has a schema with either a target URI or a
            // target dashboard name.
            bool isDrillThrough = ge is DrillThroughElement && ((DrillThroughElement)ge).DrillThroughSchema != null && (!String.IsNullOrEmpty(((DrillThroughElement)ge).DrillThroughSchema.TargetUri) || !String.IsNullOrEmpty(((DrillThroughElement)ge).DrillThroughSchema.TargetDashboardName));


            // WPF colour strings take the #AARRGGBB form; for example, #FF336699 loses its alpha
            // pair and becomes #336699. A background that is not a solid brush leaves only "#".
            string bg = (panel.Background is SolidColorBrush) ? ((SolidColorBrush)panel.Background).Color.ToString() : "";
            
            //Replace AARRGGBB with RRGGBB
            bg = bg.Replace("#", "");
            if (bg.Length == 8)
                bg = bg.Substring(2);

            bg = "#" + bg;

            var sb = new StringBuilder();
            sb.AppendLine("<script type=\"text/javascript\">");
            // The colour, title and subtitle go through JsonHelper.Serialize so they arrive as
            // script values, and drillthrough is written as 1 or 0.
            sb.Append("window." + id + "_options = { id:\"" + id + "\",parent:\"" + id + "_Container\",background:" + JsonHelper.Serialize(bg) + ",drillthrough:" + (isDrillThrough ? 1 : 0) + ",title:" + JsonHelper.Serialize<object>(panel.Title) + ",subtitle:" + JsonHelper.Serialize<object>(panel.SubTitle) + "};\n");
            sb.Append("window." + id + " = new Velrania.Controls.Panel(window." + id + "_options);\n");
            sb.Append("window." + id + ".init();\n");
            sb.AppendLine("</script>");

            return sb.ToString();
        }

        /// <summary>
        /// Builds the drill-through script for bitmap panels. It returns an empty string when the
        /// element is not a DrillThroughElement, has no schema, names no target, or its target
        /// dashboard cannot be resolved. A target dashboard name takes precedence over a target
        /// URI.
        /// </summary>
        private string IsDrillThroughScript(IGalleryElement element, String id)
        {
            if (element is DrillThroughElement)
            {
                var dt = (DrillThroughElement)element;

                var schema = dt.DrillThroughSchema;
                if (schema != null)
                {
                    DrillThroughSettings settings = null;

                    // Quicker to inject the script with the dashboard guid than resolve at run-time 
                    if (!string.IsNullOrEmpty(schema.TargetDashboardName))
                    {
                        // The lifetime scope is disposed after the lookup. The user id comes from
                        // the dashboard's token, and the guid comes from the target's hub, group
                        // and name.
                        using (var scope = Container.BeginLifetimeScope())
                        {
                            IAuthenticationTokenService authenticationService = scope.Resolve<IAuthenticationTokenService>();
                            var userId = authenticationService.ResolveUserId(idd.Token);

                            var dashboardService = scope.Resolve<IDashboardService>();
                            var guid = dashboardService.ResolveGuidFromPath(userId, schema.TargetDashboardHub, schema.TargetDashboardGroup, schema.TargetDashboardName);
                            // An unresolved guid leaves settings null, so no script is produced.
                            if (!string.IsNullOrEmpty(guid))
                            {
                                var dashboardParams = new Dictionary<string, object>();                                

                                foreach (var m in schema.Mappings)
                                {
                                    object value = null;
                                    if(m.Source != null)
                                    {
                                        // The parameter source is looked up once by object id
                                        // among the dashboard's elements and stored on the
                                        // mapping, so later renders reuse it. An id that matches
                                        // nothing, or an element that provides no parameters,
                                        // leaves it null.
                                        if(m.Source.ParameterSource == null)
                                        {
                                            m.Source.ParameterSource = element.DataProvider.Dashboard.AllElements.Where(o => o.Id == m.Source.ObjectName).FirstOrDefault() as IProvideDashboardParameters;
                                        }
                                        value = m.Source.GetValue();
                                    }
                                    else
                                    {
                                        value = m.Value;
                                    }

                                    // Null values are dropped. The key joins the destination
                                    // object and name with a dot; for example, Chart1 and Region
                                    // give Chart1.Region. A later mapping with the same key
                                    // overwrites the earlier one.
                                    if (value != null)
                                    {
                                        string key = String.Format("{0}.{1}", m.DestinationObjectName, m.DestinationName);
                                        dashboardParams[key] = value;
                                    }
                                }

                                settings = new DrillThroughSettings()
                                {
                                    DashboardGuid = guid,
                                    DashboardParams = dashboardParams,
                                    Id = id + "_Container",
                                    IsEnabled = true,
                                    ShowOverlay = true,
                                    ShowHighlight = true
                                };
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(schema.TargetUri))
                    {
                        // For a URI target, parameters from every element that provides them are
                        // gathered and passed to FormatUri to build the link.
                        var currentContextDashboardParameters = dt.DataProvider.Dashboard.AllElements.OfType<IProvideDashboardParameters>().SelectMany(o => o.GetDashboardParameters(true)).ToList();

                        settings = new DrillThroughSettings()
                        {
                            Id = id + "_Container",
                            Uri = schema.FormatUri(schema.TargetUri, currentContextDashboardParameters),
                            IsEnabled = true,
                            ShowOverlay = true,
                            ShowHighlight = true
                        };
                    }

                    if (settings != null)
                    {
                        var sb = new StringBuilder();

                        // Creation waits for the dashboard's preloaded event, and the object is
                        // stored as window.<id>_DrillThrough.
                        sb.Append("<script type='text/javascript'>\n");                        
                        sb.Append("$('#dashboard').bind('preloaded', function() {\n");
                        sb.Append("  window.");
                        sb.Append(id);
                        sb.Append("_DrillThrough = new Velrania.Gallery.DrillThrough(");
                        sb.Append(JsonHelper.Serialize(settings));
                        sb.Append(");\n");
                        sb.Append("});\n");
                        sb.AppendLine("</script>");
                        return sb.ToString();
                    }
                }
            }

            return string.Empty;
        }

        private string IsMagnifiableScript(ComponentArt.Win.DataVisualization.Common.DashboardPanel dashboardPanel, String id)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            if (dashboardPanel.EnableMagnifier)
            {
                s.AppendLine("<script type=\"text/javascript\">");
                s.AppendLine("$('#" + id + "').bind('touchstart', { obj: this },  function(e){ window.isOverMagnifiablePanel = true; });");
                s.AppendLine("$('#" + id + "').bind('touchend', { obj: this },  function(e){ window.isOverMagnifiablePanel = false; });");
                s.AppendLine("</script>");
            }
            return s.ToString();
        }   

	}

	/// <summary>
	/// Property names are fixed in lower camel case for the client script. Depending on which
	/// target the schema names, either DashboardGuid with DashboardParams or Uri is set.
	/// </summary>
	[JsonObject]
	public class DrillThroughSettings
	{
		[JsonProperty("id")]
		public String Id { get; set; }

		[JsonProperty("dashboardGuid")]
		public String DashboardGuid { get; set; }

		[JsonProperty("dashboardParams")]
		public Dictionary<string, object> DashboardParams { get; set; }

		[JsonProperty("uri")]
		public String Uri { get; set; }

		[JsonProperty("isEnabled")]
		public bool IsEnabled { get; set; }

		[JsonProperty("showOverlay")]
		public bool ShowOverlay { get; set; }

		[JsonProperty("showHighlight")]
		public bool ShowHighlight { get; set; }
	}
}

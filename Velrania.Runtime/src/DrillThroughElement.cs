/*
 * A tile that carries a DrillThroughDashboardSchema, which starts empty and is replaced whole when
 * one is loaded from XML. The tile adds the schema to its serialized properties. It can also wrap
 * its content in a hover overlay with a drill-through icon and unwrap it again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Runtime.Xaml;

namespace Velrania.Runtime
{
	public class DrillThroughElement : GalleryElement, IDrillThroughElement
	{
		[UIProperty("Drill-Through Target")]
		public DrillThroughDashboardSchema DrillThroughSchema { get; private set; }
		protected bool IsDrillThroughSchemaSet
		{
			get
			{
				DrillThroughDashboardSchema schema = this.DrillThroughSchema;
				// True only when a schema exists and has a dashboard name or a URI, the same
				// condition DrillThrough and Serialize use to decide whether to act.
				return schema != null && !(string.IsNullOrEmpty(schema.TargetDashboardName) && string.IsNullOrEmpty(schema.TargetUri));
			}
		}
		private DateTime pointerPressedTime = DateTime.MinValue;

		private Grid adornmentContainer;
		private Border hoverBorder;
		private UserControl drillThroughIcon;
		private bool adornmentsInitialized = false;

		public DrillThroughElement()
		{
			this.DrillThroughSchema = new DrillThroughDashboardSchema();
		}

		#region adornments setup & remove
		private void InitializeAdornments()
		{
			// The flag makes repeat calls no-ops and is cleared by RemoveAdornments. The overlay
			// starts invisible and is not hit-testable, so clicks reach the content.
			if (this.adornmentsInitialized)
				return;
			this.adornmentsInitialized = true;

			this.adornmentContainer = new Grid()
			{
				IsHitTestVisible = false,
				Opacity = 0.0,
			};
			this.hoverBorder = new Border()
				{
					BorderBrush = new SolidColorBrush(Color.FromArgb(255, 192, 192, 192)),
					BorderThickness = new Thickness(1d),
					Opacity = 0.0
				};
			this.adornmentContainer.Children.Add(this.hoverBorder);

			// Requires DashboardStyle to be set. The accent icon is used only when the variant
			// that applies, accent or plain, is Dark.
			UserControl drillThrough = (!this.Accent || this.DashboardStyle.AccentPanelVariant != ThemeVariant.Dark) && (this.Accent || this.DashboardStyle.PanelVariant != ThemeVariant.Dark) ?
				(UserControl)new Xaml.DrillThroughIcon() : (UserControl)new Xaml.DrillThroughAccentIcon();
			this.drillThroughIcon = drillThrough;
			drillThrough.HorizontalAlignment = HorizontalAlignment.Right;
			drillThrough.VerticalAlignment = VerticalAlignment.Top;
			drillThrough.Margin = new Thickness(6d, 8d, 6d, 8d);
			this.adornmentContainer.Children.Add(drillThrough);

			object content = this.Content;
			// The existing Content, which must be a FrameworkElement, becomes the first child of a
			// Grid tagged "adornments", with the overlay added second so it sits on top.
			Grid contentContainer = new Grid() { Tag = "adornments" };
			this.Content = contentContainer;
			contentContainer.Children.Add((FrameworkElement)content);
			contentContainer.Children.Add(this.adornmentContainer);
		}

		private void RemoveAdornments()
		{
			if (!this.adornmentsInitialized)
				return;
			// Unwraps only when Content still has that tagged two-child shape; otherwise only the
			// flag is reset.
			if (this.Content is Grid && (this.Content as Grid).Tag as string == "adornments" && (this.Content as Grid).Children.Count == 2)
			{
				UIElement element = (this.Content as Grid).Children[0];
				(this.Content as Grid).Children.Remove(element);
				this.Content = element;
			}
			this.adornmentsInitialized = false;
		}
		#endregion

		protected override void SerializeProperties(System.Xml.XmlElement rootNode)
		{
			base.SerializeProperties(rootNode);

			if (this.DrillThroughSchema != null)
			{
				this.DrillThroughSchema.Serialize(rootNode);
			}
		}

		protected override void DeserializeProperties(System.Xml.XmlElement rootNode)
		{
			base.DeserializeProperties(rootNode);
        
			// The schema is replaced only when the element exists; otherwise the current one
			// stays, including the empty one set by the constructor.
			System.Xml.XmlNodeList schemaNodes = rootNode.GetElementsByTagName("DrillThroughDashboardSchema");
			if (schemaNodes != null && schemaNodes.Count > 0)
			{
				System.Xml.XmlElement schemaNode = schemaNodes[0] as System.Xml.XmlElement;
				if (schemaNode != null)
				{
					this.DrillThroughSchema =  DrillThroughDashboardSchema.Deserialize(schemaNode);
				}
			}
		}
	}
}

/*
 * A dashboard tile whose Title, SubTitle, Accent and DashboardStyle are WPF dependency properties.
 * Title and subtitle changes are copied to the GalleryElementViewModel held in DataContext, and
 * Title also becomes Description. Style changes, accent changes and the Loaded event all end in
 * SetDashboardStyle, which walks the element's visual tree and restyles every DashboardPanel from
 * the style's plain or accent settings. The XML methods extend the base serialization with the
 * accent flag and both titles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Xml;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;

namespace Velrania.Runtime
{
	public class GalleryElement : GalleryElementBase, IDashboardStyleElement
	{
		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(GalleryElement), new PropertyMetadata("Element title", OnTitlePropertyChanged));
		public static readonly DependencyProperty SubTitleProperty = DependencyProperty.Register("SubTitle", typeof(string), typeof(GalleryElement), new PropertyMetadata(string.Empty, OnSubTitlePropertyChanged));
		public static readonly DependencyProperty AccentProperty = DependencyProperty.Register("Accent", typeof(bool), typeof(GalleryElement), new PropertyMetadata(false, OnAccentPropertyChanged));
		public static readonly DependencyProperty DashboardStyleProperty = DependencyProperty.Register("DashboardStyle", typeof(DashboardStyle), typeof(GalleryElement), new PropertyMetadata(null, OnDashboardStyleChanged));

		#region Construction/finalization

		public GalleryElement()
		{
			// Styling is re-applied once loaded because SetDashboardStyle reaches only panels
			// already present in the visual tree.
			this.Loaded += this.GalleryElement_Loaded;
		}

		void GalleryElement_Loaded(object sender, RoutedEventArgs e)
		{
			this.OnDashboardStyleChanged();
		}
		#endregion

		#region Properties
		[UIProperty("Title")]
		public string Title
		{
			get { return this.GetValue(GalleryElement.TitleProperty) as string; }
			set { this.SetValue(GalleryElement.TitleProperty, value); }
		}

		private static void OnTitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GalleryElement element = (GalleryElement)d;
			// Each change callback ignores changes once IsDisposed is set.
			if (element.IsDisposed)
				return;

			// Title drives both the base Description and the view model; when DataContext holds
			// something else the view model is null and only Description changes.
			element.Description = (string)e.NewValue;
			GalleryElementViewModel viewModel = element.ViewModel;
			if (viewModel != null)
			{
				viewModel.Title = (string)e.NewValue;
			}
		}

		[UIProperty("Sub-Title")]
		public string SubTitle
		{
			get { return this.GetValue(GalleryElement.SubTitleProperty) as string; }
			set { this.SetValue(GalleryElement.SubTitleProperty, value); }
		}

		private static void OnSubTitlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GalleryElement element = (GalleryElement)d;
			if (element.IsDisposed)
				return;

			GalleryElementViewModel viewModel = element.ViewModel;
			if (viewModel != null)
			{
				viewModel.SubTitle = (string)e.NewValue;
			}
		}

		[UIProperty("Accent")]
		public bool Accent
		{
			get { return (bool)this.GetValue(GalleryElement.AccentProperty); }
			set { this.SetValue(GalleryElement.AccentProperty, value); }
		}

		private static void OnAccentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			GalleryElement element = (GalleryElement)d;
			if (element.IsDisposed)
				return;

			// Restyles directly, then sends the unchanged style through the change path so that an
			// override of OnDashboardStyleChanged also runs; without an override the panels are
			// styled twice.
			element.SetDashboardStyle();

			element.OnDashboardStyleChanged(element.DashboardStyle, element.DashboardStyle);
		}

		public DashboardStyle DashboardStyle
		{
			get { return (DashboardStyle)this.GetValue(GalleryElement.DashboardStyleProperty); }
			set { this.SetValue(GalleryElement.DashboardStyleProperty, value); }
		}

		private static void OnDashboardStyleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			GalleryElement element = (GalleryElement)o;
			element.OnDashboardStyleChanged((DashboardStyle)e.OldValue, (DashboardStyle)e.NewValue);
		}

		private void OnDashboardStyleChanged(DashboardStyle oldValue, DashboardStyle newValue)
		{
			if (!this.IsDisposed)
				this.OnDashboardStyleChanged();
		}

		/// <summary>
		/// Derived tiles override this; an override that skips the base call stops panel styling on
		/// style, accent and load changes.
		/// </summary>
		protected virtual void OnDashboardStyleChanged()
		{
			this.SetDashboardStyle();
		}

		private GalleryElementViewModel ViewModel
		{
			get { return this.DataContext as GalleryElementViewModel; }
		}

		protected override GalleryElementBaseViewModel CreateViewModel()
		{
			// Seeds the new view model from the current values, since the change callbacks push
			// only later changes.
			return new GalleryElementViewModel() { Title = this.Title, SubTitle = this.SubTitle };
		}
		#endregion

		#region (De)serialization
		protected override void SerializeProperties(XmlElement rootNode)
		{
			if (this.IsDisposed)
				return;

			base.SerializeProperties(rootNode);

			// bool.ToString writes "True" or "False", which bool.Parse in DeserializeProperties
			// reads back.
			rootNode.SetAttribute("Accent", this.Accent.ToString());
			// A null title writes no element, so on load the property keeps its default.
			if (this.Title != null)
			{
				GalleryElementHelper.SerializeAsElement(rootNode, "Title", this.Title);
			}
			if (this.SubTitle != null)
			{
				GalleryElementHelper.SerializeAsElement(rootNode, "SubTitle", this.SubTitle);
			}
		}

		protected override void DeserializeProperties(XmlElement rootNode)
		{
			if (this.IsDisposed)
				return;

			base.DeserializeProperties(rootNode);

			try
			{
				// Titles are read before Accent, so a missing or malformed Accent attribute, which
				// makes bool.Parse throw into the empty catch, still leaves the titles loaded and
				// Accent unchanged. Only the first matching element anywhere below rootNode is
				// used.
				XmlNodeList titleNodes = rootNode.GetElementsByTagName("Title");
				if (titleNodes.Count > 0)
				{
					this.Title = GalleryElementHelper.DeserializeAsString(titleNodes[0].FirstChild);
				}
				XmlNodeList subTitleNodes = rootNode.GetElementsByTagName("SubTitle");
				if (subTitleNodes.Count > 0)
				{
					this.SubTitle = GalleryElementHelper.DeserializeAsString(subTitleNodes[0].FirstChild);
				}
				this.Accent = bool.Parse(rootNode.GetAttribute("Accent"));
			}
			catch
			{
			}
		}
		#endregion

		
		private void SetDashboardStyle()
		{
			DashboardStyle myDashboardStyle = this.DashboardStyle;

			// The walk is collected up front and includes panels nested at any depth below this
			// element.
			IEnumerable<DashboardPanel> myPanels = ComponentArt.Win.DataVisualization.Utils.Visual.WalkVisualTreeBreadthFirst(this)
					.Where(o => o is DashboardPanel)
					.Cast<DashboardPanel>()
					.ToList();
			foreach (DashboardPanel myPanel in myPanels)
			{
				if (myDashboardStyle != null)
				{
					Brush myPanelBackgroundBrush;
					ThemeVariant myPanelThemeVariant;
					DataTemplate myPanelHeaderTemplate;
					// Accent switches the background, the variant and the header template together
					// to the accent set.
					if (this.Accent)
					{
						myPanelBackgroundBrush = myDashboardStyle.AccentPanelBackground;
						myPanelThemeVariant = myDashboardStyle.AccentPanelVariant;
						myPanelHeaderTemplate = myDashboardStyle.AccentPanelHeaderTemplate;
					}
					else
					{
						myPanelBackgroundBrush = myDashboardStyle.PanelBackground;
						myPanelThemeVariant = myDashboardStyle.PanelVariant;
						myPanelHeaderTemplate = myDashboardStyle.PanelHeaderTemplate;
					}
					// A null brush or template clears the local value, so the panel falls back to
					// its default instead of keeping the previous one.
					if (myPanelBackgroundBrush != null)
					{
						myPanel.Background = myPanelBackgroundBrush;
					}
					else
					{
						myPanel.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
					}
					if (myPanelHeaderTemplate != null)
					{
						myPanel.HeaderTemplate = myPanelHeaderTemplate;
					}
					else
					{
						myPanel.ClearValue(DashboardPanelBase.HeaderTemplateProperty);
					}
					// Palette may be stored as a name, looked up through Palette.GetPalette, or as
					// a Palette object, which is cast.
					myPanel.Palette = myDashboardStyle.Palette is string ? Palette.GetPalette((string)myDashboardStyle.Palette) : (Palette)myDashboardStyle.Palette;
					myPanel.Theme = myDashboardStyle.Theme;
					// Automatic is resolved to Light here, and the foreground is then chosen from
					// the resolved variant.
					myPanel.ThemeVariant = (myPanelThemeVariant == ThemeVariant.Automatic) ? ThemeVariant.Light : myPanelThemeVariant;
					myPanel.Foreground = (myPanel.ThemeVariant == ThemeVariant.Dark) ?
							new SolidColorBrush(Colors.White) : new SolidColorBrush(Colors.Black);
				}
				else
				{
					// With no style, every local value set above is cleared except Foreground,
					// which keeps its last value.
					myPanel.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
					myPanel.ClearValue(DashboardPanelBase.HeaderTemplateProperty);
					myPanel.ClearValue(DashboardPanelBase.PaletteProperty);
					myPanel.ClearValue(DashboardPanelBase.ThemeProperty);
					myPanel.ClearValue(DashboardPanelBase.ThemeVariantProperty);
				}
			}
		}

		protected Color GetPanelForegroundColor()
		{
			DashboardStyle dashboardStyle = this.DashboardStyle;
			// Transparent is returned when no style is set. Here Automatic is not resolved and
			// takes the Black branch.
			if (dashboardStyle == null)
				return Colors.Transparent;

			ThemeVariant panelVariant = this.Accent ? dashboardStyle.AccentPanelVariant : dashboardStyle.PanelVariant;
			return (panelVariant == ThemeVariant.Dark) ? Colors.White : Colors.Black;
		}
	}
}

/*
 * Loads a dashboard into a WPF page and takes it through a chain of layout passes before handing
 * off to the application. LoadDashboard reads the current response's data sources, data tables and
 * definition. It reuses the dashboard and tables it built before when their cached dates are older
 * than LastRender, then applies saved filter selections and settles the scale. InitiateRendering
 * nudges DashboardGrid's width so that a one-shot SizeChanged handler adds the dashboard and sizes
 * the layout. A second one-shot handler sets the title, brushes and background, and dispatcher
 * callbacks at Loaded and then ApplicationIdle priority reach RenderDashboard. On the page's first
 * pass RenderDashboard pulls the dashboard out and repeats the sequence; later passes call
 * DsApp.Start.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Collections.Generic;
using Velrania.Data;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Rendering.Common;
using Velrania.Runtime;
using Parts;

namespace Velrania.Rendering.Viewer
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page, IRenderable, IDisposable
    {
        /// <summary>
        /// Languages listed here have their scale multiplied by SpecialLanguageViewScaling in
        /// LoadDashboard. The match is exact, against dashboard.DashboardLanguage.
        /// </summary>
        static readonly string[] SpecialLanguages = new string[] { "th-TH" };
        static readonly Regex stripEmptyDataLines = new Regex("(\"\",)+(\"\")+$", RegexOptions.Multiline);
        static readonly Regex stripEmptyLines = new Regex("^\n$", RegexOptions.Multiline);

        const double DefaultLanguageViewScaling = 1.0;
        const double SpecialLanguageViewScaling = 1.4;
        /// <summary>
        /// Must match the title row height declared in the XAML. The trigger handler rescales the
        /// row from this value rather than from the current row height.
        /// </summary>
        const double TitleRowHeight = 75.0;
        const string NoTitleToken = "__NOTITLE";

        /// <summary>
        /// Started in LoadDashboard and read by every later step's log line, so those steps assume
        /// LoadDashboard has run first.
        /// </summary>
        Stopwatch sw;
        VelraniaDashboard dashboard;
        /// <summary>
        /// Kept across LoadDashboard calls, so when the data is not re-parsed the tables from the
        /// previous call are reused.
        /// </summary>
        Collection<GenericTable> tables;
        Collection<GenericTableSource> tableSources;
        /// <summary>
        /// The grid width before InitiateRendering bumps it by one. NaN (auto width) is recorded as
        /// 0.
        /// </summary>
        double origWidth;
        App app = (App)Application.Current;
        /// <summary>
        /// Cleared by the first RenderDashboard. From then on RenderDashboard starts the
        /// application instead of repeating the layout pass.
        /// </summary>
        bool firstTimeInVisualTree = true;

        public string Guid { get; set; }
        public Layout Layout { get; set; }
        /// <summary>
        /// Starts at DateTime.MinValue, so on the first load any cached data or definition date
        /// compares as newer and forces a full parse.
        /// </summary>
        public DateTime LastRender { get; set; }
        public bool IsHtml5 { get; private set; }
        
        public MainPage(string language = "en-US", bool isHtml5 = false)
        {
            this.IsHtml5 = isHtml5;
            this.LastRender = DateTime.MinValue;

            // A null or empty language leaves the page's inherited Language unchanged.
            if (!string.IsNullOrEmpty(language))
            {
                try
                {
                    this.Language = XmlLanguage.GetLanguage(language);
                }
                catch (Exception ex)
                {
                    // XmlLanguage.GetLanguage throws on a malformed tag. The page then falls back
                    // to en-US instead of failing construction.
                    App.logger.Error("MainPage[{0}] Language was rejected: [{1}], continuing with en-US, Exception: {2}", app.MMF_POS, language, ex);
                    this.Language = XmlLanguage.GetLanguage("en-US");
                }
            }

            // Runs after Language is set, so the elements created from the XAML inherit the chosen
            // language.
            InitializeComponent();
        }

        /// <summary>
        /// Turns flat filter keys of the form "parameter.plot" into a two-level state. For example,
        /// "p1.chartA" with value 5 becomes parms["p1"]["chartA"] = 5. Arguments that are not
        /// InterDomainData are ignored.
        /// </summary>
        public void ApplyDefaultView(object idd)
        {
            var inter = idd as InterDomainData;
            if (inter != null)
            {
                var parms = new DashboardParametersState();
                foreach (var key in inter.Filters.Keys)
                {
                    // Only the first two dot-separated segments are used. A key with no dot makes
                    // the [1] index throw, and keys such as "p.a.x" and "p.a.y" collapse to the
                    // same pair, so the second Add throws.
                    var parmId = key.Split('.')[0];
                    var plotId = key.Split('.')[1];
                    var plotVal = inter.Filters[key];

                    if (!parms.ContainsKey(parmId))
                        parms.Add(parmId,  new Dictionary<string, object>());

                    parms[parmId].Add(plotId, plotVal);
                }

                // Called while DataProvider.WaitingForState is still true; LoadDashboard clears
                // that flag only after this returns.
                dashboard.SetDashboardState(parms);
            }
        }

        public void LoadDashboard()
        {
            App.logger.Info("MainPage[{0}] LoadDashboard", app.MMF_POS);

            sw = Stopwatch.StartNew();
            var currentResponse = ((App)Application.Current).CurrentResponse;

            var idd = currentResponse.Idd;

            // Phone layouts, both thumbnail commands and a RootPanel equal to NoTitleToken
            // (compared after ToUpper, so case is ignored) collapse the title row to zero height.
            // A zero height also stops the trigger handler from rescaling the row later.
            if (Layout == Layout.Phone || idd.Command == "__Thumbnail" || idd.Command == "__LocalThumbnail" || ((idd.RootPanel ?? "").ToUpper() == NoTitleToken))
                TitleRowDefinition.Height = new GridLength(0d);
            else
                TitleRowDefinition.Height = new GridLength(TitleRowHeight);

            // check to see if dashboard has already rendered and is cached
            if (DashboardGrid.Children.Count > 0)
            {
                // A dashboard left in the grid by an earlier render is reused. It is taken out
                // here because DashboardGridTrigger_SizeChanged adds it back.
                dashboard = (VelraniaDashboard)DashboardGrid.Children[0];
                DashboardGrid.Children.Clear();
            }

            // True only when no dashboard exists yet, either reused from the grid or kept in the
            // field.
            bool newList = (dashboard == null);

            // Do we really need to re-parse the data
            bool parsed = false;

            App.logger.Info("MainPage[{0}] parsing data sources.", app.MMF_POS);
            try
            {
                // Data sources are parsed on every call. Any parse failure ends the load through
                // RenderFailed before any dashboard state changes.
                tableSources = ParseDataSources();

                // A non-empty source list marks the data as parsed, so the tables below are
                // re-read whenever at least one source exists, regardless of dates.
                if (tableSources.Count != 0)
                    parsed = true;

            }
            catch (Exception ex)
            {
                App.logger.Info("MainPage[{0}] error parsing data sources:\n{1}", app.MMF_POS, ex);
                app.RenderFailed(ex);
                return;
            }

            // new dashboard or updated cached dashboard means the definition will change, therefore need to re-parse the data
            if (newList || parsed || idd.CachedDataDate >= LastRender)
            {
                // Forced to true so that, if the definition is reused below, the fresh tables are
                // still assigned to the existing dashboard.
                parsed = true;
                App.logger.Info("MainPage[{0}] parsing data because cached version is not valid.", app.MMF_POS);

                try
                {
                    // Failures here, including a dataitem with no name attribute, go to
                    // RenderFailed and leave the previous dashboard and tables untouched.
                    tables = ParseDataTables();
                }
                catch (Exception ex)
                {
                    App.logger.Info("MainPage[{0}] error parsing data:\n{1}", app.MMF_POS, ex);
                    app.RenderFailed(ex);
                    return;
                }
            }
            else
            {
                App.logger.Info("MainPage[{0}] using existing data.", app.MMF_POS);
            }

            // new dashboard or updated cached dashboard means the definition will change, need to create and deserialize
            if (newList || idd.CachedDefinitionDate >= LastRender)
            {
                // CachedDefinitionDate at or after LastRender means the server copy changed since
                // the last render. For example, a definition cached at 10:05 with LastRender at
                // 10:00 is rebuilt, while one cached at 09:55 is reused.
                parsed = true;
                App.logger.Info("MainPage[{0}] parsing definition because cached version is not valid. server: {1}, local: {2}", app.MMF_POS, idd.CachedDefinitionDate, LastRender);

                dashboard = new VelraniaDashboard();
                ((CompositePart)dashboard.DataProvider.ComputingEngine).HoldEvaluation = true;
                // Evaluation is held and state waiting is set before tables are assigned and the
                // definition is deserialized. Both stay in place until the filter state has been
                // applied further down.
                dashboard.DataProvider.WaitingForState = true;
                dashboard.RuntimeMode = RuntimeMode.Running;
                dashboard.IsRemoteRendered = IsHtml5;

                if (Layout == Layout.Phone)
                    dashboard.ActiveLayout = "Phone";
                
                try
                {
                    // Passed to Deserialize. It is false only for a thumbnail of personalized
                    // data, and in that case the tables are also withheld from the dashboard.
                    var isDefault = true;
                    if (idd.Command == "__Thumbnail" || idd.Command == "__LocalThumbnail")
                    {
                        if (currentResponse.IsDataPersonalized)
                        {
                            isDefault = false;
                            App.logger.Info("MainPage[{0}] not applying data because dashboard is for thumbnail.", app.MMF_POS);
                        }
                        else
                        {
                            App.logger.Info("MainPage[{0}] assigning tables because dashboard was created.", app.MMF_POS);
                            dashboard.GenericTables = tables;
                            dashboard.GenericTableSources = tableSources;
                        }
                    }
                    else
                    {
                            App.logger.Info("MainPage[{0}] assigning tables because dashboard was created.", app.MMF_POS);
                            dashboard.GenericTables = tables;
                            dashboard.GenericTableSources = tableSources;
                        
                    }

                    // Set before the custom style check, because LoadCustomStyle reads the style
                    // file through this provider.
                    dashboard.ResourceProvider = new ResourceProvider(app.CurrentResponse.Assets);
                    var xml = app.CurrentResponse.Definition;

                    // check for custom style
                    try
                    {
                        // Only looks for the first DashboardStyle element anywhere in the
                        // definition. Any parse failure is swallowed so Deserialize can still run
                        // and report its own error.
                        var xe = XElement.Parse(xml);
                        var style = xe.Descendants("DashboardStyle").FirstOrDefault();

                        if (style != null && string.Equals(style.Value, "Custom", StringComparison.OrdinalIgnoreCase))
                            LoadCustomStyle(dashboard);
                    }
                    catch
                    {
                    }

                    // Called after any custom style has been applied to the dashboard.
                    dashboard.Deserialize(xml, isDefault);
                    App.logger.Info("MainPage[{0}] dashboard.Deserialize time: {1}", app.MMF_POS, sw.Elapsed.ToString());
                }
                catch (Exception ex)
                {
                    App.logger.Info("MainPage[{0}] error parsing definition:\n{1}", app.MMF_POS, ex);
                    app.RenderFailed(ex);
                    return;
                }
            }
            else
            {
                App.logger.Info("MainPage[{0}] using existing definition.", app.MMF_POS);
                ((CompositePart)dashboard.DataProvider.ComputingEngine).HoldEvaluation = true;
                // The reused dashboard is put back into the same held state that a new one gets
                // above.
                dashboard.DataProvider.WaitingForState = true;

                // re-parsed data, need to update data
                if (parsed)
                {
                    App.logger.Info("MainPage[{0}] assigning tables because data and/or definition were not valid.", app.MMF_POS);
                    dashboard.GenericTables = tables;
                    dashboard.GenericTableSources = tableSources;
                }
                else
                    App.logger.Info("MainPage[{0}] not applying data because it is already valid.", app.MMF_POS);

            }

            // get the dashboard title, keep it for after the rendering to compare for regeneration of title image
            idd.DashboardTitle = dashboard.DashboardTitle;

            if (idd.Scale == 0.0)
                idd.Scale = DefaultLanguageViewScaling;

            // A zero scale is first treated as 1.0, then multiplied for special languages. For
            // example, scale 1.0 with a dashboard language of th-TH becomes 1.4, and the trigger
            // handler later uses a zoom of 1/1.4 ≈ 0.714.
            idd.Scale = idd.Scale * (SpecialLanguages.Contains(dashboard.DashboardLanguage) ? SpecialLanguageViewScaling : DefaultLanguageViewScaling);

            ApplyDefaultView(idd);

            // Released only after ApplyDefaultView, so the saved filters are in place before the
            // provider stops waiting.
            dashboard.DataProvider.WaitingForState = false;
            // Taken after all cache checks, so the next call compares the server's cached dates
            // against the moment this render began.
            LastRender = DateTime.UtcNow;

            InitiateRendering();
        }

        Collection<GenericTableSource> ParseDataSources()
        {
            var ds = new Collection<GenericTableSource>();

            var xml = app.CurrentResponse.DataSources;

            // Each direct child of the root becomes one ParameterizedQuerySource, built from its
            // name, source guid and dictionary form. An empty root yields an empty collection.
            var root = XElement.Parse(xml);

            var dataSourceElements = root.Elements();

            foreach (var dsElement in dataSourceElements)
            {
                var xds = DataSource.Deserialize(dsElement);
                var tds = new ParameterizedQuerySource(xds.Name, xds.SourceGuid, xds.ToDictionary());
                ds.Add(tds);
            }

            return ds;
        }

        Collection<GenericTable> ParseDataTables()
        {
            var xml = ((App)Application.Current).CurrentResponse.Data;

            var xdoc = XDocument.Parse(xml);

            // get all the data
            List<XElement> dataItems = (from d in xdoc.Descendants() where d.Name.LocalName.ToLower() == "dataitem" select d).ToList();

            var tables = new Collection<GenericTable>();

            // iterate through the data elements and convert them to generic tables
            foreach (var item in dataItems)
            {
                // we should have the values in CSV format
                var table = new CsvToGenericTable();

                // An item with no text still yields a table, with no data read into it, that keeps
                // its id and its place in the list.
                if (!string.IsNullOrEmpty(item.Value))
                {
                    table.Read(item.Value);
                    App.logger.Info("MainPage[{0}] CsvToGenericTable time: {1}", app.MMF_POS, sw.Elapsed.ToString());
                }

                // copy the id
                table.Id = item.Attribute("name").Value;
                // make sure its id is unique
                table.Id = Excel.CleanWorksheetId(tables.ToList(), table);
                // Table order follows document order.
                tables.Add(table);
            }

            return tables;
        }

        public void LoadCustomStyle(VelraniaDashboard dashboard)
        {
            bool custom = false;
            try
            {
                // The stream is disposed as soon as the style is loaded. Any exception, a missing
                // stream or a null style leaves custom false.
                using (var s = dashboard.ResourceProvider.GetStream("Style", "Windows8-Style.xaml"))
                {
                    if (s != null)
                    {
                        var style = DashboardStyle.LoadStyle(s);

                        if (style != null)
                        {
                            dashboard.SetDashboardStyle(style);
                            custom = true;
                        }
                    }
                }
            }
            catch
            {
            }

            if (!custom)
            {
                // The named Default style is the fallback whenever no custom style could be
                // applied.
                var style = DashboardStyle.LoadStyle("Default");
                dashboard.SetDashboardStyle(style);
            }
        }

        void InitiateRendering()
        {
            App.logger.Info("MainPage[{0}] InitiateRendering ET:{1}", app.MMF_POS, sw.Elapsed.ToString());

            // trigger for size changed to finish rendering
            DashboardGrid.SizeChanged += DashboardGridTrigger_SizeChanged;

            // rendering requires width/height to make all aspects of the layout definition fit in the minimum size required by the charts
            origWidth = double.IsNaN(DashboardGrid.Width) ? 0 : DashboardGrid.Width;
            // Widening the grid by one unit guarantees a size change even when its current size
            // already fits. That layout pass fires the trigger handler.
            DashboardGrid.Width = origWidth + 1;

        }

        void DashboardGridTrigger_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            App.logger.Info("MainPage[{0}] Trigger_SizeChanged ET:{1}", app.MMF_POS, sw.Elapsed.ToString());

            // Unsubscribes itself so it runs once per InitiateRendering. The content handler is
            // removed before it is added so that repeated passes never attach it twice.
            DashboardGrid.SizeChanged -= DashboardGridTrigger_SizeChanged;

            DashboardGrid.SizeChanged -= DashboardGrid_SizeChanged;
            DashboardGrid.SizeChanged += DashboardGrid_SizeChanged;

            // add the dashboard
            DashboardGrid.Children.Add(dashboard);

            // Returning the grid to its automatic width causes another size change, which
            // DashboardGrid_SizeChanged handles.
            DashboardGrid.ClearValue(FrameworkElement.WidthProperty);

            var idd = ((App)Application.Current).CurrentResponse.Idd;
            var zoom = 1 / idd.Scale;

            // The layout is sized to the page divided by the scale. For example, scale 2 on a
            // 1000×600 page gives zoom 0.5, a 500×300 layout and a 37.5-unit title row.
            MainLayout.Width = this.Width * zoom;
            MainLayout.Height = this.Height * zoom;

            if (TitleRowDefinition.Height.Value != 0)
            {
                TitleRowDefinition.Height = new GridLength(TitleRowHeight * zoom);
                // The title text is scaled by the same zoom so it fits the resized row.
                TitleRowPanel.RenderTransform = new ScaleTransform(zoom, zoom);
            }

        }

        void DashboardGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            App.logger.Info("MainPage[{0}] SizeChanged ET:{1}", app.MMF_POS, sw.Elapsed.ToString());

            // remove
            DashboardGrid.SizeChanged -= DashboardGrid_SizeChanged;

            // update the title
            var titleBinding = new Binding { Path = new PropertyPath("DashboardTitle"), Source = dashboard };
            var subtitleBinding = new Binding { Path = new PropertyPath("Subtitle"), Source = dashboard };

            Brush backgroundBrush;
            Brush titleBrush;
            Brush subTitleBrush;

            var style = dashboard.DashboardStyle;

            // DashboardAccent picks the accent brush set. Without a style, fixed fallback brushes
            // are used.
            if (style != null)
            {
                if (dashboard.DashboardAccent)
                {
                    backgroundBrush = style.AccentBackground;
                    titleBrush = style.AccentTitleBrush;
                    subTitleBrush = style.AccentSubTitleBrush;
                }
                else
                {
                    backgroundBrush = style.Background;
                    titleBrush = style.TitleBrush;
                    subTitleBrush = style.SubTitleBrush;
                }
            }
            else
            {
                backgroundBrush = new SolidColorBrush(Color.FromArgb(0xff, 0x33, 0x33, 0x33));
                titleBrush = new SolidColorBrush(Color.FromArgb(0xff, 0xee, 0xee, 0xee));
                subTitleBrush = new SolidColorBrush(Color.FromArgb(0xff, 0x99, 0x99, 0x99));
            }

            MasterLayoutTitle.SetBinding(TextBlock.TextProperty, titleBinding);
            MasterLayoutSubTitle.SetBinding(TextBlock.TextProperty, subtitleBinding);
            MasterLayoutTitle.Foreground = titleBrush;
            MasterLayoutSubTitle.Foreground = subTitleBrush;

            // Runs before the background brush is set. The texture sits in TextureGrid, which
            // spans both rows of BackgroundGrid.
            LoadBackgroundTexture();

            BackgroundGrid.Background = backgroundBrush;

            // hopefully the binding takes place before we can dispatch to idle, but not as important as the layout
            Dispatcher.BeginInvoke(new Action(() => { DispatchIdle(); }), DispatcherPriority.Loaded);
        }

        void LoadBackgroundTexture()
        {
            // Cleared first so repeated passes never stack textures.
            TextureGrid.Children.Clear();

            if (dashboard == null)
                return;

            UIElement image = null;

            if (dashboard.UsingCustomStyle)
            {
                try
                {
                    var provider = dashboard.ResourceProvider;

                    using (var s = dashboard.ResourceProvider.GetStream("Style", "Windows8-Background-1366x768.100.png"))
                    {
                        if (s != null)
                        {
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            // OnLoad decodes the whole image during EndInit, so the image stays
                            // usable after the using block disposes the stream.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = s;
                            bmp.EndInit();
                            image = new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.UniformToFill };
                        }
                    }
                }
                catch
                {
                }
            }

            if (image == null)
                image = dashboard.DashboardTexture;

            if (image != null)
                TextureGrid.Children.Insert(0, image);
        }

        void DispatchIdle()
        {
            App.logger.Info("MainPage[{0}] DispatchIdle ET:{1}", app.MMF_POS, sw.Elapsed.ToString());

            Dispatcher.BeginInvoke(new Action(() =>
            {
                RenderDashboard();
            }), DispatcherPriority.ApplicationIdle);
        }

        void RenderDashboard()
        {
            var inter = ((App)Application.Current).CurrentResponse.Idd;
            // The subtitle is copied after bindings and layout have run, so it reflects the
            // rendered dashboard.
            inter.DashboardSubtitle = dashboard.Subtitle;

            if (firstTimeInVisualTree)
            {
                App.logger.Info("MainPage[{0}] FIRST RenderDashboard {1} ET:{2}", app.MMF_POS, "", sw.Elapsed.ToString());
                firstTimeInVisualTree = false;

                // On the first pass the dashboard is taken back out of the grid. The filters are
                // applied again and the whole size-trigger sequence is repeated, so the second
                // pass reaches the else branch.
                dashboard = (VelraniaDashboard)DashboardGrid.Children[0];
                DashboardGrid.Children.Clear();

                ApplyDefaultView(inter);

                InitiateRendering();
            }
            else
            {
                App.logger.Info("MainPage[{0}] RenderDashboard {1} ET:{2}", app.MMF_POS, "", sw.Elapsed.ToString());

                ((App)Application.Current).DsApp.Start();
            }
        }

        public void Dispose()
        {
            // Only the content handler is detached. The trigger handler removes itself when it
            // fires.
            if (DashboardGrid != null)
                DashboardGrid.SizeChanged -= this.DashboardGrid_SizeChanged;
        }
    }
}

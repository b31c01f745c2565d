/*
 * Runs as a worker process that serves one render request at a time through named shared memory
 * and events whose names end in the index from the first command-line argument. The constructor
 * loads settings from the service's config file, sets the process culture, builds the Autofac
 * container and the shared memory, then blocks until a definition is signalled, so the first
 * request is handled before the WPF loop starts. HandleDefinition reads the request, picks a
 * layout and size, attaches a page to a window host and starts LoadDashboard. RenderComplete
 * writes the response, signals back and waits for the next definition. The exception handlers
 * route failures through RenderFailed so a response carrying the error is still written.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Autofac;
using Velrania.Rendering.Common;
using Velrania.Server;
using Velrania.Server.Core;
using NLog;

namespace Velrania.Rendering.Viewer
{
    public class App : Application, IHostedApp
    {
        internal static Logger logger = NLog.LogManager.GetLogger("Viewer");
        /// <summary>
        /// Holds the request being served and its result; null between requests, which
        /// HandleDefinition uses to decide whether to read a fresh request from shared memory.
        /// </summary>
        internal RenderResponse CurrentResponse;
        internal IRenderable CurrentPage;
        /// <summary>
        /// Set once the response for the current request has been written, so a later failure does
        /// not write a second one; cleared when the next definition arrives.
        /// </summary>
        internal bool ResponseSent;
        /// <summary>
        /// With this false, the constructor forces UserInteractive to false and pages are hosted in
        /// an HwndSource instead of a visible Window.
        /// </summary>
        private static bool UseRealWindow = false;
        private static bool UserInteractive = false;
        private static bool UseCaching = true;
        /// <summary>
        /// True while the extra phone render of a __Thumbnail request is pending, so the next
        /// RenderComplete writes the response instead of starting another phone render.
        /// </summary>
        public bool PhoneThumbnailGenerated;
        /// <summary>
        /// Size chosen by the latest GetIRenderablePage call; HandleDefinition copies it to the
        /// real window when one is used.
        /// </summary>
        internal Size CurrentResolvedSize = new Size();
        internal static double MinimumRenderHeight = 100;
        public EventWaitHandle DefinitionWait { get; set; }
        public EventWaitHandle DefinitionHandled { get; set; }
        public MemoryMappedFile DefinitionFile { get; set; }
        public MemoryMappedFile ThumbnailFile { get; set; }
        /// <summary>
        /// Index that makes the shared memory and event names unique per worker; -1 when the
        /// argument is absent or not a number.
        /// </summary>
        internal int MMF_POS = -1;
        internal string ServiceExePath { get; set; }
        internal string ServiceExeName { get; set; }
        public HwndSource MwSrc { get; set; }
        /// <summary>
        /// Reads through CurrentResponse, so it throws NullReferenceException when no request is
        /// current.
        /// </summary>
        public InterDomainData Idd { get { return CurrentResponse.Idd; } }

        // container
        internal IContainer Container { get; set; }
        /// <summary>
        /// Both sizes are in KiB because InitSharedMemory multiplies them by 1024, so the default
        /// 16384 maps 16,777,216 bytes.
        /// </summary>
        internal int RequestMemoryFileSize = 16384;
        internal int ResponseMemoryFileSize = 16384;

        // page cache
        internal List<IRenderable> PageCache { get; set; }

        // layout sizes
        public Dictionary<Layout, LayoutSize> LayoutSizes { get; set; }
        internal string DefaultThreadCulture = "en-US";
        private Regex EmptyPhoneLayout = new Regex("<DashboardLayout([^>]+)Name=\"Phone\"([^>]+)/>", RegexOptions.Multiline);
        private Exception LastFilteredException;
        private Regex DashboardLanguage = new Regex("<DashboardLanguage>(.+?)</DashboardLanguage>", RegexOptions.Singleline);

        public App()
        {
            // Handlers are attached first so that failures during startup or rendering are logged
            // and, once a request exists, reported back.
            AppDomain.CurrentDomain.UnhandledException += AppDomain_UnhandledException;
            logger.Info("App starting");
            PageCache = new List<IRenderable>();

            Dispatcher.UnhandledExceptionFilter += Dispatcher_UnhandledExceptionFilter;
            DispatcherUnhandledException += Current_DispatcherUnhandledException;

            if (!UseRealWindow)
            {
                UserInteractive = false;
            }
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                // The ternary is needed because TryParse writes 0 into MMF_POS on failure; for
                // example "3" gives 3 and "x" gives -1.
                MMF_POS = int.TryParse(args[1], out MMF_POS) ? MMF_POS : -1;
            }
            if (args.Length > 2)
            {
                ServiceExePath = args[2];
                var f = new System.IO.FileInfo(ServiceExePath);
                // Strips the extension to get the name of the settings section, e.g. a path ending
                // in Renderer.exe gives Renderer and the section Renderer.Properties.Settings.
                ServiceExeName = f.Name.Replace(f.Extension, string.Empty);
            }
            logger.Info("App[{0}] index: {0}, ServiceExePath: {1}", MMF_POS, ServiceExePath);

            // Settings are read before the culture, IoC and shared memory steps because they
            // supply the culture name and the mapping sizes.
            InitSettings();

            try
            {
                SetDefaultCulture(new CultureInfo(DefaultThreadCulture));
            }
            catch (Exception ex)
            {
                logger.Error("App[{0}] Failed to set default thread culture (Setting: {1}): \n{2}", MMF_POS, DefaultThreadCulture, ex.ToString());
            }

            InitializeIoC();
            InitializeMapper();
            InitLayoutSizes();
            InitSharedMemory();
            logger.Info("App[{0}] started and waiting for definition", MMF_POS);
            // Blocks the UI thread until DefinitionHandled is signalled; the first request is
            // rendered here, before Main calls Run, and later ones are picked up from
            // RenderComplete.
            DefinitionHandled.WaitOne();
            ResponseSent = false;
            HandleDefinition();
        }

        private void SynchronizationContext_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            CurrentResponse.Idd.Error = new Common.Error(e.Exception);
            RenderFailed(e.Exception);
        }

        /// <summary>
        /// Dispatcher exceptions are recorded on the current response and turned into a failed
        /// render so a reply is still written.
        /// </summary>
        private void Dispatcher_UnhandledExceptionFilter(object sender, System.Windows.Threading.DispatcherUnhandledExceptionFilterEventArgs e)
        {
            LastFilteredException = e.Exception;
            CurrentResponse.Idd.Error = new Common.Error(e.Exception);
            RenderFailed(e.Exception);
        }

        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            if (CurrentResponse != null && e.Exception != LastFilteredException)
            {
                CurrentResponse.Idd.Error = new Common.Error(e.Exception);
                RenderFailed(e.Exception);
            }
        }

        private void AppDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            try
            {
                // CurrentResponse is null before the first request and after a failure, so this
                // can throw; the empty catch keeps the logging below running.
                var exception = (Exception)e.ExceptionObject;
                CurrentResponse.Idd.Error = new Common.Error(exception);
                RenderFailed(exception);
            }
            catch
            {
                //ignore
            }

            string s = string.Format("App[{0}] An unhandled exception has occurred: {1}", MMF_POS, e.ExceptionObject);
            if (e.IsTerminating)
            {
                logger.Fatal(s);
            }
            else
            {
                logger.Error(s);
            }
        }

        private void InitSettings()
        {
            if (!string.IsNullOrEmpty(ServiceExePath))
            {
                // Reads the service's own config file by its exe path; nothing is read when no
                // path was passed on the command line.
                var c = ConfigurationManager.OpenExeConfiguration(ServiceExePath);

                if (c != null)
                {
                    var appSection =
                        (ApplicationSettingsGroup)c.SectionGroups.Get("applicationSettings");
                    if (appSection != null)
                    {
                        // Each setting is taken from the text of its serialized XML value; a
                        // setting that is absent leaves the field at its default.
                        var settings = (ClientSettingsSection)appSection.Sections.Get(ServiceExeName + ".Properties.Settings") ?? new ClientSettingsSection();

                        if (settings.Settings.Get("RequestMemoryFileSize") != null)
                        {
                            int tmpSize;
                            bool isValid = int.TryParse(settings.Settings.Get("RequestMemoryFileSize").Value.ValueXml.InnerText, out tmpSize);
                            if (isValid)
                            {
                                RequestMemoryFileSize = tmpSize;
                                logger.Info("App[{0}] using Service value for RequestMemoryFileSize: {1}", MMF_POS, RequestMemoryFileSize);
                            }
                        }

                        if (settings.Settings.Get("ResponseMemoryFileSize") != null)
                        {
                            int tmpSize;
                            bool isValid = int.TryParse(settings.Settings.Get("ResponseMemoryFileSize").Value.ValueXml.InnerText, out tmpSize);
                            if (isValid)
                            {
                                ResponseMemoryFileSize = tmpSize;
                                logger.Info("App[{0}] using Service value for ResponseMemoryFileSize: {1}", MMF_POS, ResponseMemoryFileSize);
                            }
                        }

                        if (settings.Settings.Get("DefaultThreadCulture") != null)
                        {
                            DefaultThreadCulture = settings.Settings.Get("DefaultThreadCulture").Value.ValueXml.InnerText;
                            if (!string.IsNullOrEmpty(DefaultThreadCulture))
                            {
                                logger.Info("App[{0}] using Service value for DefaultThreadCulture: {1}", MMF_POS, DefaultThreadCulture);
                            }
                            else
                            {
                                // An empty configured value falls back to en-US.
                                DefaultThreadCulture = "en-US";
                                logger.Info("App[{0}] using Default value for DefaultThreadCulture: {1}", MMF_POS, DefaultThreadCulture);
                            }
                        }

                        if (settings.Settings.Get("ViewerPageCacheEnabled") != null)
                        {
                            // Parsing into a temporary keeps the current default when the value is
                            // not a valid boolean.
                            bool tmpVal = UseCaching;
                            bool isValid = bool.TryParse(settings.Settings.Get("ViewerPageCacheEnabled").Value.ValueXml.InnerText, out tmpVal);
                            if (isValid)
                            {
                                logger.Info("App[{0}] using Service value for ViewerPageCacheEnabled: {1}", MMF_POS, tmpVal);
                                UseCaching = tmpVal;
                            }
                            else
                            {
                                logger.Info("App[{0}] using Default value for ViewerPageCacheEnabled: {1}", MMF_POS, UseCaching);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the IoC container.
        /// </summary>
        private void InitializeIoC()
        {
            var builder = new ContainerBuilder();

            // Registers every Autofac module of type ModuleRegistration found in that type's
            // assembly.
            builder.RegisterAssemblyModules<ModuleRegistration>(typeof(ModuleRegistration).Assembly);

            Container = builder.Build();
        }

        private void InitializeMapper()
        {
            AutoMapperConfiguration.Configure();
        }

        public void InitLayoutSizes()
        {
            LayoutSizes = new Dictionary<Layout, LayoutSize>();
            // Master can be resolved anywhere from 1281x583 up to 1920x874, while Phone's minimum,
            // default and maximum are all 480x583.
            LayoutSizes.Add(Layout.Master, new LayoutSize() { Minimum = new Size(1281, 583), Default = new Size(1281, 583), Maximum = new Size(1920, 874) });
            LayoutSizes.Add(Layout.Phone, new LayoutSize() { Minimum = new Size(480, 583), Default = new Size(480, 583), Maximum = new Size(480, 583) });
        }

        private void InitSharedMemory()
        {
            logger.Info("App[{0}] initializing shared memory", MMF_POS);
            // Names carry MMF_POS, e.g. index 3 gives DZRENDER_THUMB_3 and DZRENDER_DEF_3;
            // CreateOrOpen lets either process create a mapping first.
            ThumbnailFile = MemoryMappedFile.CreateOrOpen("DZRENDER_THUMB_" + MMF_POS, ResponseMemoryFileSize * 1024);
            DefinitionFile = MemoryMappedFile.CreateOrOpen("DZRENDER_DEF_" + MMF_POS, RequestMemoryFileSize * 1024);
            // Both events auto-reset, so each Set releases exactly one wait: DefinitionHandled is
            // awaited for incoming definitions and DefinitionWait is set after a response is
            // written.
            DefinitionWait = new EventWaitHandle(false, EventResetMode.AutoReset, "DZRENDER_WAIT_" + MMF_POS);
            DefinitionHandled = new EventWaitHandle(false, EventResetMode.AutoReset, "DZRENDER_HANDLED_" + MMF_POS);
        }

        public void InitRealWindow()
        {
            // Creates the window once and reuses it for later requests; ESC handling is only
            // attached in interactive mode.
            if (MainWindow == null)
            {
                MainWindow = new Window();
                MainWindow.ResizeMode = ResizeMode.CanResizeWithGrip;
                MainWindow.Activate();
                if (UserInteractive)
                {
                    MainWindow.KeyDown += MainWindow_KeyDown;
                }
            }
        }

        private void InitWindow()
        {
            // The HwndSource is created once and reused; SizeToContent lets it take the size of
            // the page set as its RootVisual.
            if (MwSrc == null)
            {
                HwndSourceParameters sp = new HwndSourceParameters();
                sp.HwndSourceHook = ApplicationMessageFilter;
                sp.AdjustSizingForNonClientArea = true;
                MwSrc = new HwndSource(sp);
                MwSrc.SizeToContent = SizeToContent.WidthAndHeight;
            }
        }

        /// <summary>
        /// to get a ready to render page with appropriate size
        /// </summary>
        /// <param name="useDefaultSize">false for request to get exact size</param>
        /// <returns></returns>
        private IRenderable GetIRenderablePage(bool useDefaultSize, Layout layout, string language = "en-US")
        {
            IRenderable useThisPage = null;
            bool isRendererOnly = CurrentResponse.Idd.DeliveryMode == DeliveryMode.RendererOnly;
            // Only renderer-only requests that are not thumbnail commands are looked up in or
            // added to the cache.
            bool isPotentiallyCached = isRendererOnly && CurrentResponse.Idd.Command != "__Thumbnail" && CurrentResponse.Idd.Command != "__LocalThumbnail";

            // new page
            if (isPotentiallyCached)
            {
                // Cached pages are keyed by the request's XamlFile and the layout, so one
                // dashboard in Master and Phone layouts makes two entries.
                useThisPage = PageCache.Where(x => x.Guid == CurrentResponse.Idd.XamlFile && x.Layout == layout).FirstOrDefault();
            }
            if (useThisPage == null)
            {
                useThisPage = new MainPage(language, isRendererOnly);

                useThisPage.Layout = layout;
                useThisPage.Guid = CurrentResponse.Idd.XamlFile;

                // Adding only when UseCaching is on keeps the cache empty when caching is
                // disabled, so the lookup above then always misses.
                if (UseCaching)
                {
                    if (isPotentiallyCached)
                    {
                        PageCache.Add(useThisPage);
                    }
                }
                logger.Info("App[{0}] Using new page.", MMF_POS);
            }
            else
            {
                logger.Info("App[{0}] Using cached page.", MMF_POS);
            }

            // size resolution
            var requestedSize = new Size(CurrentResponse.Idd.Width, CurrentResponse.Idd.Height);
            // With useDefaultSize the requested width and height are ignored, e.g. a 900x1400
            // request in Master gets 1281x583; otherwise SizeResolver fits the request to the
            // layout's range.
            var usableSize = useDefaultSize ? LayoutSizes[layout].Default : SizeResolver.ResolveSize(requestedSize, LayoutSizes[layout]);
            CurrentResolvedSize = usableSize;

            ((System.Windows.Controls.Page)useThisPage).Height = usableSize.Height;
            ((System.Windows.Controls.Page)useThisPage).Width = usableSize.Width;

            logger.Info("App[{0}] requested size: {1}, resolved size: {2}", MMF_POS, requestedSize, usableSize);
            // Stored so RenderFailed can remove this page from the cache.
            CurrentPage = useThisPage;
            return useThisPage;
        }

        static IntPtr ApplicationMessageFilter(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returns zero without setting handled, so every window message keeps its normal
            // processing.
            return IntPtr.Zero;
        }

        internal void RenderFailed(Exception e)
        {
            CurrentResponse.Idd.Error = new Common.Error(e);
            logger.Info("App[{0}] render failed, exception: {1}", MMF_POS, e);
            RenderFailed();
        }

        internal void RenderFailed()
        {
            logger.Info("App[{0}] render failed, response sent before fail? {1}", MMF_POS, ResponseSent);
            PhoneThumbnailGenerated = false;
            // A failed page is dropped from the cache so the next request for the same dashboard
            // builds a new one.
            PageCache.Remove(CurrentPage);
            // If the response was already written only cleanup happens; otherwise RenderComplete
            // writes one carrying any error stored in Idd.
            var failedResponse = CurrentResponse;
            if (!ResponseSent)
            {
                RenderComplete();
            }
            if (CurrentResponse == failedResponse)
            {
                CurrentResponse = null;
            }
        }

        /// <summary>
        /// sets the done flag
        /// </summary>
        public void RenderComplete()
        {
            //check for phone layout thumbnail processing
            if (Idd.Command == "__Thumbnail")
            {
                // A __Thumbnail request is rendered twice: the first completion starts a phone
                // render of the same definition and returns without writing, and the second
                // completion writes the response.
                logger.Info("App[{0}] RenderComplete: Render status for phone layout for thumbnail request. Done? {1}", MMF_POS, PhoneThumbnailGenerated);
                if (!PhoneThumbnailGenerated)
                {
                    logger.Info("App[{0}] Rendering Phone Layout for Thumbnail Request.", MMF_POS);
                    RenderPhoneLayout();
                    // Set after the call because HandleDefinition resets the flag to false at its
                    // start.
                    PhoneThumbnailGenerated = true;
                    return; //return here in before thumbnail is sent to accessor
                }
            }

            PhoneThumbnailGenerated = false;
            ResponseSent = true; // prevent failures from jamming this with another response.
            logger.Info("App[{0}] writing response", MMF_POS);
            try
            {
                // Writes through a fresh accessor over the thumbnail mapping; a write error is
                // only logged and the signal below is still sent.
                CurrentResponse.WriteResponseToAccessor(ThumbnailFile.CreateViewAccessor());
            }
            catch (Exception e)
            {
                logger.Error("App[{0}] error writing response:\n{1}", MMF_POS, e);
            }
            if (UseRealWindow && !UserInteractive)
            {
                (MainWindow.Content as IDisposable).Dispose();
            }
            else if (MwSrc != null && MwSrc.RootVisual != null && MwSrc.RootVisual is IDisposable)
            {
                (MwSrc.RootVisual as IDisposable).Dispose();
            }
            // Clearing RootVisual detaches the finished page from the HwndSource before the next
            // request attaches a new one.
            if (MwSrc != null)
            {
                MwSrc.RootVisual = null;
            }
            // Signals that the response in the thumbnail mapping is ready to read.
            DefinitionWait.Set();
            if (UserInteractive)
            {
                logger.Info("App[{0}] finished and interactive until ESC key", MMF_POS);
            }
            else
            {
                // Clearing the response makes HandleDefinition read the next request from shared
                // memory instead of reusing this one.
                CurrentResponse = null;
                logger.Info("App[{0}] finished and waiting for new definition", MMF_POS);
                // Blocks the UI thread until the next definition arrives, then handles it from
                // inside this call.
                DefinitionHandled.WaitOne();
                logger.Info("App[{0}] received a definition", MMF_POS);
                ResponseSent = false;
                HandleDefinition();
            }
        }

        private void RenderPhoneLayout()
        {
            // 220x330 is taller than wide, so HandleDefinition takes its portrait branch.
            Idd.Height = 330;
            Idd.Width = 220;
            Idd.Scale = 1.0;

            if (CheckDefinitionHasPhoneLayout())
            {
                logger.Info("App[{0}] RenderPhoneLayout Using Phone layout for phone thumbnail render.", MMF_POS);
                // Layout.New sends HandleDefinition into the orientation check, which with this
                // portrait size and a phone layout picks Layout.Phone; without a phone layout the
                // request's own layout is kept.
                Idd.Layout = Layout.New;
            }
            else
            {
                logger.Info("App[{0}] RenderPhoneLayout: Using Master layout for phone thumbnail render.", MMF_POS);
            }

            // CurrentResponse is still set, so HandleDefinition reuses the request with these
            // changed values instead of reading shared memory again.
            HandleDefinition();
        }

        public void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // ESC only moves on once a response has been written; it then blocks for the next
                // definition.
                if (ResponseSent)
                {
                    DefinitionHandled.WaitOne();
                    logger.Info("App[{0}] received a definition [INTERACTIVE]", MMF_POS);
                    ResponseSent = false;
                    HandleDefinition();
                }
            }
        }

        /// <summary>
        /// Handles a definition from the accessor
        /// Render, Size, Compute
        /// </summary>
        internal void HandleDefinition()
        {
            logger.Info("App[{0}] HandleDefinition", MMF_POS);

            PhoneThumbnailGenerated = false;
            // A response that is still set comes from RenderPhoneLayout; only a null one means a
            // new request must be read.
            if (CurrentResponse == null)
            {
                CurrentResponse = new RenderResponse();
                try
                {
                    // A read error is only logged and rendering goes on with whatever the response
                    // holds.
                    CurrentResponse.ReadRequestFromAccessor(DefinitionFile.CreateViewAccessor());
                }
                catch (Exception e)
                {
                    logger.Error("App[{0}] error reading request:\n{1}", MMF_POS, e);
                }
            }

            var language = "en-US";
            language = GetLanguage();

            logger.Info("App[{0}] got request for {1} in language {2}", MMF_POS, CurrentResponse.Idd.XamlFile, language);

            IRenderable page = null;

            // For example, Layout.New with 400x800 and a phone layout gives Phone at a resolved
            // size, 400x800 without one gives Master at its default 1281x583, and 1600x800 or a
            // square 800x800 gives Master at a resolved size.
            if (CurrentResponse.Idd.Layout == Layout.New)
            {
                // case 1
                var heightIsTaller = CurrentResponse.Idd.Height > CurrentResponse.Idd.Width;
                if (heightIsTaller)
                {
                    // portrait
                    if (heightIsTaller && CheckDefinitionHasPhoneLayout())
                    {
                        // switching automatically to phone layout
                        page = GetIRenderablePage(false, Layout.Phone, language);
                    }
                    else
                    {
                        // delib we ignore user's Y dimensions 
                        page = GetIRenderablePage(true, Layout.Master, language);
                    }
                }
                else
                {
                    // landscape, no specific resize happened here
                    page = GetIRenderablePage(false, Layout.Master, language);
                }
            }
            else if (CurrentResponse.Idd.Layout == Layout.Phone && CheckDefinitionHasPhoneLayout())
            {
                // case 2
                page = GetIRenderablePage(false, Layout.Phone, language);
            }
            else
            {
                // Any other layout, or Phone without a phone layout, renders Master at its default
                // size.
                page = GetIRenderablePage(true, Layout.Master, language);
            }
            if (UseRealWindow)
            {
                InitRealWindow();
                MainWindow.Height = CurrentResolvedSize.Height;
                MainWindow.Width = CurrentResolvedSize.Width;
                MainWindow.Content = (System.Windows.Controls.Page)page;
                MainWindow.Show();
            }
            else
            {
                InitWindow();
                MwSrc.RootVisual = (System.Windows.Controls.Page)page;
            }

            // Loading starts last, after the page has its size and is attached to a host.
            page.LoadDashboard();
        }

        private string GetLanguage()
        {
            var language = "en-US";

            // The lazy group takes the first DashboardLanguage element and Singleline lets it span
            // lines; e.g. <DashboardLanguage>de-DE</DashboardLanguage> gives de-DE, and no element
            // gives en-US.
            var languageMatch = DashboardLanguage.Match(CurrentResponse.Definition);
            if (languageMatch.Success && languageMatch.Groups.Count > 1)
            {
                language = languageMatch.Groups[1].Value;
            }
            return language;
        }

        private bool CheckDefinitionHasPhoneLayout()
        {
            // Matches a self-closing DashboardLayout tag with Name="Phone", which counts as no
            // phone layout; e.g. <DashboardLayout Id="2" Name="Phone" />
            // makes this return false.
            if (EmptyPhoneLayout.IsMatch(CurrentResponse.Definition))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// WPF needs its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // The constructor already handles the first request before Run starts the dispatcher
            // loop.
            var app = new App();
            app.Run();
        }

        public void SetDefaultCulture(CultureInfo culture)
        {
            // Writes the culture into CultureInfo's private static default-culture fields by
            // reflection, so threads that never set a culture use it. Each pair sits in its own
            // try because InvokeMember throws MissingFieldException when a field name is absent
            // from the running framework, and that attempt is then skipped.
            Type type = typeof(CultureInfo);
            try
            {
                // Windows Vista and Above (.Net 3.0 - .Net 3.5 SP1)
                type.InvokeMember("s_userDefaultCulture",
                    BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    culture,
                    new object[] { culture }
                );

                type.InvokeMember("s_userDefaultUICulture",
                    BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    culture,
                    new object[] { culture }
                );
            }
            catch
            {
                // Ignore Exception
            }
            try
            {
                // Windows Xp   (.Net 3.0 - .Net 3.5 SP1)
                type.InvokeMember("m_userDefaultCulture",
                    BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    culture,
                    new object[] { culture }
                );

                type.InvokeMember("m_userDefaultUICulture",
                    BindingFlags.SetField | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    culture,
                    new object[] { culture }
                );

            }
            catch
            {
                // Ignore Exception
            }
        }

        /// <summary>
        /// Static and created on first access, so all App instances share one HostedApp.
        /// </summary>
        private static HostedApp dsApp;
        public HostedApp DsApp
        {
            get
            {
                if (dsApp == null)
                {
                    dsApp = new HostedApp();
                }
                return dsApp;
            }
        }

        public bool InServerMode
        {
            get
            {
                return DsApp.InServerMode;
            }
        }

        /// <summary>
        /// Explicit interface member exposing WPF's MainWindow, which stays null unless
        /// InitRealWindow has run.
        /// </summary>
        Window IHostedApp.MainWindow
        {
            get
            {
                return MainWindow;
            }
        }
    }
}

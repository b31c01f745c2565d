/*
 * Hosts the data-view update scheduler, either as a Windows service or, with /console, in a
 * console window that runs until Escape is pressed. Main can instead install or uninstall the
 * service through the installer classes in this assembly. The /username= and /password= arguments
 * are kept in static properties, which ServerServiceInstaller reads during install. OnStart
 * configures AutoMapper, builds the static Autofac container, then resolves and starts the
 * UpdateScheduler. OnStop stops the scheduler, and Dispose releases the container.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Autofac;
using AutoMapper;
using Velrania.Server.Core;
using NLog;

namespace Velrania.Server.DataService
{
    public class ServerService : ServiceBase
    {
        /// <summary>
        /// Static, so the container built in OnStart is shared by every instance; Dispose releases
        /// it and sets it to null.
        /// </summary>
        internal static Autofac.IContainer _container;
        internal UpdateScheduler _updateScheduler;

        public ServerService()
        {
            // empty
        }

        public static string Username { get; set; }
        public static string Password { get; set; }

        public static void Main(string[] args)
        {
            var runningAsConsole = false;

            if (args.Length > 0)
            {
                // Kept with their prefix, which ServerServiceInstaller strips. SingleOrDefault
                // leaves null when the argument is absent and throws if it is given twice. The
                // prefix match is case-sensitive, unlike the switch below.
                Username = args.SingleOrDefault(x => x.StartsWith("/username="));
                Password = args.SingleOrDefault(x => x.StartsWith("/password="));

                for (int i = 0; i < args.Length; i++)
                {
                    // Arguments are matched after lowercasing and trimming, so "/INSTALL " also
                    // installs. /install and /uninstall return at once, so whichever comes first
                    // wins and later arguments are ignored; /console only sets a flag.
                    switch (args[i].ToLower().Trim())
                    {
                        case "/install":
                            InstallService(args);
                            return;

                        case "/uninstall":
                            UninstallService();
                            return;

                        case "/console":
                            runningAsConsole = true;
                            break;
                    }
                }
            }

            if (runningAsConsole)
            {
                Console.WriteLine("Starting Velrania Data Service...");

                var service = new ServerService();
                // OnStart is called directly with the same arguments, since no service control
                // manager is involved here.
                service.OnStart(args);
                
                Console.WriteLine();
                Console.WriteLine("Press [ESC] to shutdown.");

                ConsoleKeyInfo key;
                do
                {
                    key = Console.ReadKey(true);
                }
                while (key.Key != ConsoleKey.Escape);

                Console.WriteLine("Stopping Velrania Data Service...");

                // Stops the scheduler before Dispose releases the container that created it.
                service.OnStop();
                service.Dispose();
            }
            else
            {
                ServiceBase.Run(new ServerService());
            }
        }

        private static bool IsServiceInstalled()
        {
            return GetServiceController() != null;
        }

        private static ServiceController GetServiceController()
        {
            // Matched by the exact name that ServerServiceInstaller assigns, so the two must
            // change together.
            return ServiceController
                .GetServices()
                .FirstOrDefault(s => s.ServiceName == "velraniadata");
        }

        private static void InstallService(string[] args)
        {
            if (IsServiceInstalled())
            {
                Console.WriteLine("Velrania Data Service already installed.");
                return;
            }

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // InstallHelper runs the RunInstaller-marked installers in this executable, which is
            // how ServerServiceInstaller.Install picks up the Username and Password stored by
            // Main.
            ManagedInstallerClass.InstallHelper(new[] { assembly.Location });
        }

        private static void UninstallService()
        {
            if (!IsServiceInstalled())
            {
                Console.WriteLine("Velrania Data Service not installed.");
                return;
            }

            // A service that is not stopped is asked to stop before it is removed.
            if (GetServiceController().Status != ServiceControllerStatus.Stopped)
            {
                GetServiceController().Stop();
            }

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            ManagedInstallerClass.InstallHelper(new[] { "/u", assembly.Location });
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnContinue()
        {
            base.OnContinue();
        }

        /// <summary>
        /// Mappings and the container must exist before the scheduler is resolved, because the
        /// scheduler and its constructor dependencies come from the container.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // configure mappings
            AutoMapperConfiguration.Configure();

            // enable spreadsheet export
            GemBox.Spreadsheet.SpreadsheetInfo.SetLicense("YOUR-GEMBOX-LICENSE-KEY");

            // register components
            RegisterComponents(args);

            // start scheduler
            _updateScheduler = _container.Resolve<UpdateScheduler>();
            _updateScheduler.Start();

            base.OnStart(args);
        }

        protected override void Dispose(bool disposing)
        {
            if (_container != null)
            {
                // Autofac disposes the IDisposable components it created, including the resolved
                // UpdateScheduler, so OnStop must already have stopped the scheduler thread.
                _container.Dispose();
                _container = null;
            }

            base.Dispose(disposing);
        }

        protected override void OnStop()
        {
            // stop scheduler
            _updateScheduler.Stop();

            base.OnStop();
        }

        /// <summary>
        /// Registers module types from ModuleRegistration's assembly, then the scheduler, then
        /// performance counters for this assembly, whose attributed classes declare counters that
        /// the scheduler increments.
        /// </summary>
        private void RegisterComponents(string[] args)
        {
            var builder = new ContainerBuilder();

            // add available modules
            builder.RegisterAssemblyModules<ModuleRegistration>(new[] { typeof(ModuleRegistration).Assembly });

            // register update scheduler
            builder.RegisterType<UpdateScheduler>();

            // add performance counters
            ModuleRegistration.RegisterPerformanceCounters(builder, typeof(ServerService).Assembly);

            // build
            _container = builder.Build();
        }
    }
}

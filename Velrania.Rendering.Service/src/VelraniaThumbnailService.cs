/*
 * Hosts the thumbnail renderer as a Windows service or from a console, wiring a dependency
 * container, a pool of viewer processes, a request queue and two singleton request sources.
 * Startup order matters: the container is built first because the server source takes its document
 * store from it, then the pool is created, then the sources are initialized, then the queue is
 * created and started, and only then do the sources start, so requests arrive only once the queue
 * is running. Shutdown reverses this: sources stop first, then the queue, then the pool is cleared
 * and leftover processes are killed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using Autofac;
using Autofac.Builder;
using Velrania.Rendering.Service.RequestSources;
using Velrania.Server;
using Velrania.Server.Core;
using NLog;
using System.Timers;

namespace Velrania.Rendering.Service
{
    public class VelraniaThumbnailService : ServiceBase
    {
        private static Logger logger = LogManager.GetLogger("Service");
        /// <summary>
        /// Internal so that the queue and request sources, which receive this service through
        /// Start, can reach the container, queue and pool.
        /// </summary>
        internal Autofac.IContainer Container;
        internal RequestQueue RequestQueue;
        internal ProcessPool Processes;

        private static Timer T1;

        private System.ComponentModel.IContainer components;

        public VelraniaThumbnailService()
        {
            logger.Info("VelraniaRenderingService Service ctor");
            InitializeComponent();
        }

        //For when we run from console
        public void ConsoleOnStart(string[] args)
        {
            // OnStart never reads its arguments, so passing null is enough.
            OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            logger.Info("VelraniaRenderingService OnStart");

            InitializeIoC();
            logger.Info("VelraniaRenderingService After IoC Initialization");

            Processes = new ProcessPool(this);
            //if we couldn't find the Viewer executable, fail immediately
            if (!Processes.Initialized)
            {
                // FailFast ends the process at once, so neither OnStop nor any cleanup runs.
                Environment.FailFast("Could not find Viewer executable.");
                return;
            }
            logger.Info("VelraniaRenderingService After Process Creation");

            InitializeRequestSources();
            logger.Info("VelraniaRenderingService After Request Sources Initialization");

            InitializeQueue();
            // The queue must be running before the sources start so that no request arrives at a
            // queue that is not processing yet.
            StartProcessingQueue();

            StartRequestSources();


            logger.Info("VelraniaRenderingService startup success.");
        }

        //For when we run from console
        public void ConsoleOnStop()
        {
            OnStop();
        }

        protected override void OnStop()
        {
            logger.Info("VelraniaRenderingService stopping.");
            StopRequestSources();
            // Sources are stopped before the queue so that nothing new is queued while the queue
            // shuts down.
            StopProcessingQueue();
            logger.Info("VelraniaRenderingService clearing processes.");
            Processes.ClearPool();
            Program.KillZombies();
            logger.Info("VelraniaRenderingService stopped.");
        }

        private void InitializeIoC()
        {
            var builder = new ContainerBuilder();
            builder.RegisterAssemblyModules<ModuleRegistration>(new[] {typeof (ModuleRegistration).Assembly});
            Container = builder.Build(ContainerBuildOptions.None);
            AutoMapperConfiguration.Configure();
        }

        private void InitializeQueue()
        {
            RequestQueue = new RequestQueue();
            RequestQueue.Initialize();
        }

        private void StartProcessingQueue()
        {
            RequestQueue.Start(this);
        }

        private void StopProcessingQueue()
        {
            RequestQueue.Stop();
        }

        public void InitializeRequestSources()
        {
            // This resolves from the container built in InitializeIoC, so it must run after that
            // step.
            ServerSource.Document = Container.Resolve<Raven.Client.IDocumentStore>();
            ServerSource.Instance.Initialize();
            NetworkSource.Instance.Initialize();
        }

        private void StartRequestSources()
        {
            ServerSource.Instance.Start(this);
            NetworkSource.Instance.Start(this);
        }

        private void StopRequestSources()
        {
            ServerSource.Instance.Stop();
            NetworkSource.Instance.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code pertinent to Designer

        private void InitializeComponent()
        {
            ServiceName = "VelraniaRenderingService";
        }

        #endregion
    }
}

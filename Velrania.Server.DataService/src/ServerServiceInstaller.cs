/*
 * Describes the Windows service to the installer tools: an automatically started service named
 * velraniadata that runs as LocalSystem unless both credentials were passed to Main.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using NLog;

namespace Velrania.Server.DataService
{
    /// <summary>
    /// RunInstaller(true) lets ManagedInstallerClass.InstallHelper find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ServerServiceInstaller : Installer
    {
        private ServiceProcessInstaller _process;
        private ServiceInstaller _service;

        public ServerServiceInstaller()
        {
            _process = new ServiceProcessInstaller();
            _service = new ServiceInstaller();

            // service information
            _service.ServiceName = "velraniadata";
            _service.DisplayName = "Velrania Data Service";
            _service.StartType = ServiceStartMode.Automatic;

            // register
            this.Installers.Add(_process);
            this.Installers.Add(_service);
        }

        public override void Install(IDictionary stateSaver)
        {
            // Both arguments are needed; with only one, the service falls back to LocalSystem.
            // Replace strips the prefix, so "/username=svc" becomes "svc".
            if (ServerService.Username != null &&
                ServerService.Password != null)
            {
                _process.Account = ServiceAccount.User;
                _process.Username = ServerService.Username.Replace("/username=", "");
                _process.Password = ServerService.Password.Replace("/password=", "");
            }
            else
            {
                _process.Account = ServiceAccount.LocalSystem;
            }

            base.Install(stateSaver);
        }
    }
}

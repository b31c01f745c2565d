/*
 * Registers the server as an automatically started Windows service named velrania and picks its
 * run account at install time. Install reads the account from ServerService.Username and
 * ServerService.Password, so those must hold values before the installer runs, or the service runs
 * as LocalSystem.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace Velrania.Server.Service
{
    [RunInstaller(true)]
    public class ServerServiceInstaller : Installer
    {
        ServiceProcessInstaller _process;
        ServiceInstaller _service;

        public ServerServiceInstaller()
        {
            _process = new ServiceProcessInstaller();
            _service = new ServiceInstaller();

            _service.ServiceName = "velrania";
            _service.DisplayName = "Velrania Server";
            _service.StartType = ServiceStartMode.Automatic;

            this.Installers.Add(_process);
            this.Installers.Add(_service);
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // A user account is used only when both values are non-null. If either one is missing,
            // the service falls back to LocalSystem.
            if (ServerService.Username != null &&
                ServerService.Password != null)
            {
                _process.Account = ServiceAccount.User;
                // Strips the command-line prefix, so "/username=svc" becomes "svc". A value
                // without the prefix passes through unchanged.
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

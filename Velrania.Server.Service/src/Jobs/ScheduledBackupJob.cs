/*
 * Runs one backup per trigger for the "user/1" account, writing to the directory stored in that
 * account's backup settings. It skips the run and logs an error when a backup is already in
 * progress.
 */
using Velrania.Server.Core.Administration;
using NLog;
using Quartz;
using System;

namespace Velrania.Server.Service.Jobs
{
    /// <summary>
    /// Performs the scheduled backup.
    /// </summary>
    [DisallowConcurrentExecution]
    public class ScheduledBackupJob : IJob
    {
        private readonly Core.Interfaces.IAdministrationService _admin;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ScheduledBackupJob(Core.Interfaces.IAdministrationService admin)
        {
            this._admin = admin;
        }

        /// <summary>
        /// Performs task.
        /// </summary>
        public void Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.Debug("Starting ScheduledBackupJob...");

                // The same identifier is used for the running check, the settings lookup and the
                // backup call, so all three refer to one account.
                if (!(bool)_admin.IsBackupRunning("user/1"))
                {
                    _admin.PerformBackup(
                        "user/1",
                        ((BackupSettings)_admin.LoadBackupSettings("user/1")).Directory);
                }
                else
                {
                    _logger.Error("Cannot perform scheduled backup since backup is already running!");
                }

                _logger.Debug("Finished ScheduledBackupJob.");
            }
            catch (Exception ex)
            {
                // Any failure, including one from loading the settings, is logged and swallowed so
                // the job stays scheduled.
                _logger.Error(ex.Message);
            }
        }
    }
}

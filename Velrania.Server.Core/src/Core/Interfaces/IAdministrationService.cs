/*
 * Contract for server administration: settings, email templates, backups, log entries,
 * certificates, the Js runtime, licenses and account locks. Most members take execid first;
 * GetActiveJsRuntimeVersion, GetActiveJsRuntime and GetJsRuntimePart take no execid.
 */
using Velrania.Server.Core.Administration;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
namespace Velrania.Server.Core.Interfaces
{
    public interface IAdministrationService
    {
        /// <summary>
        /// Backups have two entry points, PerformBackup and RequestBackup, each given a target
        /// directory. IsBackupRunning and the LastBackup members report on backup runs.
        /// </summary>
        object GetBackupMessages(string execid, DateTime sinceutc);
        object GetLogEntries(string execid, int? since);
        string GetSetting(string execid, string setting);
        object GetSettings(string execid);
        object IsBackupRunning(string execid);
        object LastBackupCompleted(string execid);
        object LastBackupStarted(string execid);
        object LoadBackupSettings(string execid);
        object LoadEmailTemplate(string execid, string templateid);
        void LogToServer(string execid, DateTime date, string level, string logger, string message, string source);
        string PerformBackup(string execid, string directory);
        string RequestBackup(string execid, string directory);
        object RequestLogEntries(string execid, int? since);
        string UpdateBackupSettings(string execid, BackupSettings settings);
        string UpdateEmailTemplate(string execid, string templateid, string body, string subject);
        string UpdateSetting(string execid, string setting, string value);
        /// <summary>
        /// CertificatePurpose picks which certificate is meant. InstallCertificate reads one from a
        /// stream with an optional password, LoadCertificate returns it, and SelectCertificate
        /// chooses one by thumbprint.
        /// </summary>
        void InstallCertificate(string execid, CertificatePurpose purpose, Stream stream, string filename, string password = null);
        X509Certificate2 LoadCertificate(string execid, CertificatePurpose purpose);
        void SelectCertificate(string execid, CertificatePurpose purpose, string thumbprint);
        void InstallJsRuntime(string execid, Stream zipfile, bool overwritenewer = false);
        string GetActiveJsRuntimeVersion();
        JsRuntime GetActiveJsRuntime();
        Stream GetJsRuntimePart(string id);
        string ResetAdfsSoapMessage(string execid);
        License InstallLicense(string execid, string license);
        string GetInstalledLicenseString(string execid);
        object GetInstalledLicense(string execid);
        string SetAccountLock(string execid, string userid, bool locked);
    }
}

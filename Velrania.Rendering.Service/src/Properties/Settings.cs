/*
 * The service's application settings, read from the applicationSettings section
 * Velrania.Rendering.Service.Properties.Settings of Velrania.Rendering.Service.exe.config. The viewer
 * reads the same section from the service's exe.config (DefaultThreadCulture, ViewerPageCacheEnabled).
 */
using System;
using System.Configuration;

namespace Velrania.Rendering.Service.Properties
{
    /// <summary>
    /// Every property reads its value through the base class indexer, using a key that matches its
    /// own name, and casts it to its declared type. Application-scoped settings cannot be changed
    /// at runtime through this class, so each property has only a getter.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns a thread-safe wrapper. The static initialiser creates it once, so
        /// every caller of Default shares that one wrapped instance.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool KillZombiesAtStart { get { return (bool)this["KillZombiesAtStart"]; } }

        /// <summary>Megabytes.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("800")]
        public long ProcessKillMemoryLimit { get { return (long)this["ProcessKillMemoryLimit"]; } }

        /// <summary>Folder of the viewer exe, ending in a path separator.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string DashboardViewerPath { get { return (string)this["DashboardViewerPath"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("2")]
        public int ProcessPoolSize { get { return (int)this["ProcessPoolSize"]; } }

        /// <summary>Kilobytes.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("10240")]
        public int RequestMemoryFileSize { get { return (int)this["RequestMemoryFileSize"]; } }

        /// <summary>Kilobytes.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("10240")]
        public int ResponseMemoryFileSize { get { return (int)this["ResponseMemoryFileSize"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("100")]
        public int MaxViewerRenders { get { return (int)this["MaxViewerRenders"]; } }

        /// <summary>
        /// The property is declared as double, so the default string "460" converts to 460.0.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("460")]
        public double ThumbnailWidth { get { return (double)this["ThumbnailWidth"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("222")]
        public double ThumbnailHeight { get { return (double)this["ThumbnailHeight"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("30")]
        public int MaxSecondsInQueue { get { return (int)this["MaxSecondsInQueue"]; } }

        /// <summary>
        /// When the config file has no entry, the DefaultSettingValue string is converted to the
        /// property's type. Here "00:00:30" becomes a TimeSpan of 30 seconds.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("00:00:30")]
        public TimeSpan ProcessTimeOut { get { return (TimeSpan)this["ProcessTimeOut"]; } }

        /// <summary>
        /// The default "00:00:50" gives 50 seconds, which is 20 seconds longer than the
        /// ProcessTimeOut default.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("00:00:50")]
        public TimeSpan ProcessTimeOutFirstRun { get { return (TimeSpan)this["ProcessTimeOutFirstRun"]; } }

        /// <summary>
        /// TimeSpan text reads as hours:minutes:seconds, so the default "03:00:00" is three hours,
        /// not three minutes.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("03:00:00")]
        public TimeSpan ProcessMaxLifetime { get { return (TimeSpan)this["ProcessMaxLifetime"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("9000")]
        public int SocketPort { get { return (int)this["SocketPort"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("100")]
        public int SocketMaxConnections { get { return (int)this["SocketMaxConnections"]; } }

        [ApplicationScopedSetting, DefaultSettingValue("131071")]
        public int SocketBufferSize { get { return (int)this["SocketBufferSize"]; } }
    }
}

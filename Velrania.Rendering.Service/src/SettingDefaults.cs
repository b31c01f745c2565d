/*
 * Reads service settings with built-in fallbacks. Each property reads its value from the
 * application settings on every call and returns a fixed default if the read throws. For example,
 * MaxSecondsInQueue yields 30 when the setting cannot be read, and RequestQueue turns that into a
 * 30 second queue limit.
 */
using Velrania.Rendering.Service.Properties;
using System;

namespace Velrania.Rendering.Service
{
    internal static class SettingDefaults
    {
        internal static int MaxViewerRenders
        {
            get
            {
                int? result = null;
                try
                {
                    // The setting is assigned to a nullable local, so result stays null only when
                    // the read threw, and the ?? default applies in that case alone. The other
                    // properties follow the same pattern.
                    result = Settings.Default.MaxViewerRenders;
                }
                catch { }

                return result ?? 100;
            }
        }

        internal static double ThumbnailWidth
        {
            get
            {
                double? result = null;
                try
                {
                    result = Settings.Default.ThumbnailWidth;
                }
                catch { }

                return result ?? 460;
            }
        }

        internal static double ThumbnailHeight
        {
            get
            {
                double? result = null;
                try
                {
                    result = Settings.Default.ThumbnailHeight;
                }
                catch { }

                return result ?? 222;
            }
        }

        /// <summary>
        /// The maximum number of seconds a request will wait in a queue before the service returns the request as failed.
        /// </summary>
        internal static int MaxSecondsInQueue
        {
            get
            {
                int? result = null;
                try
                {
                    result = Settings.Default.MaxSecondsInQueue;
                }
                catch { }

                return result ?? 30;
            }
        }

        internal static TimeSpan ProcessTimeOutFirstRun
        {
            get
            {
                TimeSpan? result = null;
                try
                {
                    result = Settings.Default.ProcessTimeOutFirstRun;
                }
                catch { }

                // The TimeSpan settings fall back the same way, here to 50 seconds and below to
                // 180 minutes.
                return result ?? TimeSpan.FromSeconds(50);
            }
        }

        internal static TimeSpan ProcessMaxLifetime
        {
            get
            {
                TimeSpan? result = null;
                try
                {
                    result = Settings.Default.ProcessMaxLifetime;
                }
                catch { }

                return result ?? TimeSpan.FromMinutes(180);
            }
        }
    }
}

/*
 * Describes one rendering server endpoint and tracks whether it is temporarily disabled. Disable
 * stamps the current time. IsDisabled reports true until TimeoutSeconds have passed, then clears
 * the stamp so the server counts as available again. A lock guards the stamp because several
 * requests can read and set it at once.
 */
using System;
using System.Net;

namespace Velrania.Rendering.Server
{
    public class RenderingServer
    {
        #region properties

        public string Name { get; set; }

        public IPAddress Address { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// Read once per instance from RenderDisableTimeoutSeconds, defaulting to 15, and then
        /// cached.
        /// </summary>
        public int TimeoutSeconds
        {
            get
            {
                if (! timeoutSeconds.HasValue)
                {
                    string strTimeout = Utils.AppSetting("RenderDisableTimeoutSeconds", "15");
                    timeoutSeconds = int.Parse(strTimeout);
                }

                return timeoutSeconds.Value;
            }
        }

        public IPEndPoint EndPoint
        {
            get { return new IPEndPoint(Address, Port); }
        }

        public bool IsDisabled
        {
            get
            {
                lock (disabledMutex)
                {
                    if (lastDisabled == DateTime.MinValue)
                        return false;

                    // A server disabled at 10:00:00 with a 15 second timeout stays disabled until
                    // 10:00:15, when the stamp is reset.
                    if (lastDisabled + TimeSpan.FromSeconds(TimeoutSeconds) <= DateTime.Now)
                    {
                        lastDisabled = DateTime.MinValue;
                        return false;
                    }

                    return true;
                }
            }
        }

        #endregion

        #region mutable state

        private object disabledMutex = new object();
        /// <summary>
        /// DateTime.MinValue, the field's default, means not disabled.
        /// </summary>
        private DateTime lastDisabled;
        private int? timeoutSeconds;

        #endregion

        #region methods

        public void Disable()
        {
            lock (disabledMutex)
            {
                // A repeat Disable while already disabled keeps the first stamp, so the window is
                // not extended.
                if(lastDisabled == DateTime.MinValue)
                    lastDisabled = DateTime.Now;
            }
        }

        #endregion
    }
}

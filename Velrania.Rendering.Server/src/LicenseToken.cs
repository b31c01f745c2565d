/*
 * Turns a decrypted license token into typed fields. The plaintext is split on '|' into key,
 * product GUID, numeric level and trial flag, and trial tokens carry two more fields holding start
 * and end times as tick counts.
 */
using System;

namespace Velrania.Rendering.Server
{
    internal class LicenseToken : TokenBase
    {
        private string _licenseKey = string.Empty;
        private Guid _licenseGuid = Guid.Empty;
        private int _licenseLevel = 0;

        private bool _isTrial = false;
        private DateTime _trialStart = DateTime.MinValue;
        private DateTime _trialEnd;

        public DateTime TrialEnd
        {
            get { return _trialEnd; }
        }

        public DateTime TrialStart
        {
            get { return _trialStart; }
        }

        public bool IsTrial
        {
            get { return _isTrial; }
        }

        public bool IsCurrentTrial
        {
            get
            {
                // Both ends of the trial window are inclusive and are compared against local time.
                return IsTrial && (TrialStart <= DateTime.Now && DateTime.Now <= TrialEnd);
            }
        }

        internal string LicenseKey
        {
            get {
            return _licenseKey;
            }
        }

        internal Guid LicenseGuid
        {
            get { return _licenseGuid; }
        }

        internal int LicenseLevel
        {
            get { return _licenseLevel; }
        }

        internal LicenseToken(string token)
            : base(token)
        {
            var arr = this.PlainText.Split('|');
            this._licenseKey = arr[0];
            this._licenseGuid = new Guid(arr[1]);
            this._licenseLevel = int.Parse(arr[2]);
            this._isTrial = bool.Parse(arr[3]);

            // Non-trial tokens need only four fields, and for them TrialStart stays MinValue and
            // TrialEnd keeps its default. A missing or malformed field throws from the
            // constructor.
            if (this._isTrial)
            {
                this._trialStart = new DateTime(long.Parse(arr[4]));
                this._trialEnd = new DateTime(long.Parse(arr[5]));
            }
        }
    }
}

/*
 * Holds per-caller settings describing the device, the calling application and the user, as plain
 * properties with defaults. Two version setters turn null or empty input into "Unknown", DeviceID
 * turns null into an empty string, and the other setters store the value as given.
 */
using System;
namespace BusinessIntelligenceCollection.Collection
{
    class UserConfiguration
    {
        private string _briveriaId = string.Empty;
        private string _uiLanguage = string.Empty;
        private string _callerAppVersion = string.Empty;
        private string _callerServiceVersion = string.Empty;
        private string _callerOSVersion = string.Empty;
        private bool _gdprFlag = false;
        private string _deviceID = string.Empty;

        private bool _initRpcService = false;

        private string _windowsAccount = string.Empty;

        private string _clientRandomUUID = string.Empty;

        #region InParameters
        internal string TrackID { get; set; } = "Unknwon TrackID";
        internal string DeviceUUID { get; set; } = string.Empty;
        internal string DeviceModel { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1 January 1900 when no manufacturing date is assigned.
        /// </summary>
        internal DateTime ManufacturingDate { get; set; } = new DateTime(1900, 1, 1);
        internal string CallerAppName { get; set; } = string.Empty;

        internal UserConfiguration() { }
        internal string UILanguage
        {
            get { return _uiLanguage; }
            set
            {
                _uiLanguage = value;
            }
        }

        internal string CallerAppVersion
        {
            get {
                return _callerAppVersion;
            }
            set {
                // Null or empty becomes "Unknown", so after any assignment the getter never
                // returns null or empty; before one it returns an empty string.
                _callerAppVersion = string.IsNullOrEmpty(value) ? "Unknown" : value;
            }
        }

        internal string CallerServiceVersion
        {
            get { return _callerServiceVersion;  }
            set
            {
                // Same "Unknown" substitution as CallerAppVersion.
                _callerServiceVersion = string.IsNullOrEmpty(value) ? "Unknown" : value;
            }
        }

        internal string CallerOSVersion
        {
            get { return _callerOSVersion; }
            set
            {
                // Stored as given, so unlike the two version setters above, null or empty values
                // pass through unchanged.
                _callerOSVersion = value;
            }
        }

        internal int DeviceProductType { get; set; }
        internal bool GdprFlag
        {
            get { return _gdprFlag; }
            set { _gdprFlag = value; }
        }

        internal string DeviceID
        {
            get { return _deviceID; }
            // Null is stored as an empty string, so the getter never returns null.
            set { _deviceID = string.IsNullOrEmpty(value) ? string.Empty : value;  }
        }

        internal bool InitRpcService
        {
            get { return _initRpcService; }
            set { _initRpcService = value; }
        }

        internal string ClientRandomUUID
        {
            get { return _clientRandomUUID; }
            set { _clientRandomUUID = value; }
        }

        #endregion

        #region Constant

        /// <summary>
        /// Fixed read-only value with no backing field and no setter.
        /// </summary>
        internal string TrackProtocolVer { get { return "2.0e"; } }

        #endregion
    }
}

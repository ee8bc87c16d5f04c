/*
 * A single process-wide set of caller details that managers and the transmitter both read. Each
 * property reads or writes the matching member of one internal UserConfiguration, so a value set
 * here shows up in every later configuration hit. Because the instance is shared, callers and
 * tests set it before asking for a manager, and a later set changes what all managers record from
 * then on.
 */
using BusinessIntelligenceCollection.Collection;
using System;

namespace BusinessIntelligenceCollection.ProxyImpl
{
    /// <summary>
    /// The caller's details, one set for the whole process. Every property forwards to the single
    /// UserConfiguration that heads each recorded file; its setters do the normalising.
    /// </summary>
    public sealed class IUserConfiguration
    {
        /// <summary>
        /// The static initializer runs once, so every caller, manager and test in the process sees
        /// this same object.
        /// </summary>
        public static IUserConfiguration Context { get; } = new IUserConfiguration();

        /// <summary>
        /// Internal so the library can build hits from it; HttpClientTransmitter passes it to
        /// HitDataContract.Builder for each post.
        /// </summary>
        internal UserConfiguration ConfigurationInfo { get; } = new UserConfiguration();

        /// <summary>
        /// Private so Context stays the only instance.
        /// </summary>
        private IUserConfiguration() { }

        public string TrackID { get { return ConfigurationInfo.TrackID; } set { ConfigurationInfo.TrackID = value; } }
        public string DeviceUUID { get { return ConfigurationInfo.DeviceUUID; } set { ConfigurationInfo.DeviceUUID = value; } }
        public string DeviceModel { get { return ConfigurationInfo.DeviceModel; } set { ConfigurationInfo.DeviceModel = value; } }
        public DateTime ManufacturingDate { get { return ConfigurationInfo.ManufacturingDate; } set { ConfigurationInfo.ManufacturingDate = value; } }
        public string CallerAppName { get { return ConfigurationInfo.CallerAppName; } set { ConfigurationInfo.CallerAppName = value; } }
        public string UILanguage { get { return ConfigurationInfo.UILanguage; } set { ConfigurationInfo.UILanguage = value; } }
        public string CallerAppVersion { get { return ConfigurationInfo.CallerAppVersion; } set { ConfigurationInfo.CallerAppVersion = value; } }
        public string CallerServiceVersion { get { return ConfigurationInfo.CallerServiceVersion; } set { ConfigurationInfo.CallerServiceVersion = value; } }
        public string CallerOSVersion { get { return ConfigurationInfo.CallerOSVersion; } set { ConfigurationInfo.CallerOSVersion = value; } }
        /// <summary>
        /// UserConfiguration stores the type as an int, and the cast back does no range check, so
        /// any int set here comes back as that same number.
        /// </summary>
        public BITrackingProductTypes DeviceProductType { get { return (BITrackingProductTypes)ConfigurationInfo.DeviceProductType; } set { ConfigurationInfo.DeviceProductType = (int)value; } }
        public bool GdprFlag { get { return ConfigurationInfo.GdprFlag; } set { ConfigurationInfo.GdprFlag = value; } }
        /// <summary>
        /// Feeds the AES key that AesDesktopEncryptDecrypt derives, and HitDataContract leaves it
        /// out of every hit.
        /// </summary>
        public string DeviceID { get { return ConfigurationInfo.DeviceID; } set { ConfigurationInfo.DeviceID = value; } }
        public string ClientRandomUUID { get { return ConfigurationInfo.ClientRandomUUID; } set { ConfigurationInfo.ClientRandomUUID = value; } }
    }
}

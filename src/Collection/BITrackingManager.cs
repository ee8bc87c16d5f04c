using BusinessIntelligenceCollection.Transmission;
using System;
using System.IO;

namespace BusinessIntelligenceCollection.Collection
{
    /// <summary>
    /// The recorder a caller holds, one per TrackingManagerID. Config enables the file writers and
    /// InitWebPost enables web posting; until then the send calls return Uninit.
    /// </summary>
    public sealed class BITrackingManager : RecorderIOStaff
    {
        internal BITrackingManager(TrackingManagerID recorder)
        {
            _recordeID = recorder;
        }

        /// <summary>
        /// The folder must exist. It is stored ending in a directory separator, as the default is.
        /// </summary>
        public BIErrorCode Config(string location)
        {
            if (string.IsNullOrEmpty(location) || !Directory.Exists(location))
            {
                return BIErrorCode.ArgumentError;
            }

            _location = Path.EndsInDirectorySeparator(location) ? location : location + Path.DirectorySeparatorChar;
            _isConfig = true;
            return BIErrorCode.Success;
        }

        /// <summary>
        /// The transmitter is shared, so the url applies to every manager.
        /// </summary>
        public BIErrorCode InitWebPost(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return BIErrorCode.ArgumentError;
            }

            HttpClientTransmitter.Context.Uri = uri;
            _isWebPostInit = true;
            return BIErrorCode.Success;
        }
    }
}

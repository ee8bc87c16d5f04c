/*
 * Keeps one BITrackingManager per TrackingManagerID in a dictionary keyed by the enum member's
 * name. GetInstance creates a manager on first request, while GetTrackingManager only looks one up
 * and never creates it.
 */
using System.Collections.Generic;

namespace BusinessIntelligenceCollection.Collection
{
    /// <summary>
    /// Recorder manager
    /// </summary>
    internal sealed class RecordDispatcher
    {
        internal RecordDispatcher()
        {
            _recorderContainer = new Dictionary<string, BITrackingManager>();
        }

        #region INTERFACE
        /// <summary>
        /// Creates the manager for this id on the first call and stores it, so every later call
        /// with the same id returns that same object.
        /// </summary>
        public BITrackingManager GetInstance(TrackingManagerID recorder)
        {
            if (!_recorderContainer.ContainsKey($"{recorder}"))
            {
                _recorderContainer.Add($"{recorder}", new BITrackingManager(recorder));
                return _recorderContainer[$"{recorder}"];
            }
            else
            {
                return _recorderContainer[$"{recorder}"];
            }
        }

        /// <summary>
        /// Returns null for any id whose manager GetInstance has not created yet.
        /// </summary>
        public BITrackingManager GetTrackingManager(TrackingManagerID id)
        {
            if (!_recorderContainer.ContainsKey($"{id}"))
            {
                return null;
            }
            else
            {
                return _recorderContainer[$"{id}"];
            }
        }
        #endregion

        #region MEMBER_VARIABLE
        /// <summary>
        /// Keys are enum member names produced by string interpolation, e.g.
        /// TrackingManagerID.BIDEV is stored under "BIDEV".
        /// </summary>
        private Dictionary<string, BITrackingManager> _recorderContainer;
        #endregion
    }
}

/*
 * Thin wrapper that owns one RecordDispatcher, created at construction, and forwards
 * tracking-manager lookups by ID to it.
 */
using BusinessIntelligenceCollection.Collection;

namespace BusinessIntelligenceCollection.ProxyImpl
{
    public sealed class IRecordDispatcherImpl
    {
        private RecordDispatcher _recordDispatcher;

        public IRecordDispatcherImpl()
        {
            this._recordDispatcher = new RecordDispatcher();
        }

        /// <summary>
        /// Passes the ID straight through; the result comes from RecordDispatcher.
        /// </summary>
        public BITrackingManager GetInstance(TrackingManagerID recorder)
        {
            return this._recordDispatcher.GetInstance(recorder);
        }

        public BITrackingManager GetTrackingManager(TrackingManagerID id)
        {
            return this._recordDispatcher.GetTrackingManager(id);
        }
    }
}

using System;
using QuariRen.Core;

namespace QuariRen.Platform
{
    public enum LocalStoreState
    {
        /// <summary>Loading, or the persistence barrier is still restoring the files.</summary>
        Restoring,
        /// <summary>The record is loaded and each flush writes it.</summary>
        Ready,
        /// <summary>Play goes on with a record in memory; nothing is written.</summary>
        Temporary,
        /// <summary>The last flush failed; the next one tries again.</summary>
        SaveFailed
    }

    /// <summary>
    /// Immutable snapshot of the store. Reason names why it is not plainly Ready (the suffix of
    /// the profileReason_ locale keys: corrupt, incompatible, loadFailed, saveFailed), else null.
    /// </summary>
    public sealed class LocalStoreStatus
    {
        public LocalStoreState State { get; }
        public string Reason { get; }

        public LocalStoreStatus(LocalStoreState state, string reason) { State = state; Reason = reason; }
    }

    /// <summary>
    /// Holds the local save record (with its settings) and writes it through the file storage.
    /// Each change swaps in the new record from LocalProgress; only Flush writes. A damaged file
    /// follows LocalProgress.Parse: a Corrupt one is our own broken save, so its bytes are set
    /// aside and play starts from a new record; an Incompatible one is not ours to replace, so it
    /// stays as it is and the session is Temporary.
    /// </summary>
    public sealed class LocalStore
    {
        readonly FileSystemLocalStorage storage;
        readonly ILocalPersistenceBarrier barrier;
        LocalStoreStatus status = new LocalStoreStatus(LocalStoreState.Restoring, null);
        string loadReason;

        /// <summary>The barrier may be null: the files are then durable as they are.</summary>
        public LocalStore(FileSystemLocalStorage storage, ILocalPersistenceBarrier barrier)
        {
            this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
            this.barrier = barrier;
        }

        public LocalStoreStatus Status { get { return status; } }
        /// <summary>Null until loaded.</summary>
        public LocalProgressRecord Record { get; private set; }

        /// <summary>
        /// Stays Restoring until the barrier's callback comes; storage that is not durable gives a
        /// Temporary session.
        /// </summary>
        public void Load()
        {
            status = new LocalStoreStatus(LocalStoreState.Restoring, null);
            if (barrier == null) Read(true);
            else barrier.Begin(true, Read);
        }

        void Read(bool durable)
        {
            byte[] bytes;
            LocalLoadResult loaded = null;
            bool writable = durable;
            if (!storage.TryRead(out bytes)) { loadReason = "loadFailed"; writable = false; }
            else if (bytes != null) loaded = LocalProgress.Parse(bytes);
            Record = loaded != null && loaded.Record != null ? loaded.Record : LocalProgress.NewRecord();
            if (loaded != null && loaded.Status == LocalLoadStatus.Incompatible) { loadReason = "incompatible"; writable = false; }
            // The damaged file is never written over: if it cannot be moved aside, nothing is written.
            else if (loaded != null && loaded.Status == LocalLoadStatus.Corrupt) { loadReason = "corrupt"; writable &= storage.TrySetAside(); }
            status = new LocalStoreStatus(writable ? LocalStoreState.Ready : LocalStoreState.Temporary, loadReason);
        }

        public bool TryApplySettings(LocalSettings settings)
        {
            LocalProgressRecord updated;
            if (!LocalProgress.TryWithSettings(Record, settings, out updated)) return false;
            Record = updated;
            return true;
        }

        public bool TryMarkTrainingCompleted()
        {
            LocalProgressRecord updated;
            if (!LocalProgress.TryMarkTrainingCompleted(Record, out updated)) return false;
            Record = updated;
            return true;
        }

        /// <summary>xp is the XP the award gave, 0 when refused.</summary>
        public LocalAwardStatus TryApplyMatchResult(LocalMatchResult result, ref long xp)
        {
            LocalProgressRecord updated;
            LocalAwardStatus awarded = LocalProgress.TryApplyMatchResult(Record, result, out updated, out xp);
            Record = updated;
            return awarded;
        }

        /// <summary>
        /// Writes the record atomically, then lets the barrier persist it. False while Restoring or
        /// Temporary, or when the write fails.
        /// </summary>
        public bool Flush()
        {
            if (Record == null || status.State == LocalStoreState.Restoring || status.State == LocalStoreState.Temporary) return false;
            bool ok = storage.TryWrite(LocalProgress.Serialize(Record));
            status = ok ? new LocalStoreStatus(LocalStoreState.Ready, loadReason) : new LocalStoreStatus(LocalStoreState.SaveFailed, "saveFailed");
            if (ok && barrier != null)
                barrier.Begin(false, durable => { if (!durable) status = new LocalStoreStatus(LocalStoreState.SaveFailed, "saveFailed"); });
            return ok;
        }
    }
}

/*
 * Implements a persistence barrier whose requests always end with false. Begin checks the callback
 * and answers false at once. Tick hands any stored completion false and marks the instance
 * faulted, and Dispose faults it and releases a pending completion with false.
 */
using System;
using System.Diagnostics;

namespace QuariRen.Platform
{
    public sealed class BrowserPersistence : ILocalPersistenceBarrier, IDisposable
    {
        readonly Stopwatch clock = Stopwatch.StartNew();

        Action<bool> completion;
        double deadline;
        int operation;
        bool disposed, faulted;

        public void Begin(bool populate, Action<bool> callback)
        {
            if (callback == null) throw new ArgumentNullException("callback");
            // Once disposed or faulted, the callback gets false synchronously instead of an
            // exception.
            if (disposed || faulted) { callback(false); return; }
            // Only one completion may be stored at a time, so a second Begin while one is pending
            // throws.
            if (completion != null) throw new InvalidOperationException("Persistence operation already pending.");

            callback(false);
        }

        public void Tick()
        {
            if (disposed || completion == null) return;

            int state = -1; // not populating, completion sent false.
            if (state == 0 && clock.Elapsed.TotalSeconds < deadline) return;
            if (state != 1) Fault();
            // The field is cleared before the callback runs, so a callback that calls Begin again
            // does not hit the pending-operation check.
            Action<bool> ready = completion;
            completion = null;
            ready(state == 1);
        }

        void Fault()
        {
            faulted = true; // sticky until page reload; active play remains durable-off.
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Fault();
            // Dispose resolves the pending callback with false, the same way Tick does.
            Action<bool> pending = completion;
            completion = null;
            if (pending != null) pending(false);
        }
    }
}

/*
 * Allows one feed session per logon session through a named Local mutex. TryAcquire takes the
 * mutex without waiting, and counts an abandoned mutex as taken. Dispose releases it only if it
 * was taken, then closes the handle.
 */
using System;
using System.Threading;

namespace BrasaZo
{
    internal sealed class BridgeSessionLock : IDisposable
    {
        readonly System.Threading.Mutex mutex = new System.Threading.Mutex(false, "Local\\BrasaZo.IbkrBridge.FeedSession");
        bool acquired;
        internal bool TryAcquire()
        {
            try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
            return acquired;
        }
        public void Dispose()
        {
            if (acquired) { mutex.ReleaseMutex(); acquired = false; }
            mutex.Dispose();
        }
    }
}

/*
 * Lets a ReaderWriterLockSlim write lock be held for the span of a using block: constructing
 * WriteLock enters the lock and Dispose exits it.
 */
using System;
using System.Threading;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Common {
    public static class ReaderWriterLockSlimExtensions {
        public static WriteLock GetWriteLock(this ReaderWriterLockSlim lockSlim) {
            return new WriteLock(lockSlim);
        }

        public struct WriteLock : IDisposable {
            readonly ReaderWriterLockSlim gate;

            public WriteLock(ReaderWriterLockSlim gate) {
                if (gate == null) {
                    throw new ArgumentNullException("gate");
                }

                this.gate = gate;
                // Blocks until the lock is acquired. Dispose must run on the same thread, because
                // the write lock belongs to the thread that entered it.
                gate.EnterWriteLock();
            }

            public void Dispose() => gate.ExitWriteLock();
        }
    }
}

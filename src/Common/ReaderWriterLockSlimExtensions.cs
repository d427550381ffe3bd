/*
 * Wraps a ReaderWriterLockSlim write lock in a disposable struct. Creating it enters the lock, and
 * disposing it leaves the lock, so a using block holds the lock exactly for its body.
 */
using System;
using System.Threading;

namespace Resto.Front.Api.Spark130.FFD12.Plugin.Common
{
    public static class ReaderWriterLockSlimExtensions
    {
        public static WriteLock GetWriteLock(this ReaderWriterLockSlim lockSlim)
        {
            return new WriteLock(lockSlim);
        }

        /// <summary>
        /// As a struct, a default(WriteLock) has no gate, and its Dispose would throw
        /// NullReferenceException. Create instances only through GetWriteLock or the constructor,
        /// and dispose each one once.
        /// </summary>
        public struct WriteLock : IDisposable
        {
            private readonly ReaderWriterLockSlim gate;

            public WriteLock(ReaderWriterLockSlim gate)
            {
                if (gate == null)
                {
                    throw new ArgumentNullException(nameof(gate));
                }

                this.gate = gate;

                // Blocks until the write lock is free. The lock is entered only after the null
                // check has passed.
                gate.EnterWriteLock();
            }

            public void Dispose()
            {
                // ReaderWriterLockSlim requires the exit to happen on the same thread that
                // entered, so the using block must not cross threads.
                gate.ExitWriteLock();
            }
        }
    }
}

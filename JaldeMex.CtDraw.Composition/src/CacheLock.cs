namespace JaldeMex.CtDraw.Composition
{
    using System;
    using System.IO;
    using System.Security;
    using System.Threading;
    using System.Threading.Tasks;

    // Synchronizes access to the cache across different sessions by holding a lock file
    // in the cache location. A write lock excludes all other locks, a read lock only
    // excludes write locks. The acquisition waits asynchronously until the lock is
    // obtained or the timeout is reached, but callers see it as a blocking operation.
    internal sealed class CacheLock : IDisposable
    {
        private const int ErrorSharingViolation = 0x20;
        private const string LockFileName = "_000.cache.lock";

        private static readonly TimeSpan defaultWaitTime = TimeSpan.FromSeconds(5);

        private readonly string cacheLocation;
        private readonly string lockFilePath;
        private readonly CacheLockMode lockMode;

        private FileStream lockFileStream;
        private CacheLockException exception;
        private bool disposed;

        private CacheLock(string cacheLocation, CacheLockMode lockMode)
        {
            this.cacheLocation = cacheLocation;
            this.lockFilePath = Path.Combine(cacheLocation, LockFileName);
            this.lockMode = lockMode;
        }

        /// <summary>
        /// Waits at most defaultWaitTime, which is five seconds.
        /// </summary>
        public static CacheLock AcquireLock(string cacheLocation, CacheLockMode lockMode)
        {
            return AcquireLock(cacheLocation, lockMode, defaultWaitTime);
        }

        /// <summary>
        /// Returns the held lock, which is released by disposing it. Throws CacheLockException with
        /// the failure reason when the lock cannot be obtained in time.
        /// </summary>
        public static CacheLock AcquireLock(string cacheLocation, CacheLockMode lockMode, TimeSpan maximumTimeOnWait)
        {
            CacheLock acquiredLock = new CacheLock(cacheLocation, lockMode);
            if (!acquiredLock.LockCache(maximumTimeOnWait))
            {
                // The failed instance never opened a stream, so it is dropped without disposal and
                // only its recorded exception reaches the caller.
                throw acquiredLock.exception;
            }

            return acquiredLock;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        private static bool IsErrorSharingViolation(int errorCode)
        {
            // Only the low 16 bits of the HRESULT carry the Win32 error code, so an IOException
            // whose HResult is 0x80070020 is recognized as a sharing violation.
            return (errorCode & 0xffff) == ErrorSharingViolation;
        }

        private bool LockCache(TimeSpan maximumTimeOnWaitToLock)
        {
            // The wait runs on a thread-pool task and is joined with Result. That keeps any
            // synchronization context of the caller out of the awaits while still blocking the
            // caller.
            using (Task<bool> task = Task.Run(async () => await this.LockFile(maximumTimeOnWaitToLock)))
            {
                return task.Result;
            }
        }

        private async Task<bool> LockFile(TimeSpan maximumLockWait)
        {
            // The timeout covers the whole acquisition, including every retry, and is not a
            // per-attempt limit.
            var source = new CancellationTokenSource();
            source.CancelAfter(maximumLockWait);
            CancellationToken token = source.Token;
            try
            {
                return await Task.Run(
                    async () =>
                    {
                        while (true)
                        {
                            try
                            {
                                // The directory is created on every attempt, so the lock can be
                                // taken before any cache entry exists.
                                Directory.CreateDirectory(this.cacheLocation);

                                if (this.lockMode == CacheLockMode.Write)
                                {
                                    // Use no sharing at it will enforce write and read locks
                                    // Use delete sharing so the file can be deleted automatically when disposed
                                    this.lockFileStream = new FileStream(this.lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Delete);
                                }
                                else
                                {
                                    // Use read sharing at it will enforce write locks but not other read locks
                                    // Use delete sharing so the file can be deleted automatically when disposed
                                    this.lockFileStream = new FileStream(this.lockFilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read | FileShare.Delete);
                                }

                                return true;
                            }
                            catch (IOException exception)
                            {
                                // A sharing violation means another session holds a conflicting
                                // lock, so it is retried. Any other I/O failure ends the attempt
                                // at once.
                                if (IsErrorSharingViolation(exception.HResult))
                                {
                                    try
                                    {
                                        // It is already locked, try again until the timeout is reached
                                        await Task.Delay(300, token);
                                    }
                                    catch (TaskCanceledException)
                                    {
                                        this.exception = new CacheLockException(CacheLockErrorStatus.Timeout);
                                        return false;
                                    }
                                }
                                else
                                {
                                    this.exception = new CacheLockException(CacheLockErrorStatus.IO, exception.Message, exception);
                                    return false;
                                }
                            }
                            catch (UnauthorizedAccessException exception)
                            {
                                this.exception = new CacheLockException(CacheLockErrorStatus.UnauthorizedAccess, exception.Message, exception);
                                return false;
                            }
                            catch (SecurityException exception)
                            {
                                this.exception = new CacheLockException(CacheLockErrorStatus.Security, exception.Message, exception);
                                return false;
                            }
                        }
                    },
                    token);
            }
            catch (TaskCanceledException)
            {
                this.exception = new CacheLockException(CacheLockErrorStatus.Timeout);
                return false;
            }
        }

        // Since there is no need to implement a finalizer, the Disposable pattern is simplified as:
        // https://docs.microsoft.com/en-us/dotnet/standard/design-guidelines/implementing-dispose#an-alternative-safe-handle-implementation
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing && this.lockFileStream != null)
                {
                    try
                    {
                        // Delete the lock file, let the lock file be deleted by the last process ends using it
                        // will be handled by the FileShare.Delete. This means it could be deleted before the
                        // stream gets disposed
                        File.Delete(this.lockFilePath);
                    }
                    finally
                    {
                        // Closing the stream is what releases the lock. It runs even if the delete
                        // throws.
                        this.lockFileStream.Dispose();
                    }
                }

                // Set even when disposing is false, so a second call never touches the stream
                // again.
                this.disposed = true;
            }
        }
    }
}

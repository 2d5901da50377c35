using System.Threading;

namespace VRKneeboard {
    /// <summary>
    /// Holds a named mutex for the life of the process, so a second copy of the application
    /// can tell that one is already running.
    /// </summary>
    public class SingleInstanceApplicationLock {
        private readonly Mutex mutex;
        private bool hasLock = false;

        public SingleInstanceApplicationLock(string mutexId) {
            mutex = new Mutex(false, mutexId);
        }

        /// <summary>
        /// True when this lock holds the mutex; false while another process (or thread) holds it.
        /// </summary>
        public bool TryAcquireExclusiveLock() {
            if (!hasLock) {
                try {
                    hasLock = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException) {
                    // The previous owner exited without releasing it: the mutex is now ours.
                    hasLock = true;
                }
            }
            return hasLock;
        }
    }
}

using System;
using System.Threading;

namespace RENRIVAN.Common
{
    public static class ApplicationMutexes
    {
        /// <summary>
        /// These strings serve as mutex names. Each application needs its own value so their checks
        /// do not see each other.
        /// </summary>
        public static string AppSuiteID = "53f88637-2c82-4fde-a144-e093eb152289";
        public static string HstudioID = "236d2b5e-7083-4c54-a30b-e85bceca0e06";
        public static string HardwareToolID = "71b6b8e4-da03-4c77-92c6-1ced755ca2ce";

        static Mutex _appMutex;

        /// <summary>
        ///     Attempts to register the current process as the running instance of an application using a named mutex.
        ///     Must be paired with UnregisterRunning() when the application terminates to release the mutex.
        /// </summary>
        /// <param name="name">
        ///     The Globally Unique Identifier to use for the system-wide mutex. This is not case-sensitive (unlike
        ///     .Net Mutex's) and must be replaced with a new one for each application.
        /// </param>
        /// <returns>true if the mutex was successfully created and registered, false if the mutex already exists.</returns>
        public static bool RegisterRunning(string name)
        {
            // The zero timeout below makes the check non-blocking instead of waiting for the other
            // instance.
            var mutex = new Mutex(false, name);

            try
            {
                // this will return true if the mutex is newly created, or has been abandoned by a previous
                // instance.
                if (!mutex.WaitOne(TimeSpan.Zero, true))
                    // Mutex was already held, and we were unable to obtain the lock now (indeterminate lock state).
                    return false;

                // Kept in a static field to hold ownership for the life of the process; releasing
                // it would let another instance register.
                _appMutex = mutex;
            }
            catch (AbandonedMutexException)
            {
                // We were unable to claim the mutex, but the prior owner's process was terminated. To
                // quote the documentation for Mutex.WaitOne,
                // "...A return value of true indicates that the current thread acquired the mutex..."
                // While the claim of successful acquisition might be formally false, it's practically
                // true since we now have a valid mutex for the current process.
                _appMutex = mutex;
            }
            catch
            {
                // The mutex is disposed only on unexpected errors; a successful registration keeps
                // it open.
                mutex.Dispose();
                throw;
            }

            return true;
        }

        public static void UnregisterRunning()
        {
            if (_appMutex != null)
            {
                // Must run on the thread that called RegisterRunning, because a mutex is owned by
                // the acquiring thread and ReleaseMutex throws on any other.
                _appMutex.ReleaseMutex();
                _appMutex.Dispose();
                _appMutex = null;
            }
        }

        /// <summary>
        /// Probes without keeping ownership. On the thread that already registered the same name it
        /// returns false, because a mutex is re-entrant for its owner.
        /// </summary>
        public static bool Running(string name)
        {
            using (var mutex = new Mutex(false, name))
            {
                // this will return true if the mutex is newly created, or has been abandoned by a previous
                // instance.
                try
                {
                    if (!mutex.WaitOne(TimeSpan.Zero, true))
                        // There is another instance running.
                        return true;
                }
                catch (AbandonedMutexException)
                {
                    // We were unable to claim the mutex, but the prior owner's process was terminated. To
                    // quote the documentation for Mutex.WaitOne,
                    // "...A return value of true indicates that the current thread acquired the mutex..."
                    // While the claim of successful acquisition might be formally false, it's practically
                    // true since we now have a valid mutex for the current process.
                }

                // Reached only after acquiring the mutex, including the abandoned case, so
                // releasing here is valid.
                mutex.ReleaseMutex();
            }

            return false;
        }
    }

}

using System;
using System.Threading;

namespace RENRIVAN.Common
{
    public static class ApplicationMutexes
    {
        /// <summary>
        /// Registers a running application of the given *suite* name, so that no other
        /// application with the same name may register. NOTE that this "indefinitely" holds
        /// on to the mutex, so you should probably unregister anyway NOT to clog the system and/or risk 
        /// not unregistering ("indefinitely" = until the program closes, which is probably fine).
        /// </summary>
        /// <param name="name">Suite name to register, unique for each application in the suite.
        /// </param>
        /// <returns>Returns true if succeeded, false if another application of the same suite
        /// has already been registered.</returns>
        public static bool RegisterRunning(string name)
        {
            // The name is system-wide, so every process using the same suite name shares this one
            // mutex.
            Mutex mutex = new Mutex(false, name);
            try
            {
                // With a zero timeout this never blocks. A false result means another holder
                // already owns the mutex.
                if (!mutex.WaitOne(TimeSpan.Zero, true))
                {
                    return false;
                }
                _appMutex = mutex;
            }
            catch (AbandonedMutexException) { _appMutex = mutex; }
            catch (Exception)
            {
                mutex.Dispose();
                throw;
            }
            return true;
        }

        // So that the app would be able to unregister any app of the suite that's running.
        private static Mutex _appMutex = null;

        /// <summary>
        /// Unregister the application that has been registered with RegisterRunning (if any).
        /// </summary>
        public static void UnregisterRunning()
        {
            // ReleaseMutex has to run on the thread that called RegisterRunning, otherwise it
            // throws.
            if (_appMutex != null)
            {
                _appMutex.ReleaseMutex();
                _appMutex.Dispose();
                _appMutex = null;
            }
        }


        /// <summary>
        /// Gives you the application suite ID "53f88637-2c82-4fde-a144-e093eb152289" for the Holomonitor suite.
        /// </summary>
        public static String AppSuiteID = "53f88637-2c82-4fde-a144-e093eb152289";

        /// <summary>
        /// Gives you the application suite ID "236d2b5e-7083-4c54-a30b-e85bceca0e06" for the Hstudio (formerly Holostudio) suite.
        /// </summary>
        public static String HstudioID = "236d2b5e-7083-4c54-a30b-e85bceca0e06";

        /// <summary>
        /// Gives you the application suite ID "71b6b8e4-da03-4c77-92c6-1ced755ca2ce" for the Hardware Tool suite.
        /// </summary>
        public static String HardwareToolID = "71b6b8e4-da03-4c77-92c6-1ced755ca2ce"; 


        /// <summary>
        /// Tests if an application with the given name is running right now. This works
        /// also in applications that haven't called RegisterRunning (and reserved their
        /// suite id, that is).
        /// </summary>
        /// <param name="name">Suite name to check if it's running.</param>
        /// <returns>Returns true if app with the given suite is running, false if not.</returns>
        public static bool Running(string name)
        {
            // This briefly takes the mutex and releases it again, so two checks that run at the
            // same moment can each see the other as running.
            using (Mutex m = new Mutex(false, name))
            {
                try
                {
                    if (!m.WaitOne(TimeSpan.Zero, true))
                    {
                        return true;
                    }
                }
                catch (AbandonedMutexException) { /* ignore exception */ }
                // Reached after a successful wait or an abandoned one. In both cases this thread
                // owns the mutex and has to release it before it is disposed.
                m.ReleaseMutex();
            }
            return false;
        }
    }
}

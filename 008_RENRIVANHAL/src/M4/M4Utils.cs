using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.HAL.M4
{
    /// <summary>
    /// Utility methods for M4 objects.
    /// </summary>
    public static class M4Utils
    {
        /// <summary>
        /// Gets the M4Settings that are currently in effect on the specified M4.
        /// </summary>
        public static M4Settings GetSettings(this M4 m4)
        {
            // The settings are copied into a new M4Settings, so changing the returned object does
            // not change what the M4 holds until ApplySettingsAsync is called.
            return new M4Settings(m4.DeviceInfo.Settings);
        }

        /// <summary>
        /// Asynchronously gets the M4's settings and cal files and saves them to the specified directories.
        /// </summary>
        public static async Task SaveSettingsAsync(this M4 m4, M4Settings settings, string backupDirectory)
        {
            var settingsFiles = new M4SettingsFiles(m4.DeviceInfo.StorageDirectory, backupDirectory);
            // The file writes run on a pool thread so the caller's thread is not blocked by disk
            // I/O.
            await Task.Run(delegate
            {
                settingsFiles.SaveFromSettings(settings, m4.SerialNumber);
            });
        }

        /// <summary>
        /// Applies the specified settings to the M4 by closing, changing the settings, and reopening the M4. Does not
        /// write the new settings to disk.
        /// </summary>
        /// <param name="settings">The settings to apply.</param>
        public static async Task<bool> ApplySettingsAsync(this M4 m4, M4Settings settings, CancellationToken cancel)
        {
            var wasOpen = m4.IsOpen;
            var wasInitialized = m4.IsInitialized;
            // The open context is captured before closing so that the reopen uses the same context
            // the M4 was opened with.
            var context = m4.OpenContext;
            if (wasOpen)
            {
                await m4.CloseAsync();
            }
            // Cancellation is checked only after the close, so a cancelled call can leave the M4
            // closed with its old settings.
            cancel.ThrowIfCancellationRequested();
            m4.ChangeSettings(settings);

            // A closed M4 only gets its settings changed, and the call returns true without
            // opening it.
            if (wasOpen)
            {
                if (!await Task.Run(delegate { return m4.Open(cancel, context); }))
                {
                    return false;
                }
                cancel.ThrowIfCancellationRequested();
                // Initialization is repeated only if it was in effect before, so an open but
                // uninitialized M4 stays uninitialized.
                if (wasInitialized)
                {
                    await m4.InitializeAsync(cancel);
                    if (!m4.IsInitialized)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Closes and reopens the M4 and initializes the M4 if it was initialized before reinitializing.
        /// </summary>
        /// <returns>True if the M4 was successfully reinitialized (if it was initialized previously), or
        /// false otherwise.</returns>
        public static async Task<bool> ReinitializeAsync(M4 m4, CancellationToken cancel)
        {
            // If there is no current context, a plain SynchronizationContext is used so that Open
            // never receives null.
            var context = System.Threading.SynchronizationContext.Current ?? new System.Threading.SynchronizationContext();

            var wasInitialized = m4.IsInitialized;
            if (m4.IsOpen)
            {
                await m4.CloseAsync();
            }
            cancel.ThrowIfCancellationRequested();

            // Unlike ApplySettingsAsync, this always opens the M4, even if it was closed
            // beforehand, and initializes it only if it was initialized before.
            if (await Task.Run(delegate { return m4.Open(cancel, context); }))
            {
                if (!wasInitialized)
                {
                    return true;
                }
                await m4.InitializeAsync(cancel);
                return m4.IsInitialized;
            }

            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using RENRIVAN.Hardware.USB;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.HAL.M4;
using Microsoft.Win32;
using System.IO;

namespace RENRIVAN.HAL.InstrumentLookup
{
    /// <summary>
    /// Helper class to look up / monitor M4 instrument hardware and devices.
    /// Finds M4 instrument by type/combination of it's connected devices.
    /// The identification using the storage drive USB device, looks up the hard drive in
    /// the file system, and then extracts config data from the settings and calibration files
    /// from the hard drive it's self.
    /// Monitors M4 instruments (monitor task runs until M4 instrument is disconnected, and then completes).
    /// Sends objects found over Connections observer, and delivers them to it as soon as all devices are found.
    /// Sends objects disconnected over Disconnections observer, and delivers them to it as soon as a change
    /// in USB device connectivity is detected.
    /// This class must be in Running state, or Run async task, until all instrument objects it has found
    /// are disconnected and the running task completed.
    /// This enables this class to maintain ownership of the found objects, until they are indeed
    /// disconnected, and no threads use them anymore, including any monitor tasks.
    /// 
    /// State Lifecycle:
    /// New - Only when items are created - before they are delivered. Rundown if the consumer throws
    /// Delivered - When items are delivered until they are completely disconnected.
    /// Disconnected - when one of the devices changes state of the M4 instrument, causing and indicating the instrument to be disconnected.
    /// Before starting a new M4, need to check if a new M4 hardware is available, in the Delivered state.
    /// Should stop finding new a new M4 instrument is an existing M4 still exists in the Delivered state, or new M4's are found, but not at Delivered state.
    /// Call Refresh() first to query USB devices, then call FindNewM4 to check for new M4 objects.
    /// </summary>
    public sealed class M4Lookup
    {
        //
        // Properties:
        //

        private IObserver<IInstrumentHardware> mConnections;
        /// <summary>
        /// Receives every M4 whose monitor has ended, just after its connected notification went
        /// out; both observers get OnError and OnCompleted together when Run ends.
        /// </summary>
        private IObserver<IInstrumentHardware> mDisconnections;

        // Helper class for our look info
        private class M4LookupInfo
        {
            // Devices
            public RENRIVAN.Hardware.USB.EnumUSB.USBDevice HubDevice;
            /// <summary>
            /// Set only by the hub scan or the emulation scan; the monitor clears it to null once
            /// the drive disappears from the device list.
            /// </summary>
            public RENRIVAN.Hardware.USB.EnumUSB.USBDevice StorageDevice;
            public RENRIVAN.Hardware.USB.EnumUSB.USBDevice CameraDevice;
            public RENRIVAN.Hardware.USB.EnumUSB.USBDevice StageDevice;
            /// <summary>
            /// Set only when the parent hub held a matching fluorescence camera and nothing else
            /// unexpected; otherwise stays null and the camera path is passed on as null.
            /// </summary>
            public RENRIVAN.Hardware.USB.EnumUSB.USBDevice FlsHubDevice;
            public RENRIVAN.Hardware.USB.EnumUSB.USBDevice FlsCameraDevice;

            // Storage Info
            public StorageData StorageData;
            /// <summary>
            /// True only for entries from the emulation scan, which have no hub, so the monitor
            /// watches the storage path instead of a hub path.
            /// </summary>
            public bool IsEmulation;


            // Hardware
            public M4.M4 Hardware;
            /// <summary>
            /// Task of DeliverAndMonitor; Run removes the entry from mHardwares once this task
            /// completes, which also frees its hubs for a new lookup.
            /// </summary>
            public Task Monitor;
            public bool Disconnected;
            /// <summary>
            /// Copied from mDbgIDCtr when the entry is built, so entries yielded in the same pass
            /// share the same number; used only in log prefixes.
            /// </summary>
            public int DbgID;
        }

        // Helper class for our storage info
        private class StorageData
        {
            public string StorageDriveRoot;
            public string StorageDirectory;
            public M4Settings Settings;
        }

        // Collection of recent USB device information - to help check for changes only
        private class USBDevice
        {
            public RENRIVAN.Hardware.USB.EnumUSB.USBDevice Device;
            /// <summary>
            /// Set once when the path first appears and kept across refreshes; the 45 and 10 second
            /// grace windows measure from this time.
            /// </summary>
            public DateTime DiscoveryTime;
        }


        // Storage of created M4 hardware devices
        private List<M4LookupInfo> mHardwares = new List<M4LookupInfo>();

        // Device helper data - storage of recently seen USB device whether they are part of a state or not.
        private Dictionary<string /* devicePath */, USBDevice> mUSBDevices = new Dictionary<string, USBDevice>();

        /// <summary>
        /// Bumped once per delivered instrument after its entry is built; debug numbering only.
        /// </summary>
        int mDbgIDCtr = 1;

        //
        // Interface:
        //

        /// <summary>
        /// Lookup utility class for M4 hardware instruments.
        /// </summary>
        /// <param name="connections">Observer for M4 hardware instrument that have been discovered.</param>
        /// <param name="disconnections">Observer for M4 hardware instruments that have been disconnected.</param>
        public M4Lookup(IObserver<IInstrumentHardware> connections, IObserver<IInstrumentHardware> disconnections)
        {
            this.mConnections = connections;
            this.mDisconnections = disconnections;
        }

        /// <summary>
        /// Loops until cancelled or until a step throws; on exit both observers are completed in
        /// the finally block, so no notification is sent after this task ends.
        /// </summary>
        public async Task Run(CancellationToken cancel)
        {
            try
            {
                while (true)
                {
                    // Checked before each pass; cancellation inside the awaits ends up in the
                    // catch block too, so observers receive OnError and then OnCompleted.
                    cancel.ThrowIfCancellationRequested();

                    // Refreshes USB devices (this is query to underlying Device manager in windows via the FTDI API)
                    RefreshDeviceList();

                    // Process new devices found after refresh
                    foreach (var h in FindNewM4s())
                    {
                        // Create instrument related objects
                        h.Hardware = CreateHardware(h);

                        // Keep information about instrument devices
                        this.mHardwares.Add(h);

                        // Monitor device state changes
                        h.Monitor = DeliverAndMonitor(h, cancel);

                        // Debug use only
                        mDbgIDCtr++;
                    }

                    // Check if there exists at least one instrument created
                    if (mHardwares.Any())
                    {
                        // Fetch all our instruments
                        var monitors = mHardwares.Select(d => d.Monitor);

                        // Wait for one to complete, but at least 8 seconds - this makes sure we trigger to discover new hardware changes
                        await Task.WhenAny(Task.WhenAny(monitors), Task.Delay(8000, cancel));

                        // Fetch any monitors that completed
                        var completed = mHardwares.Where(d => d.Monitor.IsCompleted);

                        // Make sure references to these objects are not delivered any more.
                        foreach (var info in completed)
                        {
                            // Cleared before the await so later log lines show the entry as no
                            // longer delivered; the disconnect notification already went out
                            // inside the monitor task.
                            info.Hardware = null;

                            // Wait for them, but instantly, to make sure that monitors have finished.
                            await info.Monitor;
                        }

                        // Remove any instrument that have completed
                        mHardwares.RemoveAll(d => d.Monitor.IsCompleted);
                    }
                    else
                    {
                        // Disover devices each 5 sec
                        await Task.Delay(5000, cancel);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, cancellation included, is passed to both observers before the
                // finally block completes them.
                this.mConnections.OnError(e);
                this.mDisconnections.OnError(e);
            }
            finally
            {
                // Complete our objservers as we don't do anything after this
                this.mConnections.OnCompleted();
                // Runs after OnError as well, so each observer sees OnError followed by
                // OnCompleted.
                this.mDisconnections.OnCompleted();
            }
        }

        //
        // Internal Methods:
        //

        // Refreshes known USB device list.
        void RefreshDeviceList()
        {
            // Query current USB devices
            var devices = RENRIVAN.Hardware.USB.EnumUSB.EnumerateUSBDevices();

            // Process each device.
            foreach (var device in devices)
            {
                // See if we have USB state for our USB device
                if (!this.mUSBDevices.TryGetValue(device.DevicePath, out var usbDevice))
                {
                    // We don't have it - create new
                    this.mUSBDevices[device.DevicePath] = usbDevice = new USBDevice()
                    {
                        DiscoveryTime = DateTime.Now
                    };
                }

                // Refresh with new device info
                usbDevice.Device = device;
            }

            // Remove all that don't exists any more - those are missing in the device enumeration - clearly not there anymore.
            var keys = this.mUSBDevices.Keys.ToList();
            // Walks a snapshot of the keys, so removing entries from the dictionary during the
            // loop is allowed.
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                // Find the key #i in our stored USB device information
                if (!devices.Any(d => d.DevicePath == keys[i]))
                {
                    // Remove it
                    this.mUSBDevices.Remove(keys[i]);
                }
            }
        }

        // Finds new M4 objects from recently acquired state.
        // Call this after a refresh to find all new M4 objects.
        // Procedure:
        // Searches all USB hubs that doesn't have a current M4
        // If device matching the M4 configuration is found, check if a storage device is still connected, and find settings
        // on this will emulate either a NG or Core type of instrument, but only will deliver it if it's complete (all necessary devices are present).
        IEnumerable<M4LookupInfo> FindNewM4s()
        {
            // Iterate over all hubs (first scan)
            foreach (var hub in GetUnhandledHubs())
            {
                // A new info per hub, so a partly matched hub leaves nothing behind; it is built
                // again on the next pass.
                var info = new M4LookupInfo()
                {
                    DbgID = mDbgIDCtr
                };

                // Get all hub members to check if we got our compound configuration going.
                var members = hub.Device.Devices;
                // Counts matched devices; set back to 0 when any other device is found so the hub
                // is rejected as a whole.
                int nCount = 0;

                // Only the first camera, stage and storage are kept; a second device of a kind
                // already held falls to the else branch and rejects the hub.
                foreach (var device in members)
                {
                    if (IsCameraDevice(device) && info.CameraDevice == null)
                    {
                        info.CameraDevice = device;
                        nCount++;
                    }
                    else if (IsStageDevice(device) && info.StageDevice == null)
                    {
                        info.StageDevice = device;
                        nCount++;
                    }
                    else if (IsStorageDevice(device, out var storage) && info.StorageDevice == null)
                    {
                        // An emulation drive found on a hub is skipped here so the later
                        // storage-only scan picks it up as emulation.
                        if ((storage?.Settings?.Camera?.Name?.Contains("Emulation") ?? false))
                            continue;

                        info.StorageDevice = device;
                        info.StorageData = storage;
                        nCount++;
                    }
                    else
                    {
                        // some other known device or unknown
                        nCount = 0;
                        // One unknown device rejects the hub; with nCount at 0 nothing is yielded
                        // for it on this pass.
                        break;
                    }
                }


                // Check if we missed at least 1 device amongst the found combination of hardware devices
                if (nCount > 0)
                {
                    // Check if we missed devices in a configuration we recognize as an instrument
                    if (nCount < 3 &&
                        DateTime.Now - hub.DiscoveryTime < TimeSpan.FromSeconds(45))
                    {
                        // Print a helpful debug message of what we found, but didn't add as a hardware yet.
                        DebugPrintLookupInfo(info);
                    }
                    else if (info.CameraDevice != null && nCount == 1)
                    {
                        // Assume this is the FLS camera - search for a hub with this camera, but no hardware - and give it a chance a couple of sec before attaching it
                    }
                    else
                    {
                        // Found an instrument based on the device configuration!
                        info.HubDevice = hub.Device;

                        // Match up on a fls camera/fls hub (if existing) - to help track down the fls camera usb state.
                        // (NOTE: I have never seen the FLS camera come up WITH the drivers installed - only after the M4 instrument have it's hardware etc. up)
                        var potentialFlsHub = GetUnhandledHubs().FirstOrDefault(h => h.Device == hub.Device.Hub);
                        // Requires the parent to itself have a parent, so a top-level hub is never
                        // taken as the fluorescence hub.
                        if (potentialFlsHub != null && potentialFlsHub.Device.Hub != null)
                        {
                            // Enumerate all it's members
                            bool ok = true;
                            // The parent may hold only the fluorescence camera, this hub, and
                            // empty hubs; anything else clears the match.
                            foreach (var device in potentialFlsHub.Device.Devices)
                            {
                                if (IsFlsCameraDevice(device) && info.FlsCameraDevice == null)
                                    info.FlsCameraDevice = device;
                                else if (device == hub.Device)
                                {
                                    // Ok - this is our hub, it's a hub in a hub
                                }
                                else if (device.IsHub && !device.Devices.Any())
                                {
                                    // This is ok - it's just an empty hub - it's the lone hub in the M4s case.
                                }
                                else
                                {
                                    // Rejects the parent hub; the instrument is still yielded
                                    // below, just without a fluorescence camera or hub.
                                    ok = false;
                                    info.FlsCameraDevice = null;
                                    break;
                                }
                            }

                            // If the parent is acceptable but still has no camera and appeared
                            // under 10 seconds ago, the instrument is held back so the camera can
                            // show up.
                            if (ok)
                            {
                                // We have an FLS module with a fls camera that is ok!
                                if (info.FlsCameraDevice == null && (DateTime.Now - potentialFlsHub.DiscoveryTime < TimeSpan.FromSeconds(10)))
                                {
                                    // We are missing the fls camera, but there is a candidate - give it a couple of sec.
                                    DebugPrintLookupInfo(info);
                                    // Skips yield for this hub; it stays unhandled and is checked
                                    // again on the next Run pass.
                                    continue;
                                }

                                // There may not be a FLS camera - as we might not have the driver loaded for it - if that's the case, OK - we just moved on :-)
                                if (info.FlsCameraDevice != null)
                                {
                                    // We do - continue with the valid hub configuration
                                    info.FlsHubDevice = potentialFlsHub.Device;
                                }
                            }
                        }

                        // Deliver this
                        yield return info;
                    }
                }
            }

            // Finally scan for turned off emulators - we don't have a hub - but storage only
            foreach (var hub in GetUnhandledHubs())
            {
                // Second scan: storage-only emulation drives, yielded with no hub so IsHubHandled
                // never matches them.
                var info = new M4LookupInfo()
                {
                    DbgID = mDbgIDCtr
                };

                // One info object per hub is shared by every emulation drive on it, so two such
                // drives on one hub yield the same object twice.
                foreach (var device in hub.Device.Devices)
                {
                    // Check if already handled - for example, this will immediately handle NG emulators due 
                    // to it's hub embedding the storage drive
                    if (mHardwares.Any(h => h.StorageDevice?.DevicePath == device.DevicePath))
                    {
                        // Yes handled already
                        continue;
                    }

                    // Drives already owned by an entry are skipped above, so each emulation drive
                    // is delivered only once while its monitor runs.
                    if (IsStorageDevice(device, out var storage))
                    {
                        // IsStorageDevice sets storage to non-null only when it returns true; this
                        // check only guards against null.
                        if (storage != null)
                        {
                            // Only drives whose camera settings name contains "Emulation" are
                            // taken; real drives here are left for the hub scan.
                            if ((storage?.Settings?.Camera?.Name?.Contains("Emulation") ?? false))
                            {
                                // Only the storage device is set; CreateHardware then receives
                                // null camera, stage and fluorescence paths.
                                info.StorageDevice = device;
                                info.StorageData = storage;
                                info.IsEmulation = true;

                                // Yielded while GetUnhandledHubs is still enumerating; Run adds to
                                // mHardwares, not to mUSBDevices, so the enumeration stays valid.
                                yield return info;
                            }
                        }
                    }
                }
            }
        }

        // Delivers M4 objects to whomever is connected to the M4 observer.
        // Also creates a new consumer/monitor task to follow state of distinct USB devices
        // and reports back a disconnect if these are removed.  A single instrument is 
        // typically changing state multiple times per season, as launch of underlying 
        // software objects may trigger USB state changes as the device nodes are created.
        async Task DeliverAndMonitor(M4LookupInfo info, System.Threading.CancellationToken cancel)
        {
            // Debug use
            DebugPrintLookupInfo(info);

            // Deliver to whomever is listening
            this.mConnections.OnNext(info.Hardware);

            // Monitor this instrument
            await this.MonitorAsync(info, cancel);

            // Deliver we are disconnected
            this.mDisconnections.OnNext(info.Hardware);

            // Debug use
            DebugPrintLookupInfo(info);
        }

        /// <summary>
        /// Not used by MonitorAsync, which keeps its own counts for each instrument in locals
        /// of the same names.
        /// </summary>
        int nbrTimesConnectionCheck;
        int nbrTimesFTDIStatusError;
        int ftdiCommunicationsLoopingIndex;
        /// <summary>
        /// Polls every 3 seconds until the instrument is judged lost, then returns normally;
        /// cancellation throws out through the delay.
        /// </summary>
        private async Task MonitorAsync(M4LookupInfo info, CancellationToken cancel)
        {
            int nbrTimesConnectionCheck = 0;
            int nbrTimesFTDIStatusError = 0;
            int ftdiCommunicationsLoopingIndex = 0;
            // Watch forever - until that is we discover that we lost our instrument
            while (true)
            {
                // Counts passes; the FTDI check runs when this is a multiple of 50, roughly every
                // 150 seconds.
                ftdiCommunicationsLoopingIndex++;
                cancel.ThrowIfCancellationRequested();

                if (ftdiCommunicationsLoopingIndex % 50 == 0) // only check once in awhile
                {
                    if (info.Hardware != null && info.Hardware.Stage != null)
                    {
                        // Any value other than FT_OK counts as a failure; two failed checks in a
                        // row end monitoring.
                        uint ftdiStatus = info.Hardware.Stage.GetFTDIComunicationStatus();
                        if (ftdiStatus != (uint)DeviceStatus.FT_OK)
                        {
                            nbrTimesFTDIStatusError += 1;
                            Console.WriteLine($"M4MotorizedTable FTDICommunications {nbrTimesFTDIStatusError} status check attempt: " +
                                   $"{ftdiStatus} => {((DeviceStatus)ftdiStatus).ToString()}");
                            // A single OK result between failures resets the count, so only
                            // back-to-back failures, about 150 seconds apart, disconnect.
                            if (nbrTimesFTDIStatusError == 2)
                            {
                                Console.WriteLine("Stoping the experiment, due to error in device FTDICommunications!");
                                // Call to send IHardwareEvent about the disconnection, so that the MainWindowViewModel can perform the stop experiment mechanism
                                info.Hardware.NotifyDisconnected(true);

                                // None of the states has OnConnect or OnDisconnect.
                                // So the current state of the stage will not be changed and will get automatically changed to a full scan
                                // once the stage is connected again to the Linear Stage Server. (this is done in the TableState scan method.
                                info.Disconnected = true;

                                // Print helpful message
                                DebugPrintLookupInfo(info);

                                // Go to disconnected state
                                nbrTimesFTDIStatusError = 0;
                                // Ends the loop, so DeliverAndMonitor then sends the disconnect
                                // notification.
                                break;
                            }
                        }
                        else
                            nbrTimesFTDIStatusError = 0;
                    }
                }


                // Peek for hub - watch for disconnects of the hub, in that case if we have a storage device, it might
                // still be connected if the current camera was used as the application wasn't closed.                
                if ((info.HubDevice != null && !DevicePresent(info.HubDevice)) ||
                    (info.IsEmulation && (info.StorageDevice == null || !DevicePresent(info.StorageDevice)))) // for emulation, the path to the storageDevice holds, no hub is used
                {
                    // Needs 3 passes in a row with the hub or emulation drive missing, about 6
                    // seconds at the 3 second delay, before disconnecting.
                    nbrTimesConnectionCheck++;
                    Console.WriteLine("M4Lookup:Monitor - Lost connect to M4. Try to reconnect (Attempt: " + nbrTimesConnectionCheck.ToString() + ")");

                    // Equality, not >=, is enough because the count is reset to 0 when the break
                    // happens.
                    if (nbrTimesConnectionCheck == 3)
                    {
                        Console.WriteLine("M4Lookup:Monitor - Lost connect to M4 and could not reconnect. Instrument disconnected.");
                        // Call to send IHardwareEvent about the disconnection, so that the MainWindowViewModel can perform the stop experiment mechanism
                        info.Hardware.NotifyDisconnected(false);

                        // None of the states has OnConnect or OnDisconnect.
                        // So the current state of the stage will not be changed and will get automatically changed to a full scan
                        // once the stage is connected again to the Linear Stage Server. (this is done in the TableState scan method.
                        info.Disconnected = true;

                        // Print helpful message
                        DebugPrintLookupInfo(info);

                        // Go to disconnected state
                        nbrTimesConnectionCheck = 0;
                        // Only hub loss or emulation drive loss ends monitoring; losing a single
                        // child device below only sends a notification.
                        break;
                    }                    
                }
                else
                {
                    if (nbrTimesConnectionCheck > 0)
                    {
                        Console.WriteLine("M4Lookup:Monitor - Lost connect to M4, but managed to reconnect after " + nbrTimesConnectionCheck.ToString() + " attemps");
                        // Any present pass clears the count, so short USB drops that recover do
                        // not add up.
                        nbrTimesConnectionCheck = 0;
                    }
                }

                        

                // Peek all device
                if (info.CameraDevice != null && !DevicePresent(info.CameraDevice))
                {
                    // Still going - notify
                    info.Hardware.NotifyCameraDeviceDisconnected();
                    // Set to null so the notification is sent once per loss; the device is not
                    // picked up again if it comes back.
                    info.CameraDevice = null;

                    // Print helpful message
                    DebugPrintLookupInfo(info);
                }

                if (info.StorageDevice != null && !DevicePresent(info.StorageDevice))
                {
                    // Still going - notify
                    info.Hardware.NotifyStorageDeviceDisconnected();
                    // For emulation the hub check above fails first, so this branch only matters
                    // for hub-based instruments.
                    info.StorageDevice = null;

                    // Print helpful message
                    DebugPrintLookupInfo(info);
                }

                if (info.StageDevice != null && !DevicePresent(info.StageDevice))
                {
                    Console.WriteLine("M4Lookup:Monitor - Lost connection to Stage. ");
                    // Still going - notify
                    info.Hardware.NotifyStageDeviceDisconnected();
                    // For an instrument the stage check above uses info.Hardware.Stage, not this
                    // path, so clearing it does not stop the FTDI checks.
                    info.StageDevice = null;

                    // Print helpful message
                    DebugPrintLookupInfo(info);
                }

                if (info.FlsCameraDevice != null && !DevicePresent(info.FlsCameraDevice))
                {
                    // Still going - notify
                    info.Hardware.NotifyFlsCameraDeviceDisconnected();
                    info.FlsCameraDevice = null;

                    // Print helpful message
                    DebugPrintLookupInfo(info);
                }


                // Wraps the counter before overflow; 500 is itself a multiple of 50, so the cycle
                // of checks stays the same.
                if (ftdiCommunicationsLoopingIndex > 500)
                {
                    ftdiCommunicationsLoopingIndex = 0;
                }

                // Peek in a bit
                await Task.Delay(3000, cancel);
            }
        }

        /// <summary>
        /// Compares by DevicePath against the last refresh; presence depends on RefreshDeviceList,
        /// which only Run calls, at 5 to 8 second intervals.
        /// </summary>
        bool DevicePresent(RENRIVAN.Hardware.USB.EnumUSB.USBDevice dev) => mUSBDevices.Values.Any(d => d.Device.DevicePath == dev.DevicePath);

        // Gets hubs we are not yet handling
        IEnumerable<USBDevice> GetUnhandledHubs() => this.mUSBDevices.Values.Where(d => d.Device.IsHub && !IsHubHandled(d.Device));

        // IsHubHandled
        // Checks if a hub is already managed (has a hardware instrument return )
        // Whether it's an emulation, a NG system or a CORE system
        // If a FlsHub doen't exists, also check for this one.
        bool IsHubHandled(RENRIVAN.Hardware.USB.EnumUSB.USBDevice device) =>
            this.mHardwares.Any(h =>
                h.HubDevice?.DevicePath == device.DevicePath ||
                h.FlsHubDevice?.DevicePath == device.DevicePath);

        // Creates a new M4 object
        M4.M4 CreateHardware(M4LookupInfo info)
        {
            // Missing parts are passed as null paths, so the M4 object must handle devices that
            // are absent from the start.
            var settings = new M4.M4.M4DeviceInfo()
            {
                CameraDevicePath = info.CameraDevice?.DevicePath,
                StageDevicePath = info.StageDevice?.DevicePath,
                StorageDriveRoot = info.StorageData?.StorageDriveRoot,
                StorageDirectory = info.StorageData?.StorageDirectory,
                FlsCameraDevicePath = info.FlsCameraDevice?.DevicePath,
                Settings = info.StorageData?.Settings,
                IsEmulation = info.IsEmulation,
            };

            // Check if emulation FLS enabled
            if (settings.StorageDirectory != null &&
                File.Exists(System.IO.Path.Combine(settings.StorageDirectory, "NG", "fls_A.png")))
            {
                // Set only when fls_A.png exists under the settings folder's NG subfolder; a
                // missing folder just leaves the flag false.
                settings.EmulationFlsEnabled = true;
            }

            // Create a new M4 object with this spec
            return new M4.M4(settings);
        }

        /// <summary>
        /// Status is inferred: Disconnected wins, then a non-null Hardware means delivered; Run
        /// nulls Hardware after the monitor ends.
        /// </summary>
        void DebugPrintLookupInfo(M4LookupInfo info)
        {
            string status = info.Disconnected ? "DISCONNECTED" :
                            info.Hardware != null ? "DELIVERED (monitoring)" : "NEW (waiting for all devices)";
            string hardwareStatus = string.Empty;

            if (info.Hardware != null)
            {
                if (info.Hardware.IsOpen && info.Hardware.IsInitialized)
                {
                    hardwareStatus = "Opened & Initialized";
                }
                else if (info.Hardware.IsOpen)
                {
                    hardwareStatus = "Opened";
                }
                else
                {
                    hardwareStatus = "Created";
                }

                if (info.IsEmulation)
                    hardwareStatus += " [Emulation]";

                // For delivered real hardware, lists every missing part, including the optional
                // fluorescence camera.
                if (!info.Disconnected && !info.Hardware.IsEmulation)
                {
                    if (info.StorageDevice == null || info.CameraDevice == null || info.StageDevice == null || info.FlsCameraDevice == null)
                    {
                        hardwareStatus += " [";
                        if (info.StorageDevice == null)
                            hardwareStatus += "No storage,";
                        if (info.CameraDevice == null)
                            hardwareStatus += "No camera,";
                        if (info.StageDevice == null)
                            hardwareStatus += "No stage,";
                        if (info.FlsCameraDevice == null)
                            hardwareStatus += "No FLS,";

                        // remove last ,
                        hardwareStatus = (hardwareStatus.TrimEnd(',')) + "]";
                    }
                }
            }

            string prefix = "M4Lookup[" + info.DbgID.ToString() + "]: ";

            Console.WriteLine(prefix + "Status: " + status);
            Console.WriteLine(prefix + "Hardware: " + hardwareStatus);
            Console.WriteLine(prefix + "Drive: " + info.StorageData?.StorageDriveRoot);
            Console.WriteLine(prefix + "USB Devices: ");
            Console.WriteLine(prefix + "  Hub: " + info.HubDevice?.ToString());
            Console.WriteLine(prefix + "  Storage: " + info.StorageDevice?.ToString());
            Console.WriteLine(prefix + "  Camera: " + info.CameraDevice?.ToString());
            Console.WriteLine(prefix + "  Stage: " + info.StageDevice?.ToString());
            Console.WriteLine(prefix + "  FLSHub: " + info.FlsHubDevice?.ToString());
            Console.WriteLine(prefix + "  FLSCamera: " + info.FlsCameraDevice?.ToString());
            Console.WriteLine(prefix + "------------------------");
        }


        /// <summary>
        /// Exact match after trimming; a different camera model fails and rejects the whole hub in
        /// FindNewM4s.
        /// </summary>
        private static bool IsCameraDevice(RENRIVAN.Hardware.USB.EnumUSB.USBDevice device)
        {
            // Looks for the string 'uEye UI-124xLE Series' - this is host side device name for camera (which is independent of the OEM name)
            return device.Descriptor.Trim() == "uEye UI-124xLE Series";
        }

        /// <summary>
        /// Same test as the main camera; the two are told apart only by which hub they sit on.
        /// </summary>
        private static bool IsFlsCameraDevice(RENRIVAN.Hardware.USB.EnumUSB.USBDevice device)
        {
            // Currently only criteria is a UI-124xLE
            return IsCameraDevice(device);
        }

        /// <summary>
        /// Null or empty product name returns false, so Trim is never called on null.
        /// </summary>
        private static bool IsStageDevice(RENRIVAN.Hardware.USB.EnumUSB.USBDevice device)
        {
            return !string.IsNullOrEmpty(device.ProductName) &&
                    device.ProductName.Trim() == "M4 Motorized Table";
        }

        /// <summary>
        /// Returns true only when the drive maps to a letter and has camera settings; every
        /// exception is logged and read as false, which rejects the hub in FindNewM4s.
        /// </summary>
        private static bool IsStorageDevice(RENRIVAN.Hardware.USB.EnumUSB.USBDevice device, out StorageData storageData)
        {
            storageData = null;

            // Split('#')[2] throws on a path with fewer than three parts; the catch turns that
            // into false.
            try
            {
                // On Win 10 we have a device path in this form of: \\?\USB#Vid_059f&Pid_101a#
                //     <serialNumber>#<deviceInterfaceClass>
                var deviceId = device.DevicePath.Split('#')[2].ToUpper();

                // Where we have \\.\{GUID} for example: {6994AD04-93EF-11D0-A3CC-00A0C9223196} which is the pre-defined device interface class GUID for disk devices.

                // It seems, we also can have that the serial numer contains a &, and this is confusing FTDI (and it's GetDescription functions).
                // In that case, we see an even longer device path like this (assuming the serial is 'D1234&'):

                // \\?\USB#Vid_059f&Pid_101a#D1234&#<deviceInterfaceClass>, and FTDI will confuse & to be part of the USBVID etc. 
                // Solution is to chop off anything up to the last & character and beyond.
                int sampIdx = deviceId.LastIndexOf('&');
                // Keeps only the text after the last '&'; with no '&' the whole third part is
                // used.
                if (sampIdx >= 0)
                {
                    deviceId = deviceId.Substring(sampIdx + 1);
                }

                // Now we should have only the instance ID, which, on Win10 is a combination of a device number, and HD instance GUID, in this form:
                // '0000' + {9F690CD5-7CD4-4F22-A0F9-22E29D0DBBC6}, and looking it up in HKEY_LOCAL_MACHINE/SYSTEM/MountedDevices
                // There is a key \DosDevices\[A-Z]:, that has 12 chars after DosDevices, and value payload data containing
                // {0000}{9F690CD5-7CD4-4F22-A0F9-22E29D0DBBC6} - this has previously been found to read  _??__USB#VID_059F&PID_101A#D1234#{6994AD04-93EF-11D0-A3CC-00A0C9223196}
                if (GetMountedDriveIDToDrives().TryGetValue(deviceId, out var driveRoot))
                {
                    // Okay - found the drive for the deviceId
                    var root = driveRoot + System.IO.Path.DirectorySeparatorChar;
                    var settingsFolder = System.IO.Path.Combine(root, "Settings");

                    // Look up any settings and load
                    var files = new M4SettingsFiles(settingsFolder);

                    if (files.CameraSettingsPresent)
                    {
                        // We have a drive with our expected content - leave a bunch of stuff behind
                        var settings = new M4Settings();
                        files.LoadToSettings(settings);

                        storageData = new StorageData();
                        storageData.StorageDriveRoot = root;
                        storageData.StorageDirectory = settingsFolder;
                        storageData.Settings = settings;

                        return true; // we are happy
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("M4Lookup: Error parsing storage device: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Same steps as IsStorageDevice; not called from this class.
        /// </summary>
        private static bool IsEmulationStorageDevice(RENRIVAN.Hardware.USB.EnumUSB.USBDevice device, out StorageData storageData)
        {
            storageData = null;

            try
            {
                // On Win 10 we have a device path in this form of: \\?\USB#Vid_059f&Pid_101a#
                //     <serialNumber>#<deviceInterfaceClass>
                var deviceId = device.DevicePath.Split('#')[2].ToUpper();

                // Where we have \\.\{GUID} for example: {6994AD04-93EF-11D0-A3CC-00A0C9223196} which is the pre-defined device interface class GUID for disk devices.

                // It seems, we also can have that the serial numer contains a &, and this is confusing FTDI (and it's GetDescription functions).
                // In that case, we see an even longer device path like this (assuming the serial is 'D1234&'):

                // \\?\USB#Vid_059f&Pid_101a#D1234&#<deviceInterfaceClass>, and FTDI will confuse & to be part of the USBVID etc. 
                // Solution is to chop off anything up to the last & character and beyond.
                int sampIdx = deviceId.LastIndexOf('&');
                if (sampIdx >= 0)
                {
                    deviceId = deviceId.Substring(sampIdx + 1);
                }

                // Now we should have only the instance ID, which, on Win10 is a combination of a device number, and HD instance GUID, in this form:
                // '0000' + {9F690CD5-7CD4-4F22-A0F9-22E29D0DBBC6}, and looking it up in HKEY_LOCAL_MACHINE/SYSTEM/MountedDevices
                // There is a key \DosDevices\[A-Z]:, that has 12 chars after DosDevices, and value payload data containing
                // {0000}{9F690CD5-7CD4-4F22-A0F9-22E29D0DBBC6} - this has previously been found to read  _??__USB#VID_059F&PID_101A#D1234#{6994AD04-93EF-11D0-A3CC-00A0C9223196}
                if (GetMountedDriveIDToDrives().TryGetValue(deviceId, out var driveRoot))
                {
                    // Okay - found the drive for the deviceId
                    var root = driveRoot + System.IO.Path.DirectorySeparatorChar;
                    var settingsFolder = System.IO.Path.Combine(root, "Settings");

                    // Look up any settings and load
                    var files = new M4SettingsFiles(settingsFolder);

                    if (files.CameraSettingsPresent)
                    {
                        // We have a drive with our expected content - leave a bunch of stuff behind
                        var settings = new M4Settings();
                        files.LoadToSettings(settings);

                        storageData = new StorageData();
                        storageData.StorageDriveRoot = root;
                        storageData.StorageDirectory = settingsFolder;
                        storageData.Settings = settings;

                        return true; // we are happy
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("M4Lookup: Error parsing storage device: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Maps the upper-case serial to a drive such as "E:"; only the first value per serial is
        /// kept.
        /// </summary>
        private static Dictionary<string, string> GetMountedDriveIDToDrives()
        {
            // This is where windows stores it's mapping between drivenames to drives
            var mountedDevices = Registry.LocalMachine.OpenSubKey(@"SYSTEM\MountedDevices", RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.QueryValues);

            // OpenSubKey returns null when the key cannot be opened, and this call would then
            // throw; the caller's catch turns that into false.
            var names = mountedDevices.GetValueNames();

            // We may have multiple devices connected with the same serial numbers (we have experienced this with unique serial numbers in QA)
            // Until a solution is in place to stop this, we simply need to capture the mapping of the first occurence
            var deviceToDriveLookup = new Dictionary<string, string>();

            foreach (var name in names)
            {
                try
                {
                    // Keeps only names with the length of a single-letter drive name, so volume
                    // GUID entries are skipped.
                    if (name.Length == "\\DosDevices\\Z:".Length)
                    {
                        // Only keep DosDevices - those might have drive letters assigned, for example: \\DosDevices\G:
                        // Letters can range from A-Z.
                        if (name.StartsWith("\\DosDevices\\"))
                        {
                            // Fetch the value, as a unicode string - containing the mapping to one of our USB devices.
                            var value = Encoding.Unicode.GetString(mountedDevices.GetValue(name) as byte[]);

                            // Check for a hard drive device with a valid format of driveID and drive
                            // We want to match the drive ID with our device ID, while the drive tells us the physical drive in the PC
                            // Format should be \??\USB#VID_059F&PID_101A#53H1233400D3067700#{6994AD04-93EF-11D0-A3CC-00A0C9223196}
                            if (value[0] == '_')
                            {
                                // This can seen when SubString(4) is applied
                                // The serial number is the SubString (4) --> split('#')[2] --> split('&')[0]   
                                var driveID = value.Split('#')[2].Split('&')[0].ToUpper();

                                // The first match wins, so a second drive with the same serial
                                // keeps the earlier letter.
                                if (!deviceToDriveLookup.ContainsKey(driveID))
                                {
                                    // The drive letter is char 12 of the name - e.g. in 'E:'
                                    // The root is found by concatenating drive and ':'
                                    string driveRootPath = name[12] + ":";
                                    deviceToDriveLookup.Add(driveID, driveRootPath);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Skip
                }
            }

            // Not reached if a throw happens before this line; the catch inside the loop only
            // covers single values.
            mountedDevices.Close();

            return deviceToDriveLookup;
        }
    }
}

/*
 * Tracks instrument hardware reported by a lookup and exposes a read-only observable list of
 * monitors, one HoloMonitorM4 per connected M4 hardware. RunLookupAsync subscribes to the lookup's
 * connection and disconnection streams on the caller's synchronization context, runs the lookup on
 * the thread pool, and disposes every monitor when it ends. Connections are recorded in a hardware
 * list, and DeliverInstruments creates monitors for recorded hardware that has none yet, but only
 * while delivery is enabled. Disconnections drop the hardware and take its monitor offline. An
 * optional built-in M4 emulator is built from files copied out of the installation and is fed
 * through the same connection and disconnection handlers as real hardware.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using static RENRIVAN.HAL.M4.M4;
using RENRIVAN.HstudioNG.Models.Instrument;
using RENRIVAN.Capture.Instrument;
using System.IO;
using RENRIVAN.Capture.Reconstruction;
using RENRIVAN.HstudioNG.Services;


namespace RENRIVAN.HstudioNG.Main
{
    sealed partial class InstrumentManager : IInstrumentList
    {
        IHardwareLookup<IInstrumentHardware> mLookup;
        IInstrumentLogs mInstrumentLogs;
        IReconstructionFactory mReconstructionFactory;
        /// <summary>
        /// Every connected hardware, whether or not it has a monitor yet; hardware connected while
        /// delivery is off waits here until delivery is turned back on.
        /// </summary>
        List<IInstrumentHardware> mHardwares = new List<IInstrumentHardware>();
        string mBuiltInEmulationStoragePath;
        IHardwareM4 mBuiltInM4Emulation;
        /// <summary>
        /// Delivery starts enabled, so hardware gets a monitor as soon as it connects.
        /// </summary>
        bool mIsDeliveryEnabled = true;
         ObservableCollection<IHoloMonitor> mInstruments;
        public ReadOnlyObservableCollection<IHoloMonitor> Instruments { get; }
        /// <summary>
        /// Turning delivery on catches up on hardware collected while it was off; turning it off
        /// creates no new monitors but leaves existing ones in place, since DeliverInstruments only
        /// adds.
        /// </summary>
        public bool IsDeliveryEnabled {
            get => mIsDeliveryEnabled;
            set {
                if (mIsDeliveryEnabled != value)
                {
                    mIsDeliveryEnabled = value;
                    DeliverInstruments();
                }
            }
        }

        bool mIsBuiltInM4EmulatorEnabled;
        /// <summary>
        /// Setting this to true creates and connects the emulator, and setting it to false
        /// disconnects it; assigning the current value does nothing.
        /// </summary>
        public  bool IsBuiltInM4EmulatorEnabled
        {
            get { return mIsBuiltInM4EmulatorEnabled; }
            set
            {
                if (mIsBuiltInM4EmulatorEnabled != value)
                {
                    mIsBuiltInM4EmulatorEnabled = value;
                    EnableOrDisableBuiltInM4Emulator(mIsBuiltInM4EmulatorEnabled);
                }
            }
        }

        /// <summary>
        /// Only stores dependencies; no lookup runs until RunLookupAsync is called.
        /// </summary>
        public InstrumentManager(IHardwareLookup<IInstrumentHardware> lookup, IInstrumentLogs instrumentLogs, IReconstructionFactory reconstruction, string builtInEmulationStoragePath)
        {
            mLookup = lookup;
            mInstrumentLogs = instrumentLogs;
            mReconstructionFactory = reconstruction;
            mBuiltInEmulationStoragePath = builtInEmulationStoragePath;
            mInstruments = new ObservableCollection<IHoloMonitor>();
            Instruments = new ReadOnlyObservableCollection<IHoloMonitor>(mInstruments);
        }

        public async Task RunLookupAsync(CancellationToken cancel)
        {
            // Without a current context, the base SynchronizationContext posts callbacks to the
            // thread pool, so handlers still run but not on a UI thread.
            var syncContext = SynchronizationContext.Current ?? new SynchronizationContext();

            // Errors from the stream go to an empty handler, so a faulted stream just ends the
            // subscription; the token also ends it.
            mLookup.Connections.ObserveOn(syncContext)
                               .Subscribe(h => HandleConnection(h), (ex) =>
                               {

                               }, cancel);

            mLookup.Disconnections.ObserveOn(syncContext)
                                  .Subscribe(async h => await HandleDisconnection(h), (ex) =>
                                  {

                                  }, cancel);

            // The lookup runs on the thread pool so that a blocking Run does not hold up the
            // caller's context.
            Task lookupTask = Task.Run(() => mLookup.Run(cancel));

            try
            {
                // Completes only after the lookup has returned and both streams have completed.
                await Task.WhenAll(lookupTask, mLookup.Connections.ToTask(), mLookup.Disconnections.ToTask());
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught here; any other exception still propagates after the
                // finally block runs.
                Console.WriteLine("RunAsync cancelled");
            }
            finally
            {
                // Takes a snapshot and clears the collection first, so observers see the monitors
                // removed before they are disposed.
                var instrumentsToClear = mInstruments.ToArray();
                mInstruments.Clear();
                instrumentsToClear.ForEach(i => i.Dispose());
            }
        }

        private void HandleConnection(IInstrumentHardware hardware)
        {
            // Repeated reports of the same hardware are ignored, so no second monitor is created.
            if (!mHardwares.Contains(hardware))
            {
                mHardwares.Add(hardware);
                DeliverInstruments();
            }
        }

        private async Task HandleDisconnection(IInstrumentHardware hardware)
        {
            // Remove returns false for hardware that was never recorded, so such a disconnection
            // does nothing.
            if (mHardwares.Remove(hardware))
            {
                // There may be no monitor if delivery was off when this hardware connected.
                var instrument = mInstruments.FirstOrDefault(i => i.Hardware == hardware);
                if (instrument != null)
                {
                    // Removed from the collection before going offline, so observers stop seeing
                    // it at once.
                    mInstruments.Remove(instrument);
                    await instrument.TakeOfflineAsync(); // shut down the holomonitor
                }
            }
        }


        private void DeliverInstruments()
        {
            if (IsDeliveryEnabled)
            {
                // Skips hardware that already has a monitor, so repeated calls add nothing twice;
                // for example, with hardware A and B recorded and a monitor only for A, just B
                // gets one.
                foreach (var hardware in mHardwares.Where(h => !mInstruments.Any(i => i.Hardware == h)))
                {
                    // Only M4 hardware gets a monitor; other hardware stays recorded without one
                    // and is logged again on each delivery.
                    var m4Hardware = hardware as IHardwareM4;
                    if (m4Hardware != null)
                    {
                        mInstruments.Add(new HoloMonitorM4(m4Hardware, mInstrumentLogs, mReconstructionFactory));
                    }
                    else
                    {
                        // Hardware of an unhandled type gets no monitor and is skipped.
                        Console.WriteLine("Instrument hardware not handled");
                    }
                }
            }
        }

        private void EnableOrDisableBuiltInM4Emulator(bool enable)
        {
            // The null checks make a repeated enable or disable a no-op.
            if (enable && mBuiltInM4Emulation == null)
            {
                mBuiltInM4Emulation = CreateBuiltInM4Emulation();
                HandleConnection(mBuiltInM4Emulation);
            }
            else if (!enable && mBuiltInM4Emulation != null)
            {
                HandleDisconnection(mBuiltInM4Emulation);
                mBuiltInM4Emulation = null;
            }
        }

        /// <summary>
        /// Builds the emulated M4: it copies its files when they seem absent, loads the settings
        /// from storage, and attaches them to the device info before constructing the device.
        /// </summary>
        private IHardwareM4 CreateBuiltInM4Emulation()
        {
            // Fluorescence emulation follows developer mode; the single-argument Path.Combine
            // returns the storage path unchanged.
            var deviceInfo = new M4DeviceInfo
            {
                StorageDirectory = Path.Combine(mBuiltInEmulationStoragePath),
                IsEmulation = true,
                EmulationFlsEnabled = App.IsDeveloperMode
            };

            var settings = new M4Settings();

            // Copying runs only when the check below finds part of the set missing.
            if (!HasCopiedEmulationFiles())
            {
                CopyEmulationFiles(deviceInfo);
                Console.WriteLine("Emulator settings copied to ProgramData");
            }

            // Settings are read from the emulator storage directory, with the calibration backup
            // path also given, and loaded into the new settings object.
            var settingFile = new M4SettingsFiles(deviceInfo.StorageDirectory, App.Paths.CalibrationBackup);
            settingFile.LoadToSettings(settings);
            deviceInfo.Settings = settings;

            return new M4(deviceInfo);
        }

        /// <summary>
        /// True only if the NG folder under the emulator settings path holds all four XML files and
        /// all five images; one missing file makes it false.
        /// </summary>
        private bool HasCopiedEmulationFiles()
        {
            bool res = false;
            if(Directory.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "Camera.xml")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "Stage.xml")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "StageToBody.xml")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "Fls.xml")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "M4.png")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "M4_bg.png")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "fls_A.png")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "fls_B.png")) &&
                File.Exists(Path.Combine(App.Paths.EmulatorSettings, "NG", "fls_blank.png")))
            {
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Copies the emulator's settings files from the installation, then its images. An existing
        /// target file is never overwritten.
        /// </summary>
        private void CopyEmulationFiles(M4DeviceInfo deviceInfo)
        {
            var sourceSettingsDir = Path.Combine(App.Paths.InstallEmulator, "Settings", "NG");
            var targetSettingsDir = Path.Combine(deviceInfo.StorageDirectory, "NG");

            // A missing source folder skips the settings files, yet the images are still tried
            // afterwards.
            if (Directory.Exists(sourceSettingsDir))
            {
                Directory.CreateDirectory(targetSettingsDir);
                foreach (var fileName in new[] { M4SettingsFiles.CameraFileName, M4SettingsFiles.StageFileName, M4SettingsFiles.StageToBodyFileName, M4SettingsFiles.FluorescenceFileName })
                {
                    // Copies only when the source file exists and the target does not.
                    if (File.Exists(Path.Combine(sourceSettingsDir, fileName)) && !File.Exists(Path.Combine(targetSettingsDir, fileName)))
                    {
                        File.Copy(Path.Combine(sourceSettingsDir, fileName), Path.Combine(targetSettingsDir, fileName));
                    }
                }
            }

            CopyEmulationImages(deviceInfo);
        }

        /// <summary>
        /// Copies the five emulator images from the installation into the storage NG folder under
        /// the same rule as the settings files: source present, target absent.
        /// </summary>
        private void CopyEmulationImages(M4DeviceInfo deviceInfo)
        {
            var sourceImageDir = Path.Combine(App.Paths.InstallEmulator, "Settings", "NG");
            var targetImageDir = Path.Combine(deviceInfo.StorageDirectory, "NG");
            var imageFileNameM4 = "M4.png";
            var imageFileNameM4Bg = "M4_bg.png";
            var imageFileNameFlsA = "fls_A.png";
            var imageFileNameFlsB = "fls_B.png";
            var imageFileNameFlsBlank = "fls_blank.png";

            // Each image is handled on its own, so a missing source image skips only that image.
            if (Directory.Exists(sourceImageDir))
            {
                if (!Directory.Exists(targetImageDir))
                {
                    Directory.CreateDirectory(targetImageDir);
                }
                if(File.Exists(Path.Combine(sourceImageDir, imageFileNameM4)) && !File.Exists(Path.Combine(targetImageDir, imageFileNameM4)))
                {
                    File.Copy(Path.Combine(sourceImageDir, imageFileNameM4), Path.Combine(targetImageDir, imageFileNameM4));
                }

                if (File.Exists(Path.Combine(sourceImageDir, imageFileNameM4Bg)) && !File.Exists(Path.Combine(targetImageDir, imageFileNameM4Bg)))
                {
                    File.Copy(Path.Combine(sourceImageDir, imageFileNameM4Bg), Path.Combine(targetImageDir, imageFileNameM4Bg));
                }

                if (File.Exists(Path.Combine(sourceImageDir, imageFileNameFlsA)) && !File.Exists(Path.Combine(targetImageDir, imageFileNameFlsA)))
                {
                    File.Copy(Path.Combine(sourceImageDir, imageFileNameFlsA), Path.Combine(targetImageDir, imageFileNameFlsA));
                }

                if (File.Exists(Path.Combine(sourceImageDir, imageFileNameFlsB)) && !File.Exists(Path.Combine(targetImageDir, imageFileNameFlsB)))
                {
                    File.Copy(Path.Combine(sourceImageDir, imageFileNameFlsB), Path.Combine(targetImageDir, imageFileNameFlsB));
                }

                if (File.Exists(Path.Combine(sourceImageDir, imageFileNameFlsBlank)) && !File.Exists(Path.Combine(targetImageDir, imageFileNameFlsBlank)))
                {
                    File.Copy(Path.Combine(sourceImageDir, imageFileNameFlsBlank), Path.Combine(targetImageDir, imageFileNameFlsBlank));
                }
            }
            else
            {
                // Reached only when the installation has no NG settings folder, in which case no
                // images are copied.
                Console.WriteLine("Could not find emulator files, hence the emulator will be disabled.");

                EnableOrDisableBuiltInM4Emulator(false);
            }
        }

    }
}

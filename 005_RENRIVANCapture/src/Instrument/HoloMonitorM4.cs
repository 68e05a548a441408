/*
 * Wraps an M4 hardware object as an observable instrument. It publishes Status, ErrorSummary and
 * hardware-derived flags through PropertyChanged, and starts opening and initializing the hardware
 * in the background as soon as it is constructed. Hardware events are observed on the constructing
 * synchronization context and mapped onto Status and ErrorSummary. Initialization and closing each
 * take an access object from a single-user access handler, so they wait for each other and for
 * other users, and CloseAsync cancels and awaits a running initialization first. Channels and the
 * diagnostics log are created lazily on request and torn down again by CloseAsync or Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Reactive.Linq;

using RENRIVAN.HAL.M4;
using RENRIVAN.HAL;
using RENRIVAN.Common.InstanceAccess;
using M4 = RENRIVAN.HAL.M4.M4;
using RENRIVAN.Common.Log;

namespace RENRIVAN.Capture.Instrument
{
    /// <summary>
    /// HoloMonitor M4
    /// </summary>
    public class HoloMonitorM4 : IHoloMonitorM4, IDisposable
    {
        #region Properties
        #region Product and identification
        public string ProductName
        {
            get { return "HoloMonitor® M4"; }
        }

        public string SerialNumber
        {
            // Delegates to the hardware; Dbg puts this value in every message, and initialization
            // raises PropertyChanged for it once the hardware is open.
            get { return mHardware.SerialNumber; }
        }

        public IInstrumentHardware Hardware
        {
            get { return HardwareM4; }
        }
        #endregion

        #region Status
        public IHardwareM4 HardwareM4 
        {
            get { return mHardware; }
        }

        public HoloMonitorStatus Status
        {
            get { return mStatus; }
            private set
            {
                // SetProperty fills in "Status" as the property name and returns false for an
                // unchanged value, so both the notification and the log line appear only on a real
                // change.
                if (SetProperty(ref mStatus, value)) 
                    Dbg("Status: " + mStatus.ToString());
            }
        }

        public bool HasError
        {
            // Derived from ErrorSummary, so setting the summary to null or an empty string clears
            // the error flag.
            get { return !String.IsNullOrEmpty(mErrorSummary); }
        }

        public string ErrorSummary
        {
            get { return mErrorSummary; }
            set
            {
                if (SetProperty(ref mErrorSummary, value))
                {
                    // HasError has no backing field, so its notification is raised here whenever
                    // the summary changes, even if the flag itself stays the same, e.g. when it
                    // goes from one message to another.
                    NotifyPropertyChanged(nameof(HasError));
                    Dbg("ErrorSummary: " + mErrorSummary);
                }
            }
        }
        #endregion

        #region Stage
        public bool HasMotorizedStage
        {
            // Only meaningful after the hardware is open, which is why initialization raises
            // PropertyChanged for this property after Open.
            get { return mHardware.Stage != null; }
        }
        #endregion

        #region Calibration
        public bool NeedCalibrationFlag {
            get { return mNeedCalibrationFlag; }
            // Starts as true from the constructor; setting it throws ApplicationException while
            // Status is Error or Offline.
            set { ThrowOnErrorOrOffline();
                  SetProperty(ref mNeedCalibrationFlag, value); } }
        #endregion

        #region Emulation
        public bool IsEmulation
        {
            get { return mHardware.IsEmulation; }
        }

        public bool EmulationObjectPresent {
            get { return mHardware.EmulationObjectPresent; }
            set { ThrowOnErrorOrOffline();
                  // Forwarded to the hardware and always notified, with no comparison against the
                  // previous value.
                  mHardware.EmulationObjectPresent = value;
                  NotifyPropertyChanged(nameof(EmulationObjectPresent)); } }
        #endregion

        #region Fluorescence module
        public bool HasFluorescenceModule
        {
            get { return mHardware.FlsModule != null; }
        }

        /// <summary>
        /// true if the illum unit of the FlsModule is a Filterwheel, i.e. multiple channels
        /// </summary>
        public bool HasMultipleFluorescenceChannels
        {
            // Reads FlsModule without a null check, so callers should consult
            // HasFluorescenceModule first.
            get { return mHardware.FlsModule.HasMultipleChannels; }
        }
        #endregion
        #endregion

        #region Event handler
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Private attributes
        private readonly IHardwareM4 mHardware;
        private IDisposable mHardwareEventsSubscription;
        /// <summary>
        /// Cancelled by both CloseAsync and Dispose to stop a running InitializeAsync.
        /// </summary>
        private CancellationTokenSource mInitCancellation = new CancellationTokenSource();

        /// <summary>
        /// Non-null while initialization runs; InitializeAsync clears it in its finally block so
        /// CloseAsync only waits on a live task.
        /// </summary>
        private Task mInitTask;
        /// <summary>
        /// Holds the close in progress so that concurrent TakeOfflineAsync callers share it;
        /// CloseAsync resets it to null when done.
        /// </summary>
        private Task mCloseTask;
        private HolographicChannelInternal mHolographicChannel;
        private FluorescenceImagingChannelInternal mFLSChannel;
        private IInstrumentLogs mLogging;
        private Reconstruction.IReconstructionFactory mReconstructionFactory;
        private ILogWriter mDiagnosticsLog;

        /// <summary>
        /// Serializes initialization, closing and external users; each internal operation takes its
        /// own access object and disposes it to release access.
        /// </summary>
        private SingleUserAccessHandler mAccessHandler;
        private HoloMonitorStatus mStatus;
        private string mErrorSummary;
        private bool mNeedCalibrationFlag;
        #endregion

        #region constructor / destructor

        public HoloMonitorM4(IHardwareM4 hardware, IInstrumentLogs logs, Reconstruction.IReconstructionFactory reconstruction)
        {
            mHardware = hardware;
            mLogging = logs;
            mReconstructionFactory = reconstruction;
            mNeedCalibrationFlag = true;

            // Get hardware events into a lossless queue and with the correct synchronization context
            var calling = SynchronizationContext.Current ?? new SynchronizationContext();
            mHardwareEventsSubscription = mHardware.HardwareEvents.ObserveOn(calling).Subscribe(HandleHardwareEvent);

            mAccessHandler = new SingleUserAccessHandler();

            // Initialize hardware on a dedicated thread
            mInitTask = InitializeAsync(mInitCancellation.Token);
        }

        ~HoloMonitorM4()
        {
            Dispose();
        }

        /// <summary>
        /// Synchronous teardown that does not wait for initialization. It writes mStatus directly,
        /// so no PropertyChanged or log line is produced for Offline. The null checks and the
        /// IsOpen test keep a repeated call from disposing anything twice.
        /// </summary>
        public void Dispose()
        {
            // we could wait for these to complete, but that seems the wrong thing to do
            mInitCancellation.Cancel();
            mStatus = HoloMonitorStatus.Offline;
            mAccessHandler?.Shutdown();

            // close hardware directly (user was supposed to call this async)
            if (mHardware.IsOpen)
                mHardware.Close();

            if (mHolographicChannel != null)
            {
                mHolographicChannel.Dispose();
                mHolographicChannel = null;
            }

            if (mFLSChannel != null)
            {
                mFLSChannel.Dispose();
                mFLSChannel = null;
            }

            if (mHardwareEventsSubscription != null)
            {
                mHardwareEventsSubscription.Dispose();
                mHardwareEventsSubscription = null;
            }

            if (mDiagnosticsLog != null)
            {
                mLogging.CloseLog(mDiagnosticsLog);
                mDiagnosticsLog = null;
            }
        }
        #endregion

        #region Public instrument Methods
        /// <summary>
        /// Asynchronously closes the instrument
        /// </summary>
        public async Task TakeOfflineAsync()
        {
            // An Offline instrument returns immediately. Otherwise, a second caller arriving while
            // a close is running awaits the same task instead of starting another.
            if (Status != HoloMonitorStatus.Offline)
            {
                if (mCloseTask == null)
                    mCloseTask = CloseAsync();

                await mCloseTask;
            }
        }

        /// <summary>
        /// Provides a means to gain usage rights to an instrument. 
        /// </summary>
        /// <returns>Instance access object to instrument, holding the access rights</returns>
        /// <exception cref="System.NullReferenceException"></exception>
        /// <exception cref="IHoloMonitor.HoloMonitorAccessStealingAttemptException"></exception>
        /// <exception cref="IHoloMonitor.HoloMonitorNotFoundException"></exception>
        /// <exception cref="IHoloMonitor.HoloMonitorLockException"></exception>
        /// <exception cref="IHoloMonitor.HoloMonitorReturnCallbackException"></exception>
        /// <exception cref="IHoloMonitor.HoloMonitorPermissionException"></exception>
        /// <exception cref="IHoloMonitor.HoloMonitorAlreadyInUseException"></exception>
        public IInstanceAccess GetAccessObject()
        {
            return mAccessHandler.GetAccessObject();
        }

        /// <summary>
        /// Retrieves the camera object of the instrument
        /// </summary>
        public ICamera GetCamera()
        {
            ThrowOnErrorOrOffline();
            return mHardware.Camera;
        }

        /// <summary>
        /// Retrieves the stage of the instrument
        /// </summary>
        /// <returns>returns the first stage found, null if no stage is available</returns>
        public IStage GetStage()
        {
            ThrowOnErrorOrOffline();
            return mHardware.Stage;
        }

        /// <summary>
        /// Returns a holographic channel for this instrument. The channel is not open by default, use channel.Open();
        /// </summary>
        public Feed.HolographicImagingChannel GetHolographicChannel()
        {
            ThrowOnErrorOrOffline();

            // Created once and cached; null when the hardware has no camera. CloseAsync and
            // Dispose dispose it and clear the field, so a call after reopening builds a fresh
            // channel.
            if (mHardware.Camera != null && mHolographicChannel == null)
                mHolographicChannel = new HolographicChannelInternal(mHardware.Camera, mReconstructionFactory);

            return mHolographicChannel;
        }

        /// <summary>
        /// Applies the given M4 settings to the M4 instrument. This may require the M4 to be closed and re-opened and re-initialized, hence the
        /// async, cancellation and potentially return status.
        /// </summary>
        /// <returns>True if the M4 is in a ready state, false if a significant error occurred, i.e the M4 is not usable</returns>
        public async Task<bool> ApplySettingsAsync(HoloMonitorM4 m4, M4Settings settings, CancellationToken cancel)
        {
            // To make things a little easier, we continue with whatever status we had prior to applying settings

            M4 hardware = m4.HardwareM4 as M4;

            // Open state, initialized state and the open context are recorded so that the
            // instrument can be brought back to the same state after the settings change.
            bool wasOpen = hardware.IsOpen;
            bool wasInitialized = hardware.IsInitialized;
            var context = hardware.OpenContext;

            // Example traces: open and initialized means close, apply, reopen with the same
            // context, reinitialize and set Ready. Open but not initialized is only reopened.
            // Closed applies the settings and returns true with Status untouched.
            if (wasOpen) // if we are currently offline, no need to take if offline... back into offline state
                await m4.CloseAsync();

            cancel.ThrowIfCancellationRequested();
            hardware.ChangeSettings(settings);

            if (wasOpen)
            {
                // CloseAsync disposes the hardware event subscription, so it is recreated here
                // before reopening.
                if (m4.mHardwareEventsSubscription == null)
                    m4.mHardwareEventsSubscription = m4.mHardware.HardwareEvents.ObserveOn(SynchronizationContext.Current ?? new SynchronizationContext()).Subscribe(m4.HandleHardwareEvent);
                bool reopened = false;
                try
                {
                    // Open runs on the thread pool; a false result returns false and the finally
                    // block then sets Error.
                    if (!await Task.Run<bool>(() => hardware.Open(cancel, context)))
                        return false;
                    cancel.ThrowIfCancellationRequested();

                    if (wasInitialized)
                    {
                        Status = HoloMonitorStatus.Initializing;
                        await hardware.InitializeAsync(cancel);
                        if (!hardware.IsInitialized)
                            return false;
                        cancel.ThrowIfCancellationRequested();

                        if (!mHardware.IsOpen)
                            return false;
                        mHardware.Camera.AutoExposure = true;
                        Status = HoloMonitorStatus.Ready;
                    }
                    reopened = true;
                }
                finally
                {
                    // Any early return or exception before reopened is set ends in Error.
                    // Exceptions, including cancellation, still propagate to the caller.
                    if (!reopened)
                        Status = HoloMonitorStatus.Error;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a fluorescence channel for this instrument. The channel is not open by default, use channel.Open();
        /// </summary>
        public Feed.FluorescenceImagingChannel GetFluorescenceChannel()
        {
            ThrowOnErrorOrOffline();

            // Same lazy, cached pattern as the holographic channel; null when there is no
            // fluorescence module.
            if (mHardware.FlsModule != null && mFLSChannel == null)
                mFLSChannel = new FluorescenceImagingChannelInternal(mHardware.FlsModule);

            return mFLSChannel;
        }

        /// <summary>
        /// Returns a calibrator object to be used for calibrating the M4.
        /// </summary>
        /// <returns>Calibrator object</returns>
        public M4Calibrator GetCalibrator()
        {
            ThrowOnErrorOrOffline();

            // A new calibrator is built on every call; nothing is cached.
            return new M4Calibrator(this);
        }

        /// <summary>
        /// Returns the diagnostics log corresponding to this instrument
        /// </summary>
        public ILogWriter GetDiagnosticsLog()
        {
            ThrowOnErrorOrOffline();
            // Opened once and reused until CloseAsync or Dispose hands it back through CloseLog.
            if (mDiagnosticsLog == null)
                mDiagnosticsLog = mLogging.OpenDiagnosticLog(this);

            return mDiagnosticsLog;
        }
        #endregion

        #region internal subsystem handling methods
        private async Task InitializeAsync(CancellationToken cancel)
        {
            // The context is captured before any await so that the hardware opens against the
            // caller's context rather than a continuation thread.
            var callingContext = SynchronizationContext.Current ?? new SynchronizationContext();
            IInstanceAccess instrumentAccess = mAccessHandler.GetAccessObject();

            try
            {
                // Waits until no other user holds the instrument; the access is released in the
                // finally block.
                await instrumentAccess.RequestAccessAsync(cancel);
                Status = HoloMonitorStatus.Opening;
                await Task.Run(() => mHardware.Open(cancel, callingContext));
                cancel.ThrowIfCancellationRequested();
                // If Open did not leave the hardware open, the method returns early and the
                // finally block turns the Opening status into Error.
                if (!mHardware.IsOpen)
                    return;

                // These values depend on the hardware that was found on opening, so bound views
                // are told to re-read them.
                NotifyPropertyChanged(nameof(HasMotorizedStage));
                NotifyPropertyChanged(nameof(HasFluorescenceModule));
                NotifyPropertyChanged(nameof(SerialNumber));
                Status = HoloMonitorStatus.Initializing;
                await mHardware.InitializeAsync(cancel);
                if (!mHardware.IsInitialized)
                    return;

                mHardware.Camera.AutoExposure = true;

                Status = HoloMonitorStatus.Ready;
            }

            catch (Exception e)
            {
                Dbg("InitHardwareAsync: " + e.Message);
            }
            finally
            {
                instrumentAccess.Dispose();
                // A cancelled initialization closes the hardware synchronously here, so that it is
                // not left half open.
                if (cancel.IsCancellationRequested && mHardware.IsOpen)
                    mHardware.Close();
                // Any exit that stopped midway becomes Error. For example, an exception thrown by
                // Open leaves Opening, which becomes Error. A status already moved to Ready,
                // Offline or Error by a hardware event is kept.
                if (Status == HoloMonitorStatus.Opening || Status == HoloMonitorStatus.Initializing)
                    Status = HoloMonitorStatus.Error;
                mInitTask = null;
            }
        }

        private async Task CloseAsync()
        {
            if (Status == HoloMonitorStatus.Offline)
                return;

            IInstanceAccess instrumentAccess = mAccessHandler.GetAccessObject();

            try
            {
                // First cancel initialization if we are currently in that process (potentially could collide with us doing a close)

                if (mInitTask != null) {
                    // The initialization must finish before access is requested, because the task
                    // holds an access object until its own finally block runs. Its errors are
                    // ignored here.
                    mInitCancellation.Cancel();
                    try { await mInitTask; } catch { }
                }

                // Access needs to be asynchronous because the instance access we could be waiting for might be the same one

                await instrumentAccess.RequestAccessAsync(new CancellationToken());

                if (mHardware.IsOpen)
                {
                    Dbg("Closing");
                    try
                    {
                        // A failing close is logged only; the method still goes on to mark the
                        // instrument Offline and tear down its resources.
                        await mHardware.CloseAsync();
                    }
                    catch (Exception e)
                    {
                        Dbg("CloseHardwareAsync: " + e.Message);
                    }
                }

                // Set before the channels are disposed, so that the guard in ThrowOnErrorOrOffline
                // rejects new channel requests from then on.
                Status = HoloMonitorStatus.Offline;

                if (mHolographicChannel != null)
                {
                    mHolographicChannel.Dispose();
                    mHolographicChannel = null;
                }

                if (mFLSChannel != null)
                {
                    mFLSChannel.Dispose();
                    mFLSChannel = null;
                }

                if (mHardwareEventsSubscription != null)
                {
                    // Once disposed, later hardware events no longer reach HandleHardwareEvent
                    // until ApplySettingsAsync subscribes again.
                    mHardwareEventsSubscription.Dispose();
                    mHardwareEventsSubscription = null;
                }

                if (mDiagnosticsLog != null)
                {
                    mLogging.CloseLog(mDiagnosticsLog);
                    mDiagnosticsLog = null;
                }
            }
            catch (Exception e)
            {
                Dbg("CloseHardwareAsync: " + e.Message);
            }
            finally
            {
                // Releases access and clears mCloseTask, so the next TakeOfflineAsync starts a new
                // close.
                instrumentAccess?.Dispose();
                mCloseTask = null;
            }
        }
        #endregion

        #region Private event callbacks
        private void HandleHardwareEvent(IHardwareEvent e)
        {
            // The numeric event code is read as an M4EventCodes value; codes not listed below are
            // only logged.
            M4EventCodes code = (M4EventCodes)e.Code;

            Dbg("HWEVENT: " + code.ToString() + (String.IsNullOrEmpty(e.Message) ? "" : " (" + e.Message + ")"));

            switch (code)
            {
                // DriverClosed and DriverPrimed change Status directly and leave ErrorSummary
                // untouched.
                case M4EventCodes.DriverClosed: Status = HoloMonitorStatus.Offline; break;
                case M4EventCodes.DriverPrimed: Status = HoloMonitorStatus.Ready; break;

                // Every DriverClosedBy code goes through SetError; several codes share the same
                // message.
                case M4EventCodes.DriverClosedBySystem: SetError("Instrument disconnected."); break;

                case M4EventCodes.DriverClosedByError: SetError("Initialization error"); break;
                case M4EventCodes.DriverClosedByCameraError: SetError("Camera driver is missing or incorrect."); break;
                case M4EventCodes.DriverClosedByFailedToConnectCamera: SetError("Connection to camera failed."); break;
                case M4EventCodes.DriverClosedByFailedToConnectOldCamera: SetError("Connection to camera failed."); break;
                case M4EventCodes.DriverClosedByCameraLost: SetError("Lost connection to camera."); break;
                case M4EventCodes.DriverClosedByFailedCommunicationsWithCamera: SetError("Camera communication error."); break;

                case M4EventCodes.DriverClosedByFailedConnectionToPiezoStage: SetError("Communication timeout with stage."); break;
                case M4EventCodes.DriverClosedByFailedToConnectCompactStage: SetError("Connection to stage failed."); break;
                case M4EventCodes.DriverClosedByFailedToConnectKL05Stage: SetError("Connection to stage failed."); break;
                case M4EventCodes.DriverClosedByStageError: SetError("Error during stage homing."); break;
                case M4EventCodes.DriverClosedByStageHomeTimeout : SetError("Timeout during stage homing."); break;
                case M4EventCodes.DriverClosedByStageLost: SetError("Lost connection to stage."); break;
                case M4EventCodes.DriverClosedByStageMoveError: SetError("Stage movement error."); break;
                case M4EventCodes.DriverClosedByStageMoveTimeout: SetError("Stage movement timeout."); break;

                case M4EventCodes.DriverClosedByStorageLost: SetError("Lost connection to storage device."); break;
                case M4EventCodes.DriverClosedByFailedConnectionToStorage: SetError("Storage device not found."); break;

                case M4EventCodes.DriverClosedByFailedToConnectFlsCamera: SetError("Connection to fluorescence camera failed."); break;
                case M4EventCodes.DriverClosedByLossOfFlsCamera: SetError("Fluorescence camera communication error."); break;
                case M4EventCodes.DriverClosedByLossOfFlsCameraDuringAcquisition: SetError("Lost connection to fluorescence camera."); break;
            }

        }
        #endregion

        #region Tools
        /// <summary>
        /// Example: an error event arriving after a close has set Offline updates ErrorSummary but
        /// leaves Status at Offline. From any other status it moves to Error.
        /// </summary>
        private void SetError(string message)
        {
            ErrorSummary = message;
            if (this.Status != HoloMonitorStatus.Offline)
                Status = HoloMonitorStatus.Error;
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String name = null)
        {
            // Object.Equals makes null-to-null or an equal value a no-op that returns false;
            // Status and ErrorSummary rely on this to log only real changes.
            if (Object.Equals(storage, value)) return false;

            storage = value;
            NotifyPropertyChanged(name);
            return true;
        }

        private void Dbg(string s)
        {
            // Example: IsEmulation true with a null serial number concatenates to "Emulation ",
            // and TrimEnd reduces it to "Emulation".
            String caption = (IsEmulation ? "Emulation " : "") + SerialNumber;

            // Goes to the console, not to the diagnostics log.
            Console.WriteLine("HoloMonitorM4[" + caption.TrimEnd(' ') + "]: " + s);
        }

        private void ThrowOnErrorOrOffline()
        {
            // Opening, Initializing, Ready and any other status pass; only Error and Offline
            // throw.
            if (Status == HoloMonitorStatus.Error || Status == HoloMonitorStatus.Offline)
                throw new ApplicationException("Instrument is offline or has error");
        }

        #endregion

        /// <summary>
        /// Fixes the product code to HoloMonitorM4. The new Dispose hides the base one and calls
        /// PerformDispose; the owner holds this type in its field, so its Dispose calls reach this
        /// method.
        /// </summary>
        private class HolographicChannelInternal : Feed.HolographicImagingChannel, IDisposable
        {
            public HolographicChannelInternal(RENRIVAN.HAL.ICamera camera, Reconstruction.IReconstructionFactory reconstruction)
                : base(camera, RENRIVAN.Common.ProductCodes.HoloMonitorM4, reconstruction)
            { }

            public new void Dispose()
            {
                PerformDispose();
            }
        }

        private class FluorescenceImagingChannelInternal : Feed.FluorescenceImagingChannel, IDisposable
        {
            public FluorescenceImagingChannelInternal(IM4FlsModule flsModule)
                : base(flsModule)
            { }

            /// <summary>
            /// Same hiding Dispose as the holographic channel, reached through the typed field
            /// mFLSChannel.
            /// </summary>
            public new void Dispose()
            {
                PerformDispose();
            }
        }
    }
}

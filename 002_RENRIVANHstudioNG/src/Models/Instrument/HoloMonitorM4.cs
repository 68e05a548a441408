/*
 * Wraps an M4 hardware object as an observable instrument whose Status moves through Opening,
 * Initializing, Ready, Error and Offline. Construction subscribes to hardware events on the
 * creating thread's SynchronizationContext and at once starts an asynchronous open-and-initialize
 * sequence. TakeOfflineAsync later cancels that sequence if it is still running, closes the
 * hardware and releases the cached imaging channels, event subscription and diagnostics log. Both
 * sequences request the single-user access object before touching the hardware. Hardware events
 * become ErrorSummary text, and the accessors that hand out camera, stage, channels, calibrator or
 * log throw while Status is Error or Offline.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.Common.Log;
using RENRIVAN.HstudioNG.Utilities;
using System.Runtime.CompilerServices;
using RENRIVAN.HstudioNG.Models.Instrument.Imaging;
using RENRIVAN.HstudioNG.Models.Reconstruction;

namespace RENRIVAN.HstudioNG.Models.Instrument
{
    public class HoloMonitorM4 : IHoloMonitorM4, IInstanceAccessManaged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string ProductName => "HoloMonitor® M4";
        public string SerialNumber => mHardware.SerialNumber;

        public IInstrumentHardware Hardware => HardwareM4;
        public IHardwareM4 HardwareM4 => mHardware;

        /// <summary>
        /// The setter is private, and every real change raises PropertyChanged through SetProperty
        /// and is logged; Dispose writes mStatus directly, so going offline there raises no
        /// notification.
        /// </summary>
        public HoloMonitorStatus Status
        {
            get => mStatus;
            private set
            {
                if ( SetProperty(ref mStatus, value) )
                {
                    Dbg("Status: " + mStatus);
                }
            }
        }

        /// <summary>
        /// True for any non-null, non-empty summary; there is no separate error flag.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(mErrorSummary);
        public string ErrorSummary
        {
            get => mErrorSummary;
            // A change also raises HasError, because HasError is computed from this text and would
            // otherwise never notify.
            set
            {
                if ( SetProperty(ref mErrorSummary, value) )
                {
                    NotifyPropertyChanged(nameof(HasError));
                    Dbg("ErrorSummary: " + mErrorSummary);
                }
            }
        }

        public bool HasMotorizedStage => mHardware.Stage != null;

        /// <summary>
        /// Starts true from the constructor; the setter throws in Error or Offline before anything
        /// is stored.
        /// </summary>
        public bool NeedCalibrationFlag
        {
            get => mNeedCalibrationFlag;
            set
            {
                ThrowOnErrorOrOffline();
                SetProperty(ref mNeedCalibrationFlag, value);
            }
        }

        public bool IsEmulation => mHardware.IsEmulation;
        public bool EmulationObjectPresent
        {
            get => mHardware.EmulationObjectPresent;
            // There is no local storage here, so the notification is raised by hand instead of
            // through SetProperty.
            set
            {
                ThrowOnErrorOrOffline();
                mHardware.EmulationObjectPresent = value;
                NotifyPropertyChanged(nameof(EmulationObjectPresent));
            }
        }
        
        public bool HasFluorescenceModule => mHardware.FlsModule != null;
        /// <summary>
        /// Reads FlsModule directly, so it needs a fluorescence module; check HasFluorescenceModule
        /// first, as a null module makes this throw.
        /// </summary>
        public bool HasMultipleFluorescenceChannels => mHardware.FlsModule.HasMultipleChannels;

        public HoloMonitorM4(IHardwareM4 hardware, IInstrumentLogs logs, IReconstructionFactory reconstruction)
        {
            mHardware = hardware;
            mLogging = logs;
            mReconstructionFactory = reconstruction;
            mNeedCalibrationFlag = true;
            // Falls back to a default context when constructed off a UI thread, so hardware events
            // are then delivered on the thread pool.
            var subscrThread = SynchronizationContext.Current ?? new SynchronizationContext();
            mEventsContext = subscrThread;
            mHardwareEventsSubscription = mHardware.HardwareEvents.ObserveOn(subscrThread).Subscribe(HandleHardwareEvent);
            // The access handler must exist before InitializeAsync starts, since that method asks
            // it for an access object before its first await.
            mAccessHandler = new SingleUserAccessHandler();
            mInitTask = InitializeAsync(mInitCancellation.Token);
        }

        /// <summary>
        /// Runs the same teardown as Dispose when the object is collected without being disposed.
        /// </summary>
        ~HoloMonitorM4()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Cancels any running initialization first, then blocks new access, closes the
            // hardware synchronously and releases the cached resources.
            mInitCancellation.Cancel();
            mStatus = HoloMonitorStatus.Offline;

            mAccessHandler.Shutdown(); // Don't allow applications to access the instrument when shutting down
            if( mHardware.IsOpen ) { mHardware.Close(); }

            if ( mHolographicChannel != null ) { mHolographicChannel.Dispose(); mHolographicChannel = null; }
            if ( mFLSChannel != null ) { mFLSChannel.Dispose(); mFLSChannel = null; }
            if ( mHardwareEventsSubscription != null ) { mHardwareEventsSubscription.Dispose(); mHardwareEventsSubscription = null; }
            if ( mDiagnosticsLog != null ) { mLogging.CloseLog(mDiagnosticsLog); mDiagnosticsLog = null; }
        }

        public async Task TakeOfflineAsync()
        {
            if ( Status != HoloMonitorStatus.Offline )
            {
                // Concurrent callers share the one in-flight close; CloseAsync clears mCloseTask
                // in its finally block, so a later call can start a new close.
                if ( mCloseTask == null ) { mCloseTask = CloseAsync(); }
                await mCloseTask;
            }
        }

        #region IInstanceAccessManaged interface

        public IInstanceAccess GetAccessObject()
        {
            return mAccessHandler.GetAccessObject();
        }

        #endregion
        
        #region HoloMonitor specific functionality

        public ICamera GetCamera()
        {
            ThrowOnErrorOrOffline();
            return mHardware.Camera;
        }

        public IStage GetStage()
        {
            ThrowOnErrorOrOffline();
            return mHardware.Stage;
        }

        public HolographicImagingChannel GetHolographicChannel()
        {
            ThrowOnErrorOrOffline();
            // Created once and cached until close or dispose; returns null when the hardware has
            // no camera.
            if ( mHardware.Camera != null && mHolographicChannel == null )
            {
                mHolographicChannel = new HolographicChannelInternal(mHardware.Camera, mReconstructionFactory);
            }
            return mHolographicChannel;
        }

        /// <summary>
        /// Reconfigures the hardware of the given instrument. If it was open it is closed, the
        /// settings are applied, it is reopened with the context it was opened with, and it is
        /// reinitialized only if it was initialized before. Returns false when reopening or
        /// reinitializing fails and throws OperationCanceledException on cancellation.
        /// </summary>
        public async Task<bool> ApplySettingsAsync(HoloMonitorM4 m4, M4Settings settings, System.Threading.CancellationToken cancel)
        {
            // Status will remain 'offline' while closed, but will reflect current status if applying settings while open

            M4 hardware = m4.HardwareM4 as M4;
            bool wasOpen = hardware.IsOpen;
            bool wasInitialized = hardware.IsInitialized;
            var context = hardware.OpenContext;

            // CloseAsync also drops the event subscription and cached channels, which is why the
            // subscription is recreated below.
            if (wasOpen) { await m4.CloseAsync(); }

            cancel.ThrowIfCancellationRequested();

            hardware.ChangeSettings(settings);

            if (wasOpen)
            {
                if (m4.mHardwareEventsSubscription == null)
                {
                    // Reuses the stored events context so events arrive on the same context as
                    // before the close.
                    m4.mHardwareEventsSubscription = m4.mHardware.HardwareEvents.ObserveOn(m4.mEventsContext).Subscribe(m4.HandleHardwareEvent);
                }
                if (!await Task.Run(() => hardware.Open(cancel, context))) { return false; }
                // Cancellation after a successful reopen leaves Status at Error before the
                // exception is thrown.
                if (cancel.IsCancellationRequested) { Status = HoloMonitorStatus.Error; }
                cancel.ThrowIfCancellationRequested();

                if (wasInitialized)
                {
                    Status = HoloMonitorStatus.Initializing;
                    try
                    {
                        await hardware.InitializeAsync(cancel);
                        if (hardware.IsInitialized == false) { return false; }
                        cancel.ThrowIfCancellationRequested();

                        if (mHardware.IsOpen == false) { return false; }
                        mHardware.Camera.AutoExposure = true;
                        Status = HoloMonitorStatus.Ready;
                    }
                    finally
                    {
                        // Any early return or exception while Initializing, for example a false
                        // IsInitialized, turns Status into Error instead of leaving it stuck.
                        if (Status == HoloMonitorStatus.Initializing) { Status = HoloMonitorStatus.Error; }
                    }
                }
            }

            return true;
        }

        public FluorescenceImagingChannel GetFluorescenceChannel()
        {
            ThrowOnErrorOrOffline();
            if ( mHardware.FlsModule != null && mFLSChannel == null )
            {
                mFLSChannel = new FluorescenceImagingChannelInternal(mHardware.FlsModule);
            }
            return mFLSChannel;
        }

        public M4Calibrator GetCalibrator()
        {
            ThrowOnErrorOrOffline();
            // A new calibrator is made on every call; nothing is cached.
            return new M4Calibrator(this);
        }

        public ILogWriter GetDiagnosticsLog()
        {
            ThrowOnErrorOrOffline();
            // Opened once and reused; CloseAsync and Dispose close it and clear the field.
            if (mDiagnosticsLog == null)
            { mDiagnosticsLog = mLogging.OpenDiagnosticLog(this); }
            return mDiagnosticsLog;
        }

        #endregion

        #region Private members

        /// <summary>
        /// Holds the access object from the first request until the finally block, so CloseAsync,
        /// which requests its own access, runs its close only after this sequence has released it.
        /// </summary>
        private async Task InitializeAsync(System.Threading.CancellationToken cancel)
        {
            var callingContext = SynchronizationContext.Current ?? new SynchronizationContext();

            IInstanceAccess instrumentAccess = mAccessHandler.GetAccessObject();
            try
            {
                await instrumentAccess.RequestAccessAsync(cancel);

                Status = HoloMonitorStatus.Opening;

                // Open runs on the thread pool and gets the caller's context to use.
                await Task.Run(() => mHardware.Open(cancel, callingContext));

                cancel.ThrowIfCancellationRequested();
                // A failed open returns silently; the finally block then turns Status Opening into
                // Error.
                if (!mHardware.IsOpen) { return; }

                // These values come from the opened hardware, so bindings are refreshed only now.
                NotifyPropertyChanged(nameof(HasMotorizedStage));
                NotifyPropertyChanged(nameof(HasFluorescenceModule));
                NotifyPropertyChanged(nameof(SerialNumber));

                Status = HoloMonitorStatus.Initializing;
                await mHardware.InitializeAsync(cancel);
                if (!mHardware.IsInitialized) { return; }

                mHardware.Camera.AutoExposure = true;

                Status = HoloMonitorStatus.Ready;
            }
            catch (Exception e)
            {
                // Exceptions, including cancellation, are only logged; the finally block sets the
                // resulting status.
                Dbg("InitHardwareAsync: " + e.Message);
            }
            finally
            {
                instrumentAccess.Dispose();
                // Cancellation after the hardware opened closes it again so it is not left
                // half-initialized.
                if (cancel.IsCancellationRequested && mHardware.IsOpen) { mHardware.Close(); }
                // Example: if InitializeAsync on the hardware throws, Status is still Initializing
                // here and becomes Error; Ready is left unchanged.
                if ( Status == HoloMonitorStatus.Opening || Status == HoloMonitorStatus.Initializing) { Status = HoloMonitorStatus.Error; }
                // CloseAsync reads this to decide whether there is a running initialization to
                // cancel and wait for.
                mInitTask = null;
            }
        }

        /// <summary>
        /// Does nothing when already Offline. Otherwise it stops initialization, takes access,
        /// closes the hardware and releases per-session resources; any exception is logged and
        /// swallowed.
        /// </summary>
        private async Task CloseAsync()
        {
            if (Status == HoloMonitorStatus.Offline) { return; }

            IInstanceAccess instrumentAccess = mAccessHandler.GetAccessObject();
            try
            {
                if (mInitTask != null)
                {
                    mInitCancellation.Cancel();
                    // Errors from the cancelled initialization are ignored; only its completion
                    // matters here.
                    try { await mInitTask; }
                    catch { }
                }

                // Requested without a cancellation token, so closing waits as long as access is
                // held elsewhere.
                await instrumentAccess.RequestAccessAsync(default(System.Threading.CancellationToken));

                if (mHardware.IsOpen)
                {
                    Dbg("Closing");
                    try { await mHardware.CloseAsync(); }
                    catch (Exception ce)
                    {
                        Dbg("CloseHardwareAsync: " + ce.Message);
                    }
                }

                // Set even when the hardware close threw, since that error is only logged.
                Status = HoloMonitorStatus.Offline;

                if ( mHolographicChannel != null ) { mHolographicChannel.Dispose(); mHolographicChannel = null; }
                if ( mFLSChannel != null ) { mFLSChannel.Dispose(); mFLSChannel = null; }
                // After this, hardware events no longer reach HandleHardwareEvent until
                // ApplySettingsAsync subscribes again.
                if ( mHardwareEventsSubscription != null ) { mHardwareEventsSubscription.Dispose(); mHardwareEventsSubscription = null; }
                if ( mDiagnosticsLog != null ) { mLogging.CloseLog(mDiagnosticsLog); mDiagnosticsLog = null; }
            }
            catch (Exception e)
            {
                Dbg("CloseHardwareAsync: " + e.Message);
            }
            finally
            {
                instrumentAccess?.Dispose();
                // Lets TakeOfflineAsync start a fresh close next time.
                mCloseTask = null;
            }
        }

        /// <summary>
        /// Maps hardware event codes to user-facing ErrorSummary text; several codes share one
        /// message, and every event is logged with its optional message.
        /// </summary>
        private void HandleHardwareEvent(IHardwareEvent e)
        {
            var eventCode = (M4EventCodes)e.Code;
            Dbg("HWEVENT: " + eventCode + (!string.IsNullOrEmpty(e.Message)?" ("+e.Message+")":""));
            switch (eventCode)
            {
                // Codes not listed below are only logged and change no state.
                default:
                    break;
                case M4EventCodes.HardwareOffline:
                    SetError("Instrument disconnected.");
                    break;
                case M4EventCodes.OfflineDueToInitError:
                    SetError("Initialization error");
                    break;
                case M4EventCodes.CameraInitError:
                    SetError("Camera driver is missing or incorrect.");
                    break;
                case M4EventCodes.CameraNotFound:
                case M4EventCodes.CameraInitTimeout:
                    SetError("Connection to camera failed.");
                    break;
                case M4EventCodes.CameraDisconnected:
                    SetError("Lost connection to camera.");
                    break;
                case M4EventCodes.CameraCommunicationError:
                    SetError("Camera communication error.");
                    break;
                case M4EventCodes.StageCommunicationError:
                    SetError("Communication timeout with stage.");
                    break;
                case M4EventCodes.StageNotFound:
                case M4EventCodes.StageInitError:
                    SetError("Connection to stage failed.");
                    break;
                case M4EventCodes.StageHomingError:
                    SetError("Error during stage homing.");
                    break;
                case M4EventCodes.StageHomingTimeout:
                    SetError("Timeout during stage homing.");
                    break;
                case M4EventCodes.StageDisconnected:
                    SetError("Lost connection to stage.");
                    break;
                case M4EventCodes.StageMovementError:
                    SetError("Stage movement error.");
                    break;
                case M4EventCodes.StageMovementTimeout:
                    SetError("Stage movement timeout.");
                    break;
                case M4EventCodes.StorageDisconnected:
                    SetError("Lost connection to storage device.");
                    break;
                case M4EventCodes.StorageFolderNoAccess:
                    SetError("Storage device not found.");
                    break;
                case M4EventCodes.FluorescenceCameraNotFound:
                    SetError("Connection to fluorescence camera failed.");
                    break;
                case M4EventCodes.FluorescenceCameraCommunicationError:
                    SetError("Fluorescence camera communication error.");
                    break;
                case M4EventCodes.FluorescenceCameraDisconnected:
                    SetError("Lost connection to fluorescence camera.");
                    break;
            }
        }

        /// <summary>
        /// Records the message and moves to Error, except while Offline.
        /// </summary>
        private void SetError(string message)
        {
            ErrorSummary = message;
            // Keeps Offline as is so an error reported during or after a close does not bring the
            // instrument back to a non-offline state.
            if (Status != HoloMonitorStatus.Offline)
            {
                Status = HoloMonitorStatus.Error;
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Compares with object.Equals and returns true only when the value changed, so callers can
        /// chain extra notifications or logging on a real change; the name defaults to the calling
        /// property.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string name = null)
        {
            if (Equals(storage, value)) { return false; }
            storage = value;
            NotifyPropertyChanged(name);
            return true;
        }

        private void Dbg(string s)
        {
            // Example: for an emulated instrument with a null serial number the prefix is
            // "Emulation ", trimmed to "HoloMonitorM4[Emulation]: ".
            string sufix = (IsEmulation ? "Emulation ":"") + SerialNumber;
            Console.WriteLine("HoloMonitorM4["+sufix.TrimEnd(' ')+"]: " + s);
        }

        /// <summary>
        /// Opening, Initializing and Ready pass; only Error and Offline throw.
        /// </summary>
        private void ThrowOnErrorOrOffline()
        {
            if ( Status == HoloMonitorStatus.Error || Status == HoloMonitorStatus.Offline )
            {
                throw new ApplicationException("Instrument is offline or has error");
            }
        }

        /// <summary>
        /// Nested so only this class can dispose its channels, forwarding to the base type's
        /// PerformDispose.
        /// </summary>
        private class HolographicChannelInternal : HolographicImagingChannel, IDisposable
        {
            public HolographicChannelInternal(ICamera camera, IReconstructionFactory reconstruction) : base(camera, ProductCodes.HoloMonitorM4, reconstruction) { }
            public void Dispose() { PerformDispose(); }
        }

        /// <summary>
        /// Same pattern as the holographic channel, around the fluorescence module.
        /// </summary>
        private class FluorescenceImagingChannelInternal : FluorescenceImagingChannel, IDisposable
        {
            public FluorescenceImagingChannelInternal(IM4FlsModule flsModule) : base(flsModule) {}
            public void Dispose() { PerformDispose(); }
        }

        private readonly IHardwareM4 mHardware;
        private System.IDisposable mHardwareEventsSubscription;
        /// <summary>
        /// Kept so ApplySettingsAsync can resubscribe on the same context after a close.
        /// </summary>
        private SynchronizationContext mEventsContext;

        /// <summary>
        /// Each task clears itself in its own finally block; null means no such operation is
        /// running.
        /// </summary>
        private Task mInitTask, mCloseTask;
        /// <summary>
        /// Shared by initialization, CloseAsync and Dispose; cancelling it stops a running
        /// initialization.
        /// </summary>
        private System.Threading.CancellationTokenSource mInitCancellation = new System.Threading.CancellationTokenSource();

        private HolographicChannelInternal mHolographicChannel;

        private FluorescenceImagingChannelInternal mFLSChannel;

        private IInstrumentLogs mLogging;
        private IReconstructionFactory mReconstructionFactory;
        private ILogWriter mDiagnosticsLog;

        private SingleUserAccessHandler mAccessHandler;

        private HoloMonitorStatus mStatus;
        private string mErrorSummary;

        private bool mNeedCalibrationFlag;
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.ComponentModel;
using System.Threading;


namespace RENRIVAN.HAL
{
    /// <summary>
    /// Generalized lookups observer pattern base interface.
    /// </summary>
    public interface IHardwareLookup<T> where T : class
    {
        /// <summary>
        /// Async task to run the lookup database.
        /// Needs to be running in order for the console observers / LookupConnections
        /// to get values - in some background thread.
        /// </summary>
        Task Run(CancellationToken cancel);

        /// <summary>
        /// Subscription of a observer for item(s) added to the lookup database.
        /// If already opened objects are connected - a observable isn't able to deliver old
        /// objects to new observer subscriptions.
        /// </summary>
        IObservable<T> Connections { get; }

        /// <summary>
        /// Subscription of a observer for item(s) removed from the lookup subscription.
        /// </summary>
        IObservable<T> Disconnections { get; }
    }

    /// <summary>
    /// Hardware open/close semantics, PropertyChanged notification
    /// </summary>
    public interface IHardwareOpenClose : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the open/close status of the hardware.
        /// If open is successful, open is true.
        /// If open isn't called, or open fails, open returns false.
        /// A river open/close can be called multiple times in case of failure, and IsOpen won't change.
        /// Open event delegate is called on success.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Opens the hardware object.
        /// This reads all properities instantly, and do not require calling Initialized before hand
        /// Guaranteed not to throw an exception, just check return value.
        /// </summary>
        bool Open(CancellationToken cancel, SynchronizationContext eventsContext = null);

        /// <summary>
        /// Closes the hardware object.
        /// Closes all handles, and release all acquired system resources.
        /// Guaranteed not to throw an exception, just check return value.
        /// If Close is called after open(), open() must be called before any hardware function
        /// can be called once again.
        /// </summary>
        void Close();
    }

    /// <summary>
    /// Hardware initialize semantics, PropertyChanged notification
    /// </summary>
    public interface IHardwareAsyncInitialize : INotifyPropertyChanged
    {
        /// <summary>
        /// Information on whether initialize has completed
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Initialization does not read all properties at that point, but marks the various device
        /// properties as unitialized (this is to support that some hardware properties are not 
        /// available in uninitialized states)
        /// This leaves all properties that needs to be read after initialize is called in Unknown state,
        /// and all methods throw until object has been initialized.
        /// </summary>
        Task InitializeAsync(CancellationToken cancel);
    }

    /// <summary>
    /// Hardware async close 
    /// </summary>
    public interface IHardwareAsyncClose
    {
        /// <summary>
        /// Performs any extra block still required before closing a hardware (times/waits for block to complete before closing)
        /// Guaranteed not to throw an exception
        /// </summary>
        Task CloseAsync();
    }

    /// <summary>
    /// Hardware event semantics and PropertyChanged notification
    /// </summary>
    public interface IHardwareEvent
    {
        /// <summary>
        /// The hardware delivering the event
        /// </summary>
        IHardwareComponent Hardware { get; }

        /// <summary>
        /// Timestamp of event
        /// </summary>
        DateTime Time { get; }

        /// <summary>
        /// Info/Warning/Error code
        /// </summary>
        int Code { get; }

        /// <summary>
        /// Any information code 
        /// </summary>
        string Message { get; }
    }

    /// <summary>
    /// Sends hardware related error / warning events.
    /// </summary>
    public interface IHardwareEventsSource : INotifyPropertyChanged
    {
        /// <summary>
        /// Subscription interface
        /// </summary>
        IObservable<IHardwareEvent> HardwareEvents { get; }
    }

    /// <summary>
    /// General hardware information
    /// </summary>
    public interface IHardwareComponent : INotifyPropertyChanged
    {
        /// <summary>
        /// Model
        /// </summary>
        string ModelName { get; }

        /// <summary>
        /// Serial number that uniqely identifies the hardware
        /// </summary>
        string SerialNumber { get; }
    }

    /// <summary>
    /// Represents an instrument's hardware.
    /// </summary>
    public interface IInstrumentHardware : IHardwareOpenClose, IHardwareAsyncInitialize, IHardwareAsyncClose, IHardwareEventsSource, IHardwareComponent
    {
        /// <summary>
        /// Returns true if instrument is emulated, false if instrument represents real hardware.
        /// </summary>
        bool IsEmulation { get; }
    }

    /// <summary>
    /// Semantics and PropertyChanged notification for stages.
    /// </summary>
    public interface IStage : IHardwareComponent
    {
        StagePosition Range { get; }
        
        StagePosition CurrentPosition { get; }

        StagePosition TargetPosition { get; set; }

        StagePosition RemovalPosition { get; }

        bool InPosition { get; }

        /// <summary>
        /// Target position to go to
        /// </summary>
        Task GotoAsync(StagePosition destination, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Target position to go to.
        /// Position to go to via other positions.
        /// </summary>
        Task GotoAsync(StagePosition destination, IEnumerable<StagePosition> via, CancellationToken cancel = default(CancellationToken));


        /// <summary>
        /// Stops the stage
        /// </summary>
        Task StopAsync();

        /// <summary>
        /// Clears the current position to zero
        /// </summary>
        Task DoHomingAsync(CancellationToken cancel);

        /// <summary>
        /// Moves to remove well position.
        /// </summary>
        Task MoveToRemovalAsync(CancellationToken cancel);

        /// <summary>
        /// Compares two position and determine equality, when snapped to the resolution of the stage
        /// </summary>
        bool PositionsEqualWithinTolerance(StagePosition p1, StagePosition p2, bool compareZ = true);

        /// <summary>
        /// Estimate only; says nothing about whether the move can be done.
        /// </summary>
        TimeSpan EstimateTravelTime(StagePosition start, StagePosition finish);

        /// <summary>
        /// Check if FTDI communications are in a status that is ok for M4 operations.
        /// </summary>
        /// <returns> M4 DeviceStatus: DeviceStatus.FT_OK is NG, else CORE</returns>
        uint GetFTDIComunicationStatus();
    }

    /// <summary>
    /// Semantics for camera Exposure
    /// </summary>
    public interface ICamera : IHardwareComponent
    {
        /// <summary>
        /// Horizontal resolution
        /// </summary>
        int ImageWidth { get; }

        /// <summary>
        /// Vertical resolution
        /// </summary>
        int ImageHeight { get; }

        /// <summary>
        /// Native pixeldepth without subsampling, binning, software gain etc.
        /// </summary>
        PixelFormat PixelFormat { get; }

        /// <summary>
        /// Returns the sensor pixel size in um - typcially 5.6-6um.
        /// </summary>
        float PixelSizeUm { get; }

        float MinimumExposureTimeMs { get; }

        float MaximumExposureTimeMs { get; }

        float ExposureTimeMs { get; set; }

        bool AutoExposure { get; set; }

        float MinimumGainFactor { get; }

        float MaximumGainFactor { get; }

        float GainFactor { get; set; }

        bool AutoGain { get; set; }

        bool MirrorRightLeft { get; set; }

        int RequiredBufferSizeBytes { get; }

        /// <summary>
        /// Synchronously "shoot" the current image into buffer, and return false on any error.
        /// Will block until image has been delivered, and return success.
        /// Is guaranteed to not throw any exceptions.
        /// </summary>
        bool TakeSnapshot(IntPtr buffer, bool waitForExposure = false);
    }
}

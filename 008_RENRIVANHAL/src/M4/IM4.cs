using System;
using System.Windows.Media;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using System.Windows;


namespace RENRIVAN.HAL.M4
{
    /// <summary>
    /// Codes for M4 hardware events; the numbers follow declaration order, so adding entries in the
    /// middle shifts later codes.
    /// </summary>
    public enum M4EventCodes
    {
        None,
        Opened,
        Initialized,
        Disconnected,
        ForceDisconnected,
        Closed,
        InitializeError,

        // Camera related
        IncorrectOrMissingIDSCameraDriver,
        CameraDeviceNotFound,
        CameraConnectFailed,
        CameraCommunicationFailed,
        CameraLostDevice,

        // Stage related
        StageDeviceNotFound,
        StageSettingsMissing,
        FluorescenceSettingsMissing,
        StageConnectFailed,
        StageLostDevice,
        StageCommTimeout,
        StageHomingTimeout,
        StageHomingError,
        StageMoveTimeout,
        StageMoveError,

        // Storage device related
        StorageNotFound,
        StorageLostDevice,

        // TC
        HumidityHigh,
        HumidityLow,        

        // FLS related
        FlsModuleNotFound,
        FlsCameraDeviceNotFound,
        FlsCameraConnectFailed,
        FlsCameraCommunicationFailed,
        FlsCameraLostDevice,        

        // The names the instrument monitors of 002 (first set) and 005 (second set) switch on.
        HardwareOffline = Disconnected,
        OfflineDueToInitError = InitializeError,
        CameraInitError = IncorrectOrMissingIDSCameraDriver,
        CameraNotFound = CameraDeviceNotFound,
        CameraInitTimeout = CameraConnectFailed,
        CameraDisconnected = CameraLostDevice,
        CameraCommunicationError = CameraCommunicationFailed,
        StageCommunicationError = StageCommTimeout,
        StageNotFound = StageDeviceNotFound,
        StageInitError = StageConnectFailed,
        StageDisconnected = StageLostDevice,
        StageMovementError = StageMoveError,
        StageMovementTimeout = StageMoveTimeout,
        StorageDisconnected = StorageLostDevice,
        StorageFolderNoAccess = StorageNotFound,
        FluorescenceCameraNotFound = FlsCameraConnectFailed,
        FluorescenceCameraCommunicationError = FlsCameraCommunicationFailed,
        FluorescenceCameraDisconnected = FlsCameraLostDevice,

        DriverClosed = Closed,
        DriverPrimed = Initialized,
        DriverClosedBySystem = Disconnected,
        DriverClosedByError = InitializeError,
        DriverClosedByCameraError = IncorrectOrMissingIDSCameraDriver,
        DriverClosedByFailedToConnectCamera = CameraConnectFailed,
        DriverClosedByFailedToConnectOldCamera = CameraDeviceNotFound,
        DriverClosedByCameraLost = CameraLostDevice,
        DriverClosedByFailedCommunicationsWithCamera = CameraCommunicationFailed,
        DriverClosedByFailedConnectionToPiezoStage = StageCommTimeout,
        DriverClosedByFailedToConnectCompactStage = StageConnectFailed,
        DriverClosedByFailedToConnectKL05Stage = StageDeviceNotFound,
        DriverClosedByStageError = StageHomingError,
        DriverClosedByStageHomeTimeout = StageHomingTimeout,
        DriverClosedByStageLost = StageLostDevice,
        DriverClosedByStageMoveError = StageMoveError,
        DriverClosedByStageMoveTimeout = StageMoveTimeout,
        DriverClosedByStorageLost = StorageLostDevice,
        DriverClosedByFailedConnectionToStorage = StorageNotFound,
        DriverClosedByFailedToConnectFlsCamera = FlsCameraConnectFailed,
        DriverClosedByLossOfFlsCamera = FlsCameraCommunicationFailed,
        DriverClosedByLossOfFlsCameraDuringAcquisition = FlsCameraLostDevice,
    }

    // FTDI device status codes
    public enum DeviceStatus
    {
        /// <summary>
        /// Only FT_OK counts as a good status for the stage check in M4Lookup; all other values are
        /// counted as failures.
        /// </summary>
        FT_OK = 0,
        FT_INVALID_HANDLE,
        FT_DEVICE_NOT_FOUND,
        FT_DEVICE_NOT_OPENED,
        FT_IO_ERROR,
        FT_INSUFFICIENT_RESOURCES,
        FT_INVALID_PARAMETER,
        FT_INVALID_BAUD_RATE,
        FT_DEVICE_NOT_OPENED_FOR_ERASE,
        FT_DEVICE_NOT_OPENED_FOR_WRITE,
        FT_FAILED_TO_WRITE_DEVICE,
        FT_EEPROM_READ_FAILED,
        FT_EEPROM_WRITE_FAILED,
        FT_EEPROM_ERASE_FAILED,
        FT_EEPROM_NOT_PRESENT,
        FT_EEPROM_NOT_PROGRAMMED,
        FT_INVALID_ARGS,
        FT_NOT_SUPPORTED,
        FT_OTHER_ERROR,
        FT_DEVICE_LIST_NOT_READY,
        /// <summary>
        /// Explicit values keep these codes apart from the numbers the earlier entries get in
        /// order.
        /// </summary>
        NLPTR = 100,
        DEVICE_NOT_PRESENT = 500,
    }

    public interface IM4FlsModule : IHardwareComponent
    {
        ICamera Camera { get; }

        Int32 NumChannels { get; }

        bool HasMultipleChannels { get; }

        Point StageCorrection { get; set; }

        /// <summary>
        /// Write-only; there is no way to read back the LED state.
        /// </summary>
        bool Led1On { set; }

        bool Led2On { set; }
    }

    public interface IM4FlsCamera : ICamera
    {
        /// <summary>
        /// FluorescenceSettings - will be processor/color/mag independent.
        /// </summary>        
        M4Settings.FluorescenceSettings Settings
        {
            get;
            set;
        }

        /// <summary>
        /// Calibration transformation mapping pixels in FLS space to real-world coordinates in mm in body space
        /// </summary>
        AffineTransformation CalibrationTransformation { get; }

        /// <summary>
        /// Total transformation mapping pixels in FLS coordinates to M4 stage coordinates.
        /// </summary>
        System.Drawing.Drawing2D.Matrix TotalTransformation { get; }

        /// <summary>
        /// Transforms (using nearest neighbour interpolation)
        /// the data according to the given transformation matrix.
        /// 
        /// Note that the destination image size is the same as the source, so that the
        /// left corner (0,0) of the destination image corresponds to the left corner
        /// of the source image when the transformation is applied.
        /// </summary>
        /// <param name="rowStridePixels">The offset between two succeeding rows</param>				
        void TransformImage(IntPtr data, int rowStridePixels, int width, int height, System.Drawing.Drawing2D.Matrix transformation);

        /// <summary>
        /// When triggered, we change LED state and acquire a frame.
        /// This delay is the time between those two events expresssed in ms.
        /// </summary>
        float LedToCaptureDelay { get; set; }

        /// <summary>
        /// No documented meaning beyond its name.
        /// </summary>
        bool HasDeviceInfo { get; }

    }

    /// <summary>
    /// Brings together the Body of an M4, a stage, and a camera, as presented in M4Settings
    /// The body is "fixed", and only the camera and stage are vented out as child objects.
    /// Behaviours like Hydration, Hamster are not embedded into these objects, but are containers working at the instrument level.    
    /// </summary>
    public interface IHardwareM4 : IInstrumentHardware
    {
        ICamera Camera { get; }

        IStage Stage { get; }

        /// <summary>
        /// Returns the body used for this M4, that determines the stage to intrument coordinate systems.
        /// </summary>
        IM4StageToBodyPosition StageToBodyPosition { get; }

        IM4FlsModule FlsModule { get; }
        
        /// <summary>
        /// CPS, BL1 * 1.05
        /// </summary>
        Double LaserWaveLengthUm { get;  }

        Double ObjectiveWorkingDistanceMm { get;  }

        /// <summary>
        /// Describes the field of view.  This two-dimensional dimension 
        /// is the estimated radius that can be irradiated by the laser.
        /// </summary>
        Size FieldOfViewMm { get; }

        /// <summary>
        /// True if this hardware can report humidity status
        /// </summary>
        bool HasHumidityStatus { get; }

        /// <summary>
        /// Led On
        /// </summary>        
        bool LedOn { set; }

        /// <summary>
        /// An optical maf can be placed in front of the sensor and lens to emulate what the sensor of instrument.
        /// </summary>
        bool EmulationObjectPresent { get; set; }
    }

    /// <summary>
    /// Default stage position as given by the device settings.
    /// </summary>
    public interface IM4StageToBodyPosition
    {
        /// <summary>
        /// Returns the default stage to body postion - as specified by the device settings (file).
        /// </summary>
        StagePosition Position { get; }

        int CalibrationHolderRevision { get; }
    }

    
}

// Stand-in for the data types of the IDS uEye .NET SDK (uEye.Types) that the M4 camera code uses.
namespace uEye.Types
{
    public struct CameraInformation
    {
        public uint CameraID;
        public uint DeviceID;
        public uint SensorID;
        public string SerialNumber;
        public string Model;
    }

    public struct Range<T>
    {
        public T Minimum;
        public T Maximum;
        public T Increment;

        public Range(T minimum, T maximum, T increment)
        {
            Minimum = minimum;
            Maximum = maximum;
            Increment = increment;
        }
    }

    public struct SensorInfo
    {
        public string SensorName;
        public int MaxWidth;
        public int MaxHeight;
        /// <summary>
        /// Pixel pitch in hundredths of a micrometre.
        /// </summary>
        public int PixelSize;
    }

    public struct ImageInfo
    {
        public ulong FrameNumber;
        public ulong TimestampTick;
    }

    public struct CaptureStatus
    {
        public class ApiStatus { public uint ConversionFailed; public uint ImageLocked; public uint NoDestMem; }
        public class DeviceStatus { public uint FrameCaptureFailed; public uint MissedImages; public uint Timeout; }
        public class DriverStatus { public uint DeviceNotReady; public uint OutOfBuffer; }
        public class UsbStatus { public uint TransferFailed; }

        public ApiStatus Api;
        public DeviceStatus Device;
        public DriverStatus Driver;
        public UsbStatus Usb;
        public uint DevTimeout;
    }
}

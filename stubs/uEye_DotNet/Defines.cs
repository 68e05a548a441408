// Stand-in for the enumerations of the IDS uEye .NET SDK (uEye.Defines, uEye.Defines.IO) that the M4
// camera code uses.
namespace uEye.Defines
{
    public enum Status
    {
        Success = 0,
        NoSuccess = -1,
        InvalidParameter = 125,
        TransferError = 171,
        InvalidCameraHandle = 1,
        CaptureRunning = 140,
        TimedOut = 122,
    }

    public enum DisplayMode { DiB = 1, Direct3D = 4, OpenGL = 8 }

    public enum TriggerMode { Off = 0, Software = 8 }

    public enum ColorMode { Mono8 = 6, Mono16 = 28 }

    public enum RopEffectMode { UpDown = 8, LeftRight = 16 }

    public enum BlackLevelMode { Off = 0, Auto = 1 }

    public enum Shuttermode { Rolling = 1, Global = 2 }

    public enum DeviceParameter { Wait = 1, DontWait = 0 }

    public enum DeviceEnumeration { UseDeviceId = 0x8000 }
}

namespace uEye.Defines.IO
{
    public enum GPIO { Gpio_1 = 1, Gpio_2 = 2 }

    public enum GPIOConfiguration { GenericInput = 1, GenericOutput = 2, Flash = 4 }

    public enum State { Low = 0, High = 1 }

    public enum FlashMode { Off = 0, ConstantHigh = 3, ConstantLow = 4 }
}

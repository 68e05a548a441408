// Stand-in for uEye.Camera and uEye.Info.Camera of the IDS uEye .NET SDK: only the members the M4 camera
// code calls. A device: a connected camera (Info.Camera.Connect) keeps its settings and its 64-byte
// persistent memory, and a capture fills the active image memory with a frame of the configured area of
// interest whose brightness follows exposure time and gain, different from frame to frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using uEye.Defines;
using uEye.Defines.IO;
using uEye.Types;

namespace uEye.Info
{
    public static class Camera
    {
        internal class Device
        {
            public CameraInformation Info;
            public byte[] PersistentMemory = new byte[64];
        }

        private static readonly List<Device> sDevices = new List<Device>();

        /// <summary>
        /// Connects a UI-124xLE camera with the given device ID and serial.
        /// </summary>
        public static void Connect(uint deviceId, string serialNumber)
        {
            lock (sDevices)
            {
                sDevices.Add(new Device { Info = new CameraInformation { CameraID = deviceId, DeviceID = deviceId, SensorID = 0x1E, SerialNumber = serialNumber, Model = "UI124xLE-M" } });
            }
        }

        public static Status GetCameraList(out CameraInformation[] cameraList)
        {
            lock (sDevices)
            {
                cameraList = sDevices.Select(d => d.Info).ToArray();
                return Status.Success;
            }
        }

        internal static Device Find(uint deviceId)
        {
            lock (sDevices)
            {
                return sDevices.FirstOrDefault(d => d.Info.DeviceID == deviceId);
            }
        }
    }
}

namespace uEye
{
    public class Camera
    {
        internal const int SensorWidth = 1280;
        internal const int SensorHeight = 1024;

        internal Info.Camera.Device mDevice;
        internal readonly object mLock = new object();
        internal readonly Dictionary<int, IntPtr> mMemories = new Dictionary<int, IntPtr>();
        internal readonly Dictionary<int, Tuple<int, int, int>> mMemorySizes = new Dictionary<int, Tuple<int, int, int>>();
        internal int mNextMemory = 1;
        internal int mActiveMemory;
        internal int mAoiX, mAoiY, mAoiWidth = SensorWidth, mAoiHeight = SensorHeight;
        internal double mExposureMs = 10;
        internal int mGainPercent = 100;
        internal bool mMirror;
        internal ulong mFrameNumber;
        internal DateTime mCaptureDone = DateTime.MaxValue;
        internal readonly Dictionary<GPIO, GPIOConfiguration> mGpioConfig = new Dictionary<GPIO, GPIOConfiguration>();
        internal readonly Dictionary<GPIO, State> mGpioState = new Dictionary<GPIO, State>();

        public Camera()
        {
            Memory = new MemoryFeature(this);
            Acquisition = new AcquisitionFeature(this);
            Timing = new TimingFeature(this);
            Trigger = new TriggerFeature();
            Size = new SizeFeature(this);
            PixelFormat = new PixelFormatFeature();
            Gain = new GainFeature(this);
            Gamma = new GammaFeature();
            BlackLevel = new BlackLevelFeature();
            AutoFeatures = new AutoFeaturesFeature();
            IO = new IOFeature(this);
            PersistentMemory = new PersistentMemoryFeature(this);
            Information = new InformationFeature(this);
            Device = new DeviceFeature();
            Display = new DisplayFeature();
            RopEffect = new RopEffectFeature(this);
        }

        public MemoryFeature Memory { get; }
        public AcquisitionFeature Acquisition { get; }
        public TimingFeature Timing { get; }
        public TriggerFeature Trigger { get; }
        public SizeFeature Size { get; }
        public PixelFormatFeature PixelFormat { get; }
        public GainFeature Gain { get; }
        public GammaFeature Gamma { get; }
        public BlackLevelFeature BlackLevel { get; }
        public AutoFeaturesFeature AutoFeatures { get; }
        public IOFeature IO { get; }
        public PersistentMemoryFeature PersistentMemory { get; }
        public InformationFeature Information { get; }
        public DeviceFeature Device { get; }
        public DisplayFeature Display { get; }
        public RopEffectFeature RopEffect { get; }

        public event EventHandler EventFrame;

        /// <summary>
        /// Opens the camera; the ID is a device ID when DeviceEnumeration.UseDeviceId is set.
        /// </summary>
        public Status Init(int id)
        {
            uint deviceId = (uint)id & ~(uint)DeviceEnumeration.UseDeviceId;
            var device = Info.Camera.Find(deviceId);
            if (device == null)
                return Status.InvalidCameraHandle;
            mDevice = device;
            return Status.Success;
        }

        public Status Exit()
        {
            lock (mLock)
            {
                foreach (var p in mMemories.Values)
                    Marshal.FreeHGlobal(p);
                mMemories.Clear();
                mMemorySizes.Clear();
                mDevice = null;
                return Status.Success;
            }
        }

        internal bool Connected => mDevice != null && Info.Camera.Find(mDevice.Info.DeviceID) == mDevice;

        internal void RaiseEventFrame()
        {
            EventFrame?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fills the active memory with the next frame: fringes over the area of interest, scaled by
        /// exposure and gain.
        /// </summary>
        internal unsafe void CaptureFrame()
        {
            if (!mMemories.TryGetValue(mActiveMemory, out var ptr))
                return;

            var size = mMemorySizes[mActiveMemory];
            int width = Math.Min(size.Item1, mAoiWidth), height = Math.Min(size.Item2, mAoiHeight), bytes = (size.Item3 + 7) / 8;
            double scale = mExposureMs / 10.0 * mGainPercent / 100.0;
            mFrameNumber++;
            byte* p = (byte*)ptr;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int sx = mMirror ? mAoiX + width - 1 - x : mAoiX + x;
                    double fringe = 100 + 60 * Math.Sin((sx + (double)mFrameNumber) * 0.21) * Math.Cos((mAoiY + y) * 0.17);
                    int v = (int)Math.Min(255, Math.Max(0, fringe * scale));
                    // Each byte of a pixel gets the same 8-bit value, whatever the pixel format or
                    // bits per pixel. A 16-bit memory therefore holds v * 257, not a scaled 16-bit
                    // reading as an SDK capture would give.
                    for (int b = 0; b < bytes; b++)
                        p[(y * size.Item1 + x) * bytes + b] = (byte)v;
                }
            }
        }

        public class MemoryFeature
        {
            private readonly Camera mCamera;
            internal MemoryFeature(Camera camera) { mCamera = camera; }

            public Status Allocate(int width, int height, int bitsPerPixel, out int memoryId)
            {
                lock (mCamera.mLock)
                {
                    memoryId = mCamera.mNextMemory++;
                    mCamera.mMemories[memoryId] = Marshal.AllocHGlobal(width * height * ((bitsPerPixel + 7) / 8));
                    mCamera.mMemorySizes[memoryId] = Tuple.Create(width, height, bitsPerPixel);
                    return Status.Success;
                }
            }

            public Status Free(int memoryId)
            {
                lock (mCamera.mLock)
                {
                    if (!mCamera.mMemories.TryGetValue(memoryId, out var p))
                        return Status.InvalidParameter;
                    Marshal.FreeHGlobal(p);
                    mCamera.mMemories.Remove(memoryId);
                    mCamera.mMemorySizes.Remove(memoryId);
                    return Status.Success;
                }
            }

            public Status SetActive(int memoryId)
            {
                lock (mCamera.mLock)
                {
                    if (!mCamera.mMemories.ContainsKey(memoryId))
                        return Status.InvalidParameter;
                    mCamera.mActiveMemory = memoryId;
                    return Status.Success;
                }
            }

            public Status ToIntPtr(int memoryId, out IntPtr ptr)
            {
                lock (mCamera.mLock)
                {
                    return mCamera.mMemories.TryGetValue(memoryId, out ptr) ? Status.Success : Status.InvalidParameter;
                }
            }

            /// <summary>
            /// Takes the camera-wide monitor whatever memoryId is, so captures and every other
            /// locked call on this camera wait until Unlock. Monitor.Exit requires the same thread,
            /// so Unlock must come from the thread that called Lock. The SDK locks only the given
            /// image memory.
            /// </summary>
            public Status Lock(int memoryId)
            {
                Monitor.Enter(mCamera.mLock);
                return Status.Success;
            }

            public Status Unlock(int memoryId)
            {
                Monitor.Exit(mCamera.mLock);
                return Status.Success;
            }

            public unsafe Status CopyImageMem(IntPtr source, int memoryId, IntPtr destination)
            {
                lock (mCamera.mLock)
                {
                    if (!mCamera.mMemorySizes.TryGetValue(memoryId, out var size))
                        return Status.InvalidParameter;
                    long length = (long)size.Item1 * size.Item2 * ((size.Item3 + 7) / 8);
                    Buffer.MemoryCopy((void*)source, (void*)destination, length, length);
                    return Status.Success;
                }
            }
        }

        public class AcquisitionFeature
        {
            private readonly Camera mCamera;
            internal AcquisitionFeature(Camera camera) { mCamera = camera; }

            /// <summary>
            /// Starts a software-triggered capture; it is finished after the exposure time.
            /// </summary>
            public Status Freeze(DeviceParameter parameter)
            {
                lock (mCamera.mLock)
                {
                    if (!mCamera.Connected)
                        return Status.TransferError;
                    mCamera.mCaptureDone = DateTime.Now.AddMilliseconds(mCamera.mExposureMs);
                }
                if (parameter == DeviceParameter.Wait)
                    return Freeze(Timeout.Infinite);
                return Status.Success;
            }

            /// <summary>
            /// Captures a frame, waiting for it, and raises EventFrame.
            /// </summary>
            public Status Freeze(int timeoutMs)
            {
                lock (mCamera.mLock)
                {
                    if (!mCamera.Connected)
                        return Status.TransferError;
                    // The timeout is checked against the exposure time alone, and the thread
                    // sleeps for that time while holding the camera lock. The SDK instead waits
                    // for the frame transfer from the camera.
                    if (timeoutMs != Timeout.Infinite && mCamera.mExposureMs > timeoutMs)
                        return Status.TimedOut;
                    Thread.Sleep((int)Math.Ceiling(mCamera.mExposureMs));
                    mCamera.CaptureFrame();
                    mCamera.mCaptureDone = DateTime.MaxValue;
                }
                mCamera.RaiseEventFrame();
                return Status.Success;
            }

            public Status IsFinished(out bool finished)
            {
                lock (mCamera.mLock)
                {
                    finished = false;
                    if (!mCamera.Connected)
                        return Status.TransferError;
                    // After Freeze(DontWait) the frame is written only when IsFinished is polled
                    // at or after the due time. EventFrame is not raised on this path, whereas the
                    // SDK fills the memory and raises the event as the image arrives.
                    if (mCamera.mCaptureDone != DateTime.MaxValue && DateTime.Now >= mCamera.mCaptureDone)
                    {
                        mCamera.CaptureFrame();
                        mCamera.mCaptureDone = DateTime.MaxValue;
                        finished = true;
                    }
                    else if (mCamera.mCaptureDone == DateTime.MaxValue)
                    {
                        finished = true;
                    }
                    return Status.Success;
                }
            }
        }

        public class TimingFeature
        {
            internal TimingFeature(Camera camera)
            {
                Exposure = new ExposureFeature(camera);
                Framerate = new FramerateFeature();
                PixelClock = new PixelClockFeature();
            }

            public ExposureFeature Exposure { get; }
            public FramerateFeature Framerate { get; }
            public PixelClockFeature PixelClock { get; }

            public class ExposureFeature
            {
                private readonly Camera mCamera;
                internal ExposureFeature(Camera camera) { mCamera = camera; }

                public Status Set(double milliseconds)
                {
                    if (milliseconds <= 0)
                        return Status.InvalidParameter;
                    lock (mCamera.mLock) { mCamera.mExposureMs = milliseconds; }
                    return Status.Success;
                }
            }

            /// <summary>
            /// This setter, and those of the pixel clock, trigger, pixel format, gamma, black
            /// level, auto features, flash, shutter mode, display mode and auto-exit, only store
            /// the value. Nothing in this stub reads it back when making frames, while the SDK
            /// applies these settings to the camera.
            /// </summary>
            public class FramerateFeature
            {
                public double Value { get; private set; }
                public Status Set(double framesPerSecond) { Value = framesPerSecond; return Status.Success; }
            }

            public class PixelClockFeature
            {
                public int Value { get; private set; }
                public Status Set(int megahertz) { Value = megahertz; return Status.Success; }
            }
        }

        public class TriggerFeature
        {
            public TriggerMode Mode { get; private set; }
            public Status Set(TriggerMode mode) { Mode = mode; return Status.Success; }
        }

        public class SizeFeature
        {
            internal SizeFeature(Camera camera) { AOI = new AOIFeature(camera); }

            public AOIFeature AOI { get; }

            public class AOIFeature
            {
                private readonly Camera mCamera;
                internal AOIFeature(Camera camera) { mCamera = camera; }

                public Status GetSizeRange(out Range<int> width, out Range<int> height)
                {
                    width = new Range<int>(16, SensorWidth, 4);
                    height = new Range<int>(4, SensorHeight, 2);
                    return Status.Success;
                }

                public Status Set(int x, int y, int width, int height)
                {
                    if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > SensorWidth || y + height > SensorHeight)
                        return Status.InvalidParameter;
                    lock (mCamera.mLock)
                    {
                        mCamera.mAoiX = x;
                        mCamera.mAoiY = y;
                        mCamera.mAoiWidth = width;
                        mCamera.mAoiHeight = height;
                    }
                    return Status.Success;
                }
            }
        }

        public class PixelFormatFeature
        {
            public ColorMode Mode { get; private set; } = ColorMode.Mono8;
            public Status Set(ColorMode mode) { Mode = mode; return Status.Success; }
        }

        public class GainFeature
        {
            internal GainFeature(Camera camera) { Hardware = new HardwareGain(camera); }

            public HardwareGain Hardware { get; }

            public class HardwareGain
            {
                internal HardwareGain(Camera camera)
                {
                    Factor = new FactorFeature(camera);
                    Boost = new BoostFeature();
                }

                public FactorFeature Factor { get; }
                public BoostFeature Boost { get; }

                public class FactorFeature
                {
                    private readonly Camera mCamera;
                    internal FactorFeature(Camera camera) { mCamera = camera; }

                    public Status SetMaster(int percent)
                    {
                        if (percent < 100 || percent > 400)
                            return Status.InvalidParameter;
                        lock (mCamera.mLock) { mCamera.mGainPercent = percent; }
                        return Status.Success;
                    }
                }

                public class BoostFeature
                {
                    public bool Enabled { get; private set; }
                    public Status SetEnable(bool enable) { Enabled = enable; return Status.Success; }
                }
            }
        }

        public class GammaFeature
        {
            public HardwareGamma Hardware { get; } = new HardwareGamma();

            public class HardwareGamma
            {
                public bool Enabled { get; private set; }
                public Status SetEnable(bool enable) { Enabled = enable; return Status.Success; }
            }
        }

        public class BlackLevelFeature
        {
            public BlackLevelMode Mode { get; private set; }
            public Status Set(BlackLevelMode mode) { Mode = mode; return Status.Success; }
        }

        public class AutoFeaturesFeature
        {
            public SensorAuto Sensor { get; } = new SensorAuto();
            public SoftwareAuto Software { get; } = new SoftwareAuto();

            public class SensorAuto
            {
                public GainAuto Gain { get; } = new GainAuto();

                public class GainAuto
                {
                    public bool Enabled { get; private set; }
                    public Status SetEnable(bool enable) { Enabled = enable; return Status.Success; }
                }
            }

            public class SoftwareAuto
            {
                public ShutterAuto Shutter { get; } = new ShutterAuto();

                public class ShutterAuto
                {
                    public bool Enabled { get; set; }
                }
            }
        }

        public class IOFeature
        {
            internal IOFeature(Camera camera)
            {
                Gpio = new GpioFeature(camera);
                Flash = new FlashFeature();
            }

            public GpioFeature Gpio { get; }
            public FlashFeature Flash { get; }

            public class GpioFeature
            {
                private readonly Camera mCamera;
                internal GpioFeature(Camera camera) { mCamera = camera; }

                public Status SetConfiguration(GPIO gpio, GPIOConfiguration configuration)
                {
                    return SetConfiguration(gpio, configuration, State.Low);
                }

                public Status SetConfiguration(GPIO gpio, GPIOConfiguration configuration, State state)
                {
                    lock (mCamera.mLock)
                    {
                        mCamera.mGpioConfig[gpio] = configuration;
                        if (configuration == GPIOConfiguration.GenericOutput)
                            mCamera.mGpioState[gpio] = state;
                    }
                    return Status.Success;
                }

                /// <summary>
                /// An input pin with nothing driving it reads low; an output reads its level.
                /// </summary>
                public Status GetConfiguration(GPIO gpio, out GPIOConfiguration configuration, out State configuredState, out State state)
                {
                    lock (mCamera.mLock)
                    {
                        if (!mCamera.mGpioConfig.TryGetValue(gpio, out configuration))
                            configuration = GPIOConfiguration.GenericInput;
                        if (!mCamera.mGpioState.TryGetValue(gpio, out configuredState))
                            configuredState = State.Low;
                        // Every input pin reads low here. The SDK returns the level actually
                        // present on the camera's pin.
                        state = configuration == GPIOConfiguration.GenericOutput ? configuredState : State.Low;
                    }
                    return Status.Success;
                }
            }

            public class FlashFeature
            {
                public FlashMode Mode { get; private set; }
                public Status SetMode(FlashMode mode) { Mode = mode; return Status.Success; }
            }
        }

        public class PersistentMemoryFeature
        {
            private readonly Camera mCamera;
            internal PersistentMemoryFeature(Camera camera) { mCamera = camera; }

            public Status Read(out byte[] data)
            {
                lock (mCamera.mLock)
                {
                    data = mCamera.Connected ? (byte[])mCamera.mDevice.PersistentMemory.Clone() : null;
                    return data != null ? Status.Success : Status.NoSuccess;
                }
            }

            public Status Write(byte[] data, uint offset)
            {
                lock (mCamera.mLock)
                {
                    if (!mCamera.Connected || data == null || offset + data.Length > mCamera.mDevice.PersistentMemory.Length)
                        return Status.NoSuccess;
                    Array.Copy(data, 0, mCamera.mDevice.PersistentMemory, offset, data.Length);
                    return Status.Success;
                }
            }
        }

        public class InformationFeature
        {
            private readonly Camera mCamera;
            internal InformationFeature(Camera camera) { mCamera = camera; }

            public Status GetSensorInfo(out SensorInfo info)
            {
                // The values are fixed and returned even with no camera open. The SDK reads them
                // from the opened camera's sensor.
                info = new SensorInfo { SensorName = "UI124xLE-M", MaxWidth = SensorWidth, MaxHeight = SensorHeight, PixelSize = 530 };
                return Status.Success;
            }

            public Status GetImageInfo(int memoryId, out ImageInfo info)
            {
                lock (mCamera.mLock)
                {
                    // The timestamp is the time of this call, not of the capture, and FrameNumber
                    // is the camera's last frame count whatever memoryId is given. The SDK reports
                    // both for the image held in that memory.
                    info = new ImageInfo { FrameNumber = mCamera.mFrameNumber, TimestampTick = (ulong)DateTime.Now.Ticks };
                    return mCamera.mMemories.ContainsKey(memoryId) ? Status.Success : Status.InvalidParameter;
                }
            }

            public Status GetCaptureStatus(out CaptureStatus status)
            {
                // Only the USB transfer-failed count is set, to 1 while the device is not
                // connected. Every other counter stays zero, unlike the SDK, which counts actual
                // capture errors.
                status = new CaptureStatus
                {
                    Api = new CaptureStatus.ApiStatus(),
                    Device = new CaptureStatus.DeviceStatus(),
                    Driver = new CaptureStatus.DriverStatus(),
                    Usb = new CaptureStatus.UsbStatus { TransferFailed = mCamera.Connected ? 0u : 1u },
                };
                return Status.Success;
            }
        }

        public class DeviceFeature
        {
            public bool AutoExit { get; private set; }
            public FeatureSet Feature { get; } = new FeatureSet();

            public Status SetEnableAutoExit(bool enable) { AutoExit = enable; return Status.Success; }

            public class FeatureSet
            {
                public ShutterModeFeature ShutterMode { get; } = new ShutterModeFeature();

                public class ShutterModeFeature
                {
                    public Shuttermode Mode { get; private set; }
                    public Status Set(Shuttermode mode) { Mode = mode; return Status.Success; }
                }
            }
        }

        public class DisplayFeature
        {
            public ModeFeature Mode { get; } = new ModeFeature();

            public class ModeFeature
            {
                public DisplayMode Value { get; private set; }
                public Status Set(DisplayMode mode) { Value = mode; return Status.Success; }
            }
        }

        public class RopEffectFeature
        {
            private readonly Camera mCamera;
            internal RopEffectFeature(Camera camera) { mCamera = camera; }

            public Status Set(RopEffectMode mode, bool enable)
            {
                lock (mCamera.mLock)
                {
                    // Only LeftRight mirroring is applied. The other modes are accepted with
                    // Success but change nothing, whereas the SDK also flips up-down and rotates
                    // 180 degrees.
                    if (mode == RopEffectMode.LeftRight)
                        mCamera.mMirror = enable;
                }
                return Status.Success;
            }
        }
    }
}

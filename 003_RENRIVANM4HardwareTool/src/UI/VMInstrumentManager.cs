using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using RENRIVAN.Capture.Feed;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.UI.ImageViewers;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.Hardware.Trinamic5031;
using RENRIVAN.UIBase;

namespace RENRIVAN.M4HardwareTool.UI
{
    /// <summary>
    /// The instrument the pages work on: the first M4 of the instrument list. While it is ready,
    /// its stage is moved to step targets, its camera takes snapshots and its live image feed is
    /// kept; its settings are saved and applied through here.
    /// </summary>
    public class VMInstrumentManager : VMBase, IDisposable
    {
        #region SETUP

        /// <summary>
        /// The step targets are clamped into these inclusive ranges, as in VMInstrumentHelper.
        /// </summary>
        static int MinXSteps = 0;
        static int MaxXSteps = 9418324;
        static int MinYSteps = 0;
        static int MaxYSteps = 5666562;
        static int MinZSteps = 0;
        static int MaxZSteps = 500000;

        private IInstrumentList mInstruments;
        private IHoloMonitorM4 mInstrument;
        private bool mIsStatusReady;

        //Motors of the stage, while the instrument is ready
        private Trinamic5031MotorDriver mMotorX;
        private Trinamic5031MotorDriver mMotorY;
        private Trinamic5031MotorDriver mMotorZ;
        private bool mWritingTarget;
        private int mXStepTarget;
        private int mYStepTarget;
        private int mZStepTarget;

        private BitmapSource mCameraBitmapImage;
        private VMImageFeed mImageFeed;
        private VMHolographicFrame mImageFeedFrame;
        private bool mImageFeedRunning;

        #endregion //SETUP
        #region EVENTS

        /// <summary>
        /// Raised when the stage has reached all three step targets.
        /// </summary>
        public event Action TargetReached;

        #endregion //EVENTS
        #region PROPERTIES

        public IHoloMonitorM4 Instrument
        {
            get { return mInstrument; }
            private set
            {
                if (mInstrument == value)
                    return;
                if (mInstrument != null)
                    mInstrument.PropertyChanged -= HandleInstrumentPropertyChanged;
                SetProperty(ref mInstrument, value);
                if (mInstrument != null)
                    mInstrument.PropertyChanged += HandleInstrumentPropertyChanged;
                NotifyPropertyChanged(nameof(HasInstrument));
                UpdateStatus();
            }
        }

        public bool HasInstrument => Instrument != null;

        /// <summary>
        /// True while the instrument is opened and initialized (its status is Ready).
        /// </summary>
        public bool IsStatusReady => mIsStatusReady;

        public IStage Stage => Instrument?.HardwareM4.Stage;

        public ICamera Camera => Instrument?.HardwareM4.Camera;

        public bool HasFlsCamera => Instrument?.HardwareM4.FlsModule?.Camera != null;

        /// <summary>
        /// The last snapshot of CaptureImage.
        /// </summary>
        public BitmapSource CameraBitmapImage
        {
            get { return mCameraBitmapImage; }
            private set { SetProperty(ref mCameraBitmapImage, value); }
        }

        /// <summary>
        /// Each assignment moves the stage; while a move runs, the running move picks up the new
        /// target.
        /// </summary>
        public int XStepTarget
        {
            get { return mXStepTarget; }
            set
            {
                SetProperty(ref mXStepTarget, value);
                WriteTargetPositionAsync();
            }
        }

        public int YStepTarget
        {
            get { return mYStepTarget; }
            set
            {
                SetProperty(ref mYStepTarget, value);
                WriteTargetPositionAsync();
            }
        }

        public int ZStepTarget
        {
            get { return mZStepTarget; }
            set
            {
                SetProperty(ref mZStepTarget, value);
                WriteTargetPositionAsync();
            }
        }

        public int CurrentStepX => mMotorX?.Position ?? 0;

        public int CurrentStepY => mMotorY?.Position ?? 0;

        public int CurrentStepZ => mMotorZ?.Position ?? 0;

        /// <summary>
        /// The live feed of the instrument's camera, while the instrument is ready.
        /// </summary>
        public VMImageFeed ImageFeed
        {
            get { return mImageFeed; }
            private set { SetProperty(ref mImageFeed, value); }
        }

        /// <summary>
        /// The last frame of the feed.
        /// </summary>
        public VMHolographicFrame ImageFeedFrame
        {
            get { return mImageFeedFrame; }
            private set { SetProperty(ref mImageFeedFrame, value); }
        }

        /// <summary>
        /// Starts or stops the feed.
        /// </summary>
        public bool ImageFeedRunning
        {
            get { return mImageFeedRunning; }
            set
            {
                if (SetProperty(ref mImageFeedRunning, value))
                    ImageFeed?.StartStopFeedAsync(value);
            }
        }

        #endregion PROPERTIES
        #region METHODS

        public VMInstrumentManager(IInstrumentList instruments)
        {
            mInstruments = instruments;
            ((INotifyCollectionChanged)mInstruments.Instruments).CollectionChanged += HandleInstrumentsChanged;
            Instrument = mInstruments.Instruments.OfType<IHoloMonitorM4>().FirstOrDefault();
        }

        public void Dispose()
        {
            ((INotifyCollectionChanged)mInstruments.Instruments).CollectionChanged -= HandleInstrumentsChanged;
            Instrument = null;
        }

        public void StepX(int step)
        {
            XStepTarget = Math.Max(Math.Min(XStepTarget + step, MaxXSteps), MinXSteps);
        }

        public void StepY(int step)
        {
            YStepTarget = Math.Max(Math.Min(YStepTarget + step, MaxYSteps), MinYSteps);
        }

        public void StepZ(int step)
        {
            ZStepTarget = Math.Max(Math.Min(ZStepTarget + step, MaxZSteps), MinZSteps);
        }

        public void MoveXY(int xStepPos, int yStepPos)
        {
            XStepTarget = Math.Max(Math.Min(xStepPos, MaxXSteps), MinXSteps);
            YStepTarget = Math.Max(Math.Min(yStepPos, MaxYSteps), MinYSteps);
        }

        public void MoveZ(int zStepPos)
        {
            ZStepTarget = Math.Max(Math.Min(zStepPos, MaxZSteps), MinZSteps);
        }

        /// <summary>
        /// Takes a snapshot with the instrument camera and exposes it as CameraBitmapImage.
        /// </summary>
        public BitmapSource CaptureImage()
        {
            ICamera camera = Camera;
            IntPtr imageBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(camera.RequiredBufferSizeBytes);
            if (!camera.TakeSnapshot(imageBuffer))
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(imageBuffer);
                throw new CameraException("Camera error when taking an image.");
            }

            using (var image = new ImageData(camera.ImageWidth, camera.ImageHeight, imageBuffer, camera.ImageWidth, camera.PixelFormat, () => System.Runtime.InteropServices.Marshal.FreeHGlobal(imageBuffer)))
            {
                CameraBitmapImage = image.ToBitmap();
            }
            return CameraBitmapImage;
        }

        /// <summary>
        /// Saves the settings, with a backup, and applies them to the M4, which closes and reopens
        /// it.
        /// </summary>
        public async Task UpdateSettingsAsync(CancellationToken cancel, M4Settings settings)
        {
            var m4 = Instrument.HardwareM4 as M4;
            await M4Utils.SaveSettingsAsync(m4, settings, App.Paths.CalibrationBackup);
            await M4Utils.ApplySettingsAsync(m4, settings, cancel);
        }

        #endregion METHODS
        #region TASKS

        private void HandleInstrumentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Instrument = mInstruments.Instruments.OfType<IHoloMonitorM4>().FirstOrDefault();
        }

        private void HandleInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IHoloMonitor.Status))
                UpdateStatus();
        }

        /// <summary>
        /// On ready, takes the stage motors (an emulated stage has none) and their positions as the
        /// targets, and creates the feed; otherwise lets them go.
        /// </summary>
        private void UpdateStatus()
        {
            bool ready = Instrument?.Status == HoloMonitorStatus.Ready;
            if (ready == mIsStatusReady)
                return;

            if (ready)
            {
                var table = (Stage as M4Stage)?.GetStageHardware();
                mMotorX = table?.XMotor;
                mMotorY = table?.YMotor;
                mMotorZ = table?.ZMotor;
                mXStepTarget = CurrentStepX;
                mYStepTarget = CurrentStepY;
                mZStepTarget = CurrentStepZ;

                if (Camera != null)
                {
                    ImageFeed = new VMImageFeed(Instrument, App.IsDeveloperMode);
                    ImageFeed.FrameReady += frame => ImageFeedFrame = frame;
                }
            }
            else
            {
                mMotorX = mMotorY = mMotorZ = null;
                mImageFeedRunning = false;
                ImageFeed?.Dispose();
                ImageFeed = null;
                ImageFeedFrame = null;
            }

            mIsStatusReady = ready;
            NotifyPropertyChanged(nameof(IsStatusReady));
        }

        /// <summary>
        /// Moves the axes one after another, X, Y, then Z, each until it stands at its target, and
        /// then raises TargetReached.
        /// </summary>
        private async Task WriteTargetPositionAsync()
        {
            if (!mWritingTarget && mMotorX != null)
            {
                mWritingTarget = true;
                do
                {
                    await GoToMotorStepAsync(mMotorX, mXStepTarget);
                } while (mMotorX.Position != mXStepTarget);
                do
                {
                    await GoToMotorStepAsync(mMotorY, mYStepTarget);
                } while (mMotorY.Position != mYStepTarget);
                do
                {
                    await GoToMotorStepAsync(mMotorZ, mZStepTarget);
                } while (mMotorZ.Position != mZStepTarget);
                mWritingTarget = false;

                TargetReached?.Invoke();
            }
        }

        /// <summary>
        /// Moves one motor and completes when it reports its target reached.
        /// </summary>
        private async Task GoToMotorStepAsync(Trinamic5031MotorDriver motor, int motorStepVal)
        {
            var tcs = new TaskCompletionSource<bool>();
            Action<Trinamic5031MotorDriver> reached = (s) => tcs.TrySetResult(true);
            motor.TargetPosReachedEvent += reached;
            motor.SetTargetPos(motorStepVal);
            await tcs.Task;
            motor.TargetPosReachedEvent -= reached;
        }

        #endregion //TASKS
    }
}

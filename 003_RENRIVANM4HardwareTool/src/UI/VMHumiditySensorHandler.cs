/*
 * Reads a humidity signal from camera GPIO pin 1 and keeps a time-stamped history for binding. The
 * pin's low and high reads are folded into a four-valued level. A manual command reads once and
 * always logs the result. A one-second dispatcher timer, started and stopped through
 * IsCheckingHumidityLevel, rereads and logs only when the level changes. The sensor-present flag
 * is refreshed from the instrument manager each time its status turns ready, and the history's
 * default view is sorted newest first.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using RENRIVAN.HAL.M4;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using static RENRIVAN.M4HardwareTool.UI.VMHumiditySensorHandler;

namespace RENRIVAN.M4HardwareTool.UI
{
    public class VMHumiditySensorHandler : VMBase
    {
        private VMInstrumentManager mInstrumentManager;
        /// <summary>
        /// This holds the last level read, and the timer compares against it to detect changes, so
        /// it starts at None.
        /// </summary>
        private HumidityLevel mCurrentHumidityLevel;
        private ObservableCollection<HumidityMeassurement> mHumidityMeassurementsList;
        /// <summary>
        /// This is the default view over the history. Sorting it changes what bound controls show,
        /// but the collection itself keeps its insertion order.
        /// </summary>
        private CollectionView mCollectionView;
        private DispatcherTimer mTimer;
        private bool mIsCheckingHumidityLevel;
        private bool mHasHumiditySensor;
        private static int humidityGPIOPort = 1; //M4 uses GPIO1 for humidity

        public bool HasHumiditySensor { get => mHasHumiditySensor; set => SetProperty(ref mHasHumiditySensor, value); }
        public HumidityLevel CurrentHumidityLevel { get => mCurrentHumidityLevel; set => SetProperty(ref mCurrentHumidityLevel, value); }
        public ObservableCollection<HumidityMeassurement> HumidityMeassurementsList { get => mHumidityMeassurementsList; set => SetProperty(ref mHumidityMeassurementsList, value); }

        /// <summary>
        /// Turning this on starts the timer and turning it off stops it. Setting the same value
        /// again neither restarts the timer nor raises a change notice.
        /// </summary>
        public bool IsCheckingHumidityLevel
        { 
            get
            {
                return mIsCheckingHumidityLevel;
            }
            set
            {
                if (mIsCheckingHumidityLevel != value)
                {
                    mIsCheckingHumidityLevel = value;
                    NotifyPropertyChanged("IsCheckingHumidityLevel");
                    if (mIsCheckingHumidityLevel)
                    {
                        mTimer.Start();
                    }
                    else
                    {
                        mTimer.Stop();
                    }
                }
            }
        }

        #region COMMANDS
        public ICommand ReadHumiditySensorCommand
        {
            // Each get builds a new command. A manual read always appends an entry, even when the
            // level is unchanged.
            get { return new RelayCommand((p) => { ReadHumiditySensor(true); }); }
        }

        public ICommand ClearHumidityListCommand
        {
            get { return new RelayCommand((p) => { ClearHumidityList(); }); }
        }
        #endregion COMMANDS

        /// <summary>
        /// One history row. The level and time are turned into display strings once, at
        /// construction, and the row is also echoed to the console.
        /// </summary>
        public class HumidityMeassurement
        {
            public DateTime TimeStamp { get; set; }
            public string HumidityLevelString { get; set; }
            public string TimeString { get; set; }

            private HumidityLevel mLevel;

            public HumidityMeassurement(HumidityLevel level, DateTime time)
            {
                mLevel = level;
                TimeStamp = time;
                HumidityLevelString = level.ToString();
                TimeString = time.ToString();

                Console.WriteLine("Humidity: " + HumidityLevelString + " (" + TimeString + ")");
            }
        }

        /// <summary>
        /// Low is 1, High is 2, and LowAndHigh is 3, the sum of the two single cases.
        /// </summary>
        public enum HumidityLevel
        {
            None = 0,
            Low = 1,
            High = 2,
            LowAndHigh = 3
        }

        #region CONSTRUCTORS
        public VMHumiditySensorHandler(VMInstrumentManager instrumentManager)
        {
            mInstrumentManager = instrumentManager;

            // The flag is read now only if an instrument is present. Otherwise it stays false
            // until the manager reports IsStatusReady as true.
            if(mInstrumentManager.HasInstrument) HasHumiditySensor = mInstrumentManager.Instrument.HardwareM4.HasHumidityStatus;
            // This fires on every manager property change, but only a change to a true
            // IsStatusReady refreshes the flag.
            mInstrumentManager.PropertyChanged += (s,e) =>
            {
                if (e.PropertyName == "IsStatusReady" && mInstrumentManager.IsStatusReady)
                {
                    HasHumiditySensor = mInstrumentManager.Instrument.HardwareM4.HasHumidityStatus;
                }
            };

            CurrentHumidityLevel = HumidityLevel.None;
            HumidityMeassurementsList = new ObservableCollection<HumidityMeassurement>();
            mCollectionView = (CollectionView)CollectionViewSource.GetDefaultView(HumidityMeassurementsList);
            mCollectionView.SortDescriptions.Add(new SortDescription("TimeStamp", ListSortDirection.Descending));

            // The timer is created stopped and runs only after IsCheckingHumidityLevel is set
            // true. DispatcherTimer ticks on the dispatcher thread, so the tick can change the
            // bound list.
            mTimer = new DispatcherTimer();
            mTimer.Interval = TimeSpan.FromSeconds(1);
            mTimer.Tick += OnTimerTick;
        }
        #endregion CONSTRUCTORS

        #region PUBLIC INSTRUMENT PROPERTY OPERATIONS
        /// <summary>
        /// Sets CurrentHumidityLevel from the two pin reads, and a camera that is not an M4Camera
        /// yields None. For example, low and high both seen gives LowAndHigh, high alone gives
        /// High, and neither gives None. Passing AddToList as false lets the timer decide for
        /// itself whether to log.
        /// </summary>
        private void ReadHumiditySensor(bool AddToList)
        {
            HAL.ICamera camera = mInstrumentManager.Instrument.GetCamera();
            if (camera is M4Camera)
            {
                //In M4 the GPIO1 is used for humidity. Low signal = bad humidity, High signal = good humidity.
                //But since we are measuring pulse voltages, it can be desirable to know if we had a low signal and transitioned to high.
                //In this case, the measured humidity is "Low" because the Low event happened before High. 
                //Conversely, if we measured High first and Low after, the resulting pulse humidity is "High"
                bool sawLow = ((M4Camera)camera).ReadGPIOPinLow(humidityGPIOPort);
                bool sawHigh = ((M4Camera)camera).ReadGPIOPinHigh(humidityGPIOPort);

                // Both reads being true is tested first so that it wins over either single case.
                if (sawHigh && sawLow)
                {
                    CurrentHumidityLevel = HumidityLevel.LowAndHigh;
                }
                else if (sawHigh)
                {
                    CurrentHumidityLevel = HumidityLevel.High;
                }
                else if (sawLow)
                {
                    CurrentHumidityLevel = HumidityLevel.Low;
                }
                else
                {
                    CurrentHumidityLevel = HumidityLevel.None;
                }
            }
            else
            {
                CurrentHumidityLevel = HumidityLevel.None;
            }

            // The entry uses the level just set and the current local time.
            if (AddToList) HumidityMeassurementsList.Add(new HumidityMeassurement(CurrentHumidityLevel, DateTime.Now));
        }

        private void ClearHumidityList()
        {
            HumidityMeassurementsList?.Clear();
        }
        #endregion PUBLIC INSTRUMENT PROPERTY OPERATIONS

        #region PRIVATE METHODS
        /// <summary>
        /// The level before the read is remembered so that only transitions are logged. A steady
        /// High across many ticks adds one entry, and a later change to LowAndHigh adds another.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            HumidityLevel lastHumidityLevel = CurrentHumidityLevel;
            ReadHumiditySensor(false);
            if (CurrentHumidityLevel != lastHumidityLevel)
            {
                HumidityMeassurementsList.Add(new HumidityMeassurement(CurrentHumidityLevel, DateTime.Now));
            }
        }
        #endregion PRIVATE METHODS
    }
}

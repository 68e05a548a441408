using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

using RENRIVAN.WPFElements;
using RENRIVAN.UIBase;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// View model for the open-device window. It lists the connected stage boards, opens the
    /// selected one as a new stage, and programs the EEPROM serial of the selected board.
    /// </summary>
    public class VMOpenDevice : VMBase
    {
        #region Member Vars

        private VMMotorizedStageDevice mSelectedDevice;
        private string mDescription = "";
        private int mSerialNumber;

        #endregion

        #region Events
        /// <summary>
        /// Raised when the board has been opened and the view can close
        /// </summary>
        public event Action RequestCloseView = null;
        #endregion

        #region Properties

        /// <summary>
        /// The connected boards
        /// </summary>
        public ObservableCollection<VMMotorizedStageDevice> Devices { get; } = new ObservableCollection<VMMotorizedStageDevice>();

        /// <summary>
        /// The selected board. Selecting one fills the EEPROM fields with its description and the
        /// number in its serial.
        /// </summary>
        public VMMotorizedStageDevice SelectedDevice
        {
            get { return mSelectedDevice; }
            set
            {
                mSelectedDevice = value;
                if (mSelectedDevice != null)
                {
                    Description = mSelectedDevice.DeviceInfo.Description;
                    SerialNumber = ModelMain.Instance.GetSerialNumber(mSelectedDevice.DeviceInfo);
                }
                NotifyPropertyChanged("SelectedDevice");
            }
        }

        /// <summary>
        /// Description written to the EEPROM
        /// </summary>
        public string Description
        {
            get { return mDescription; }
            set
            {
                mDescription = value;
                NotifyPropertyChanged("Description");
            }
        }

        /// <summary>
        /// Number written into the EEPROM serial
        /// </summary>
        public int SerialNumber
        {
            get { return mSerialNumber; }
            set
            {
                mSerialNumber = value;
                NotifyPropertyChanged("SerialNumber");
            }
        }

        #endregion

        #region Commands

        public ICommand RefreshCommand
        {
            get { return new RelayCommand(p => Refresh(), p => !IsBusy); }
        }

        /// <summary>
        /// Opens the selected board with the last used board config
        /// </summary>
        public ICommand OpenCommand
        {
            get
            {
                return new RelayCommand(async p =>
                {
                    IsBusy = true;
                    bool opened = await VMMain.Instance.OpenStageAsync(SelectedDevice, ModelMain.Instance.GetLastUsedBoardConfig());
                    IsBusy = false;
                    if (opened)
                        RequestCloseView?.Invoke();
                    else
                        MessageBox.Show("Failed to open the stage board. See log.", App.GetProgramTitleString(), MessageBoxButton.OK, MessageBoxImage.Error);
                },
                p => SelectedDevice != null && !IsBusy);
            }
        }

        /// <summary>
        /// Programs the EEPROM of the selected board, then lists the boards again
        /// </summary>
        public ICommand ProgramEEPROMCommand
        {
            get
            {
                return new RelayCommand(async p =>
                {
                    IsBusy = true;
                    await ModelMain.Instance.ProgramDeviceEEPROMAsync(SelectedDevice.DeviceInfo, Description, SerialNumber);
                    IsBusy = false;
                    Refresh();
                },
                p => SelectedDevice != null && !IsBusy);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Lists the connected boards
        /// </summary>
        public async void Refresh()
        {
            IsBusy = true;
            var devices = await ModelMain.Instance.GetConnectedDevicesAsync();
            Devices.Clear();
            foreach (var device in devices)
                Devices.Add(new VMMotorizedStageDevice() { DeviceInfo = device, Serial = device.Serial });
            IsBusy = false;
        }

        #endregion
    }
}

/*
 * Holds the application's single top-level view model: the list of opened motorized stages, the
 * selected stage, and menu commands that open windows or exit. OpenStageAsync asks the model to
 * open a table and appends a view model that wraps it, while CloseStage disposes a stage and
 * removes it. A collection-changed handler set in the private constructor keeps the selection and
 * HasStages in step with the list. Instance creates that object lazily on first use.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RENRIVAN.WPFElements;
using RENRIVAN.UIBase;
using System.Threading.Tasks;
using System.Collections.Specialized;
using RENRIVAN.Hardware.M4;
using static RENRIVAN.Hardware.M4.M4MotorizedTable;

namespace MotorizedStageControlApp
{
    public class VMMain : VMBase
    {
        /// <summary>
        /// Backing field for SelectedStage. Assigning the property instead also flips IsSelected on
        /// the old and new stage and raises change notifications.
        /// </summary>
        private VMMotorizedStage mSelectedStage;
        #region Singleton, constructor
        private static VMMain vmMain;
        #endregion Singleton, constructor

        #region properties

        public ObservableCollection<VMMotorizedStage> Stages
        {
            get { return mStages; }
        }
        /// <summary>
        /// Computed from the list. Bindings learn of changes only through the HasStages
        /// notification raised in the constructor's collection handler.
        /// </summary>
        public bool HasStages
        {
            get
            {
                return mStages.Count > 0;
            }
        }

        public VMMotorizedStage SelectedStage
        {
            get { return mSelectedStage; }
            set
            {
                if (mSelectedStage != value)
                {
                    // The previous stage is deselected before the field moves, so the old stage
                    // stops showing as selected.
                    if (mSelectedStage != null)
                        mSelectedStage.IsSelected = false;
                    mSelectedStage = value;
                    if (mSelectedStage != null)
                    {
                        mSelectedStage.IsSelected = true;
                    }
                    NotifyPropertyChanged("SelectedStage");
                    // HasSelectedStage is derived from the same field, so it is notified together
                    // with SelectedStage.
                    NotifyPropertyChanged("HasSelectedStage");
                }
            }
        }
        public bool HasSelectedStage
        {
            get { return mSelectedStage != null; }
        }
        #endregion

        #region IECommands
        /// <summary>
        /// Each read builds a new RelayCommand. After the action come a null argument, a caption,
        /// an image loaded from a pack URI in the application's resources, and a description.
        /// </summary>
        public ICommand ShowOpenDeviceWindowCommand
        {
            get
            {
                return new RelayCommand(p =>
                                WindowHandler.Instance.ShowOpenDeviceWindow(),
                                null, "New connection...",
                                new BitmapImage(new Uri("pack://application:,,,/Resources/Images/plus.png", UriKind.Absolute)),
                                "Connect to motorized stage device"
                                );
            }
        }
        public ICommand ShowConfigFileWindowCommand
        {
            get
            {
                return new RelayCommand(p =>
                                WindowHandler.Instance.ShowConfigFileWindow(), null, "Config file...",
                                new BitmapImage(new Uri("pack://application:,,,/Resources/Images/document.png", UriKind.Absolute)),
                                "Show the configuration file window"
                                );
            }
        }
        public ICommand ShowAboutWindowCommand
        {
            get
            {
                return new RelayCommand(p =>
                                WindowHandler.Instance.ShowAboutWindow());
            }
        }
        public ICommand ExitCommand
        {
            get
            {
                return new RelayCommand(p =>
                        System.Windows.Application.Current.Shutdown());
            }
        }
        public ICommand ShowLogCommand
        {
            get
            {
                return new RelayCommand(p =>
                            WindowHandler.Instance.ShowLogWindow(), null,
                            "Show log",
                            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/viewer.gif", UriKind.Absolute)),
                            "Show log console..."
                            );
            }
        }

        #endregion // IECommands

        #region methods

        /// <summary>
        /// Returns false when the model hands back no table. Otherwise it wraps the table, names it
        /// after the device serial and adds it, and the collection handler then selects it.
        /// </summary>
        public async Task<bool> OpenStageAsync(VMMotorizedStageDevice device, BoardConfig config)
        {
            M4MotorizedTable stage = await ModelMain.Instance.OpenTableAsync(device.DeviceInfo, config);
            if (stage != null)
            {
                VMMotorizedStage vmstage = new VMMotorizedStage(stage);
                vmstage.Name = device.Serial;
                Stages.Add(vmstage);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The stage is disposed before it is removed. The removal fires the collection handler,
        /// which moves the selection to the first remaining stage when the closed one was selected.
        /// </summary>
        public void CloseStage(VMMotorizedStage stage)
        {
            stage.Dispose();
            mStages.Remove(stage);
        }

        #endregion


        private ObservableCollection<VMMotorizedStage> mStages = new ObservableCollection<VMMotorizedStage>();
        private VMMain()
        {
            // The newest added stage always becomes the selection. An empty list clears the
            // selection.
            mStages.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    // Any add selects the last item. For example, adding a third stage selects it
                    // even if the first was selected.
                    SelectedStage = mStages.Last();
                }
                // Handles removal of the selected stage. For example, with stages A and B and B
                // selected, removing B selects A.
                if (mSelectedStage == null || !mStages.Contains(mSelectedStage))
                {
                    SelectedStage = mStages.FirstOrDefault();
                }
                if (mStages.Count == 0)
                {
                    // Writes the field directly without notification. The setter above has already
                    // been given FirstOrDefault, which is null for an empty list.
                    mSelectedStage = null;
                }
                NotifyPropertyChanged("HasStages");
            };
        }


        #region Singleton
        /// <summary>
        /// Creates the single instance on the first read. Because the constructor is private, this
        /// property is the only way to obtain one.
        /// </summary>
        public static VMMain Instance
        {
            get
            {
                if (vmMain == null)
                    vmMain = new VMMain();
                return vmMain;
            }
        }
        #endregion
    }
}

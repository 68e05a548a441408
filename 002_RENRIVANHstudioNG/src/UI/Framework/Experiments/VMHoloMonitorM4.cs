using RENRIVAN.Capture.Instrument;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// An M4 instrument as offered in the instrument list and used by assays. Property changes of
    /// the instrument are passed on.
    /// </summary>
    public class VMHoloMonitorM4 : VMBase
    {
        public IHoloMonitorM4 Model { get; }

        public string ProductName => Model.ProductName;
        public string SerialNumber => Model.SerialNumber;
        public string Name => Model.ProductName + " " + Model.SerialNumber;
        public bool IsEmulation => Model.IsEmulation;
        public bool HasMotorizedStage => Model.HasMotorizedStage;
        public bool HasFluorescenceModule => Model.HasFluorescenceModule;
        public bool HasMultipleFluorescenceChannels => Model.HasMultipleFluorescenceChannels;
        public bool HasError => Model.HasError;
        public string ErrorSummary => Model.ErrorSummary;

        public VMHoloMonitorM4(IHoloMonitorM4 model)
        {
            Model = model;
            Model.PropertyChanged += (s, e) => NotifyPropertyChanged(e.PropertyName);
        }
    }
}

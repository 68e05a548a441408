/*
 * Declares a laser controller contract that joins the hardware-component, open/close and
 * property-change contracts with temperature, PID, TEC and current properties, raw line messaging,
 * a parameter save and a cancellable current setter.
 */
using System.ComponentModel;
using System.Threading;

namespace RENRIVAN.HAL.M4Laser
{
    public interface IM4Laser : IHardwareComponent, INotifyPropertyChanged, IHardwareOpenClose
    {
        bool IsConnected { get; }
        int FirmwareRevision { get; }
        bool IsLaserOn { get; set; }
        float TargetTemperature { get; set; }
        /// <summary>
        /// Read-only, unlike the settable TargetTemperatureCompK below.
        /// </summary>
        float TargetTemperatureComp { get; }
        float TargetTemperatureCompK { get; set; }
        float BoardTemperature { get; }
        float LaserTemperature { get; }
        float LaserTemperatureMax { get; }
        float LaserTemperatureMin { get; }
        float PIDParamP { get; set; }
        float PIDParamI { get; set; }
        float PIDParamD { get; set; }
        float TEC { get; set; }
        float LaserCurrentMa { get; set; }
        float LaserMaxCurrentMa { get; }
        float CurrentScaleK { get; set; }
        float CurrentScaleM { get; set; }
        int TotalTimeOnHours { get; }
        int TotalTimeLasingHours { get; }
        bool IsPollingPaused { get; set; }
        void SaveParametersToEEPROM();
        /// <summary>
        /// Paired with ReceiveLineRaw for exchanging unparsed text lines.
        /// </summary>
        void SendLineRaw(string s);
        string ReceiveLineRaw();
        /// <summary>
        /// Unlike the LaserCurrentMa setter, this overload accepts a CancellationToken.
        /// </summary>
        void SetLaserCurrentMa(float currentMa, CancellationToken cancel);
    }
}

namespace RENRIVAN.Capture.Instrument {
	using System.ComponentModel;

	using RENRIVAN.HAL;
	using RENRIVAN.HAL.M4;
	using RENRIVAN.Capture.Feed;

	// 
	// extension of IHoloMonitor to support specific M4 functionality such as
	// the stage and fluorescence
	//
	public interface IHoloMonitorM4 : IHoloMonitor, INotifyPropertyChanged {
		/// <summary>
		/// HardwareM4 is the M4-specific hardware, next to the base Hardware.
		/// </summary>
		IHardwareM4 HardwareM4 { get; }


		//
		// obsoleted interface
		//
		bool HasMotorizedStage { get; }
		bool HasFluorescenceModule { get; } // fluorescence module exists
		bool HasMultipleFluorescenceChannels { get; } // has more than one LED

		/// <summary>
		/// These two flags are settable, unlike the read-only capability flags above.
		/// </summary>
		bool NeedCalibrationFlag { get; set; }

		bool EmulationObjectPresent { get; set; }


		/// <summary>
		/// Camera and stage are fetched by method call rather than exposed as properties.
		/// </summary>
		ICamera GetCamera ();
		IStage GetStage ();

		//
		// M4 image capture channels:
		// Devices supporting this interface may support multiple HolographicImagingChannel s and multiple FluorescenceImagingChannel s
		//
		HolographicImagingChannel GetHolographicChannel();
		FluorescenceImagingChannel GetFluorescenceChannel();

		RENRIVAN.Capture.Instrument.M4Calibrator GetCalibrator ();
	}
}

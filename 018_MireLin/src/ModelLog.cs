/*
 * Turns the main model's stream of contrast readings into one summary sample per window of about a
 * second. StartLog switches the laser on and subscribes to the main model's PropertyChanged, so
 * each "Contrast" change runs LogTick. LogTick accumulates the sum, minimum and maximum, then
 * publishes a Sample through LastSample and resets the accumulators. StopLog unsubscribes.
 * Property notifications are posted to the SynchronizationContext captured in Initialize, so
 * Initialize must run before any property is set.
 */
using System.CodeDom;

namespace MireLin {
	using System;
	using System.ComponentModel;
	using System.Threading;

	public class ModelLog : INotifyPropertyChanged {
		public ModelLog.Sample LastSample { get => sample; private set { sample = value; NotifyPropertyChanged("LastSample"); } }
		public LogStates LogState { get => logState; private set { if(logState != value) { logState = value; NotifyPropertyChanged("LogState"); } } }

		private ModelMain model;
		private float maxContrast = 0;
		private float minContrast = 1000;
		private float contrastSum = 0;
		private int contrastSampleCount = 0;
		private DateTime lasttimeStamp = DateTime.Now;
		private SynchronizationContext mEventsContext;
		private float LastTECOutput = 0;
		/// <summary>
		/// Captures the calling thread's SynchronizationContext, which NotifyPropertyChanged posts
		/// every event to.
		/// </summary>
		public void Initialize(ModelMain _model) {
			this.model = _model;
			mEventsContext = SynchronizationContext.Current;
		}
		/// <summary>
		/// Subscribes to App.modelMain rather than the model passed to Initialize, while the laser
		/// switch goes through that model.
		/// </summary>
		public void StartLog() {
			model.IsLaserOn = true;
			App.modelMain.PropertyChanged += HandleModelMainPropertyChanged;
			LogState = ModelLog.LogStates.LOGGING;
		}
		public void StopLog() {
			App.modelMain.PropertyChanged -= HandleModelMainPropertyChanged;
			LogState = ModelLog.LogStates.END;
		}
		private void HandleModelMainPropertyChanged(object sender, PropertyChangedEventArgs e) {
			switch(e.PropertyName) {
				case "Contrast":
					LogTick();
					break;
			}
		}
		/// <summary>
		/// Because notifications are posted, this runs on the context thread and reads
		/// model.Contrast at that moment rather than the value that raised the event.
		/// </summary>
		private void LogTick() {
			var timeSpan = DateTime.Now.Subtract(lasttimeStamp).TotalMilliseconds;
			float contrast;
			// Readings less than 1000 ms after the window start are accumulated. For readings 10,
			// 20 and 30 followed by a later tick, the published sample has contrast 20, min 10 and
			// max 30.
			if(timeSpan < 1000) {
				contrastSum = contrastSum + model.Contrast;
				contrastSampleCount++;
				if(minContrast > model.Contrast) {
					minContrast = model.Contrast;
				}

				if(maxContrast < model.Contrast) {
					maxContrast = model.Contrast;
				}
			} else if(contrastSampleCount == 0) {
				lasttimeStamp = DateTime.Now;
			} else {
				// The tick that closes a window is not added to the sums. A window with no samples
				// only restarts the window and publishes nothing.
				lasttimeStamp = DateTime.Now;
				contrast = contrastSum / contrastSampleCount;
				sample = new Sample();
				sample.contrast = contrast;
				sample.min = minContrast;
				sample.max = maxContrast;
				// Temperatures are offset by 23 and scaled by 10, so 25.5 becomes 25. The TEC
				// output is divided by 50, so 2500 becomes 50.
				sample.laserTemp = (model.LaserTemperature - 23) * 10;
				sample.boardTemp = (model.BoardTemperature - 23) * 10;
				sample.TEC = model.TECOutput / 50;
				LastSample = sample;
				LastTECOutput = model.TECOutput;
				contrastSum = 0;
				contrastSampleCount = 0;
				// Resetting max to 0 and min to 1000 lets the first reading of the next window
				// replace both, for readings from 0 to 1000.
				maxContrast = 0;
				minContrast = 1000;
			}
		}
		protected void NotifyPropertyChanged(string strPropertyName) {
			mEventsContext.Post(p => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p as string)), strPropertyName);
		}
		public event PropertyChangedEventHandler PropertyChanged = null;

		private Sample sample;
		private LogStates logState = LogStates.START;

		// subclassen
		public class Sample {
			public float contrast;
			public float max;
			public float min;
			public float laserTemp;
			public float boardTemp;
			public float TEC;
		}

		public enum LogStates {
			START,
			LOGGING,
			END
		}
	}
}

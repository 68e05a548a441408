using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.Reconstruction;

namespace RENRIVAN.HstudioNG.Models.Instrument.Imaging {

	/// <summary>
	/// Class that emits holographic images at a given rate.
	/// </summary>
	public class HolographicFeed : IDisposable {

		private CancellationTokenSource mCTS = new CancellationTokenSource();
		private Task mTask;

		private HolographicImagingChannel mChannel;
		private BufferBlock<HolographicFrame> mAvailableFrames;
		private int mSequenceCtr;
		private ManualResetEventSlim mNotPausedEvent;
		private IStage mStage;

		private bool mPaused;

		/// <summary>
		/// Settings that are used by the reconstructor.
		/// </summary>
		public HolographicFrameRequest Settings { get; set; }

		/// <summary>
		/// Observable of new holographic images.
		/// </summary>
		public IObservable<HolographicFrame> Frames {
			// Observers and GetNextFrameAsync take from the same block, so each frame reaches only
			// one of them.
			get { return mAvailableFrames.AsObservable(); }
		}

		/// <summary>
		/// How fast the feed should run.
		/// </summary>
		public int ThrottleFeedMs { get; set; }

		/// <summary>
		/// While this feed is paused, it will not get images anymore and not run the reconstruction.
		/// </summary>
		public bool Paused {
			get => mPaused;
			set {
				// Before StartAsync, and after a run ends, pause requests are ignored. Stage
				// events then have no effect.
				if (mTask == null || mPaused == value) { return; }
				mPaused = value;
				if (mPaused) {
					mNotPausedEvent.Reset();
				} else {
					mNotPausedEvent.Set();
				}
			}
		}
	
		/// <summary>
		/// Controls whether to enable image averaging when taking camera image.
		/// Average max 3 images, exposure time will be longer
		/// </summary>
		public bool ImageAveraging { get; set; }

		/// <summary>
		/// Creates a new holographic feed for an instrument.
		/// </summary>
		public HolographicFeed(IHoloMonitorM4 instrument) {
			mChannel = instrument.GetHolographicChannel();
			// Capacity 1 lets at most one frame wait. SendAsync in Run then stalls the loop until
			// the frame is taken, rather than dropping it.
			mAvailableFrames = new BufferBlock<HolographicFrame>(new DataflowBlockOptions { BoundedCapacity = 1 });
			mStage = instrument.GetStage();
			if (mStage != null) { mStage.PropertyChanged += HandleStagePropertyChanged; }
		}

		/// <summary>
		/// Forces this class to close the camera and stop this object.
		/// </summary>
		public void Dispose() {
			// The loop exits on its own after cancellation, and its finally frees the capture
			// buffer.
			mCTS?.Cancel();
			if (mStage != null) { mStage.PropertyChanged -= HandleStagePropertyChanged; }
		}

		/// <summary>
		/// Starts the run loop.
		/// </summary>
		public async Task StartAsync() {
			// A cancelled run that is still finishing is awaited first. A new run starts only once
			// RunAsync has cleared mTask.
			if (mTask != null && mCTS.IsCancellationRequested) {
				await StopAsync();
			}
			if (mTask == null) {
				mPaused = false;
				mCTS = new CancellationTokenSource();
				// A new event is created per run and starts signalled, so the first capture is not
				// blocked.
				mNotPausedEvent = new ManualResetEventSlim(initialState: true);
				mTask = RunAsync(mCTS.Token);
			}
		}

		/// <summary>
		/// Stops the feed streaming.
		/// </summary>
		public async Task StopAsync() {
			if (mTask != null) {
				mCTS.Cancel();
				// This does not throw on cancellation, because RunAsync catches it.
				await mTask;
			}
		}

		/// <summary>
		/// Receives the next frame.
		/// </summary>
		public Task<HolographicFrame> GetNextFrameAsync(CancellationToken cancel) {
			return mAvailableFrames.ReceiveAsync(cancel);
		}

		/// <summary>
		/// Async code that runs the capture-reconstruction process.
		/// </summary>
		private async Task RunAsync(CancellationToken cancel) {
			try {
				Console.WriteLine($"{nameof(HolographicFeed)}: Starting feed");
				// run within a new task to guarantee that we got a another thread to run on
				await Task.Run(() => Run(cancel));
			} catch (OperationCanceledException) {
			} catch (Exception ex) {
				Console.WriteLine($"{nameof(HolographicFeed)}: Caught error " + ex);
			} finally {
				Console.WriteLine($"{nameof(HolographicFeed)}: Exiting feed");
				// Clearing this is what lets StartAsync begin a new run.
				mTask = null;
			}
		}

		/// <summary>
		/// The code that is actually doing the work of getting the image and do the reconstruction.
		/// </summary>
		private async Task Run(CancellationToken cancel) {
			// Create one buffer and reuse it for every image.
			var bufferSize = mChannel.GetCameraBufferSize();
			// One buffer serves every frame. Images over it have no free action, so it lives until
			// the loop ends.
			var unmanagedBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferSize);
			try {
				while (true) {
					cancel.ThrowIfCancellationRequested();
					// This blocks the worker thread while paused. Cancellation releases it with
					// OperationCanceledException.
					mNotPausedEvent.Wait(cancel);

					double remainingDelay;
					double processingMs;
					HolographicFrame frame;
					ImageData cameraImage;
					if (ImageAveraging) {
						cameraImage = mChannel.GetCameraAvgImage(unmanagedBuffer, bufferSize, false);
					} else {
						cameraImage = mChannel.GetCameraImage(unmanagedBuffer, bufferSize, false);
					}
					using (var image = cameraImage) {
						if (image == null) {
							// A failed capture ends the whole feed. RunAsync logs the error and
							// clears mTask.
							throw new InvalidOperationException("Camera returns null");
						}
						// The timer starts after the capture, so processingMs covers
						// reconstruction but not exposure.
						var start = DateTime.Now;

						// Measure how long the image capturing and processing actually takes
						frame = new HolographicFrame {
							Request = Settings,
							CapturedAt = DateTime.Now,
							SequenceNo = mSequenceCtr++
						};
						cancel.ThrowIfCancellationRequested();
						// A new reconstructor per frame picks up the latest calibration and
						// background image.
						var reconstructor = mChannel.GetReconstructor();
						frame.Result = reconstructor.Calculate(image, frame.Request);
						frame.CalculatedAt = DateTime.Now;
						var processingTime = DateTime.Now - start;
						processingMs = processingTime.TotalMilliseconds;
					}
					cancel.ThrowIfCancellationRequested();

					// While we are paused, no new frame will be pushed
					if (Paused) { continue; }

					// Wait until someone is receiving the frame, or new stuff will disappear!!
					await mAvailableFrames.SendAsync(frame, cancel);

					// Wait until the minimum time passed so we don't run faster than expected.
					remainingDelay = ((double)ThrottleFeedMs) - processingMs;
					// Example: a 200 ms throttle with 150 ms of processing waits 50 ms. With 250
					// ms of processing there is no wait.
					if (remainingDelay > 0.0) {
						await Task.Delay(TimeSpan.FromMilliseconds(remainingDelay), cancel);
					}
				}
			} finally {
				if (unmanagedBuffer != IntPtr.Zero) {
					System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedBuffer);
				}
			}
		}

		private void HandleStagePropertyChanged(object sender, PropertyChangedEventArgs e) {
			// Leaving position pauses the feed and arriving resumes it.
			if (e.PropertyName == nameof(mStage.InPosition)) {
				Paused = !mStage.InPosition;
			}
		}

		/// <summary>
		/// Holographic image that was produced by reconstruction.
		/// </summary>
		public class HolographicFrame {
			/// <summary>
			/// The request that was used by the reconstructor to produce the result.
			/// </summary>
			public HolographicFrameRequest Request;
			/// <summary>
			/// The reconstructed image.
			/// </summary>
			public HolographicFrameResult Result;
			/// <summary>
			/// When the image was created. May be slightly different than the image metadata.
			/// </summary>
			public DateTime CapturedAt;
			/// <summary>
			/// When the reconstruction was done.
			/// </summary>
			public DateTime CalculatedAt;
			/// <summary>
			/// Increments with every frame.
			/// </summary>
			public int SequenceNo;
		}

	}

}

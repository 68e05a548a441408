/*
 * Runs a continuous capture-and-reconstruct loop on a background task and hands each reconstructed
 * hologram to consumers through a one-slot dataflow buffer, which can be read either as an
 * observable or by awaiting the next frame. StartAsync and StopAsync control the loop through a
 * cancellation token, while a manual-reset event pauses it without tearing it down, and stage
 * position changes drive that pause. CaptureSingleAsync takes one frame outside the loop using its
 * own unmanaged buffer. Both paths share the sequence counter and stamp each frame with the
 * Settings request in effect when it was captured, so consumers can discard frames made with stale
 * settings.
 */
namespace RENRIVAN.Capture.Feed
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Threading.Tasks.Dataflow;
    using RENRIVAN.Capture.Instrument;
    using RENRIVAN.Common;
    using RENRIVAN.HAL;
    using RENRIVAN.Reconstruction;

    public class HolographicFeed : IDisposable
    {
        private Task mTask;

        /// <summary>
        /// Replaced by a fresh source on every start, so a token already cancelled by Dispose or
        /// StopAsync does not stop a later run.
        /// </summary>
        private CancellationTokenSource mCTS = new CancellationTokenSource();

        private HolographicImagingChannel mChannel;

        /// <summary>
        /// BoundedCapacity of 1 means the loop's SendAsync waits until the single queued frame has
        /// been taken, so a slow consumer slows capture instead of letting frames pile up.
        /// </summary>
        private BufferBlock<HolographicFrame> mAvailableFrames;

        private int mSequenceCtr;

        /// <summary>
        /// Created signalled in StartAsync; Run blocks on it before every capture while Paused is
        /// true.
        /// </summary>
        private ManualResetEventSlim mNotPausedEvent;

        private IStage mStage;

        private bool mPaused;

        public HolographicFeed(IHoloMonitorM4 instrument)
        {
            mChannel = instrument.GetHolographicChannel();

            mAvailableFrames = new BufferBlock<HolographicFrame>(
                new DataflowBlockOptions()
                {
                    BoundedCapacity = 1,
                });

            mStage = instrument.GetStage();
            // Without a stage the feed never pauses itself and single captures do not wait for
            // positioning.
            if (mStage != null)
            {
                mStage.PropertyChanged += HandleStagePropertyChanged;
            }
        }

        public HolographicFrameRequest Settings { get; set; }

        public IObservable<HolographicFrame> Frames => mAvailableFrames.AsObservable();

        public int ThrottleFeedMs { get; set; }

        public bool Paused
        {
            get => mPaused;
            set
            {
                // Changes are ignored while no loop is running, because the pause event only
                // exists once StartAsync has created it; StartAsync also resets the flag to false.
                if (mTask != null && mPaused != value)
                {
                    mPaused = value;
                    if (mPaused)
                    {
                        mNotPausedEvent.Reset();
                    }
                    else
                    {
                        mNotPausedEvent.Set();
                    }
                }
            }
        }

        public bool ImageAveraging { get; set; }

        public HolographicReconstructSettings ReconstructSettings
        {
            get 
            { 
                return mChannel.ReconstructSettings; 
            }
            set
            { 
                mChannel.ReconstructSettings = value; 
            }
        }

        public void Dispose()
        {
            // Cancels the loop without awaiting it; the task clears itself when Run unwinds.
            mCTS?.Cancel();

            if (mStage != null)
            {
                mStage.PropertyChanged -= HandleStagePropertyChanged;
            }
        }

        public async Task StartAsync()
        {
            // A task still present after cancellation is still unwinding, so it is awaited first;
            // otherwise the null check below would skip starting a new loop. If the loop is
            // running and not cancelled, the call does nothing.
            if (mTask != null && mCTS.IsCancellationRequested)
            {
                await StopAsync();
            }

            if (mTask == null)
            {
                mPaused = false;
                mCTS = new CancellationTokenSource();
                mNotPausedEvent = new ManualResetEventSlim(true);
                // RunAsync sets mTask back to null in its finally block, which is what lets a
                // later StartAsync begin again.
                mTask = RunAsync(mCTS.Token);
            }
        }

        public async Task StopAsync()
        {
            if (mTask != null)
            {
                mCTS.Cancel();
                // Returns once Run has exited and freed its buffer; cancellation surfaces inside
                // RunAsync and is caught there, so this await does not throw for it.
                await mTask;
            }
        }

        public async Task<HolographicFrame> GetNextFrameAsync(CancellationToken cancel)
        {
            // Takes from the same buffer that the loop fills and Frames exposes; throws
            // OperationCanceledException if the token fires first.
            var frame = await mAvailableFrames.ReceiveAsync(cancel);
            return frame;
        }

        public async Task<HolographicFrame> CaptureSingleAsync()
        {
            IntPtr cameraBuffer = IntPtr.Zero;
            HolographicFrame frame = null;
            // Waits up to five polls of 50 ms, about 250 ms, for the stage to settle; if it is
            // still out of position afterwards no capture is made and null is returned.
            if (mStage != null && !mStage.InPosition)
            {
                var nbrWaitingAttempts = 5;
                for (var waitingAttempt = 0; waitingAttempt < nbrWaitingAttempts && !mStage.InPosition; waitingAttempt++)
                {
                    await Task.Delay(50);
                }
            }

            if (mStage == null || mStage.InPosition)
            {
                try
                {
                    int cameraBufferSize = mChannel.GetCameraBufferSize();
                    // A per-call buffer, so a single capture does not share memory with the
                    // running loop; the finally block frees it even when the camera or
                    // reconstruction throws.
                    cameraBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(cameraBufferSize);

                    ImageData cameraImage = null;
                    if (ImageAveraging)
                    {
                        cameraImage = await Task.Run(() => mChannel.GetCameraAvgImage(cameraBuffer, cameraBufferSize));
                    }
                    else
                    {
                        cameraImage = await Task.Run(() => mChannel.GetCameraImage(cameraBuffer, cameraBufferSize));
                    }
                    if (cameraImage == null)
                    {
                        throw new InvalidOperationException("Camera returns null");
                    }
                    // The raw image is disposed once reconstruction has produced its result; the
                    // unmanaged buffer itself is freed in the finally below.
                    using (cameraImage)
                    {
                        frame = new HolographicFrame
                        {
                            Request = this.Settings,
                            CapturedAt = DateTime.Now,
                            SequenceNo = mSequenceCtr++,
                        };

                        // Reconstruction runs on the caller's context here, unlike the camera read
                        // above, which is moved to the thread pool.
                        frame.Result = mChannel.GetReconstructor().Calculate(cameraImage, frame.Request);
                        frame.CalculatedAt = DateTime.Now;
                    }
                }
                finally
                {
                    if (cameraBuffer != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(cameraBuffer);
                    }
                }
            }

            return frame;
        }

        private async Task RunAsync(CancellationToken cancel)
        {
            try
            {
                Console.WriteLine("HolographicFeed: Starting feed");
                // Task.Run unwraps the async Run, so this await lasts for the whole loop and any
                // exception it throws lands in the catches below.
                await Task.Run(() => Run(cancel));
            }
            catch (OperationCanceledException)
            {
                // Just stop
            }
            catch (Exception ex)
            {
                Console.WriteLine("HolographicFeed: Caught error " + ex.ToString());
            }
            finally
            {
                Console.WriteLine("HolographicFeed: Exiting feed");
                // Clearing the task marks the feed stopped, which both StartAsync and the Paused
                // setter check.
                mTask = null;
            }
        }

        private async Task Run(CancellationToken cancel)
        {
            int bufferSize = mChannel.GetCameraBufferSize();
            // One buffer is allocated for the whole loop and reused by every capture; it is freed
            // only when the loop exits.
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferSize);
            try
            {
                while (true)
                {
                    cancel.ThrowIfCancellationRequested();

                    // Blocks while paused; passing the token lets StopAsync or Dispose still end a
                    // paused loop, because Wait then throws OperationCanceledException.
                    mNotPausedEvent.Wait(cancel);

                    ImageData rawFrameImageData = null;
                    if (ImageAveraging)
                    {
                        rawFrameImageData = mChannel.GetCameraAvgImage(buffer, bufferSize);
                    }
                    else
                    {
                        rawFrameImageData = mChannel.GetCameraImage(buffer, bufferSize);
                    }
                    // A failed camera read ends the loop: RunAsync logs the exception and the task
                    // clears itself, so the feed has to be started again.
                    if (rawFrameImageData == null)
                    {
                        throw new InvalidOperationException("Camera returns null");
                    }

                    HolographicFrame frame;
                    double frameProcessingTimeMs;
                    try
                    {
                        // The timer starts after the camera read, so frameProcessingTimeMs covers
                        // frame setup and reconstruction only, not capture.
                        var before = DateTime.Now;
                        frame = new HolographicFrame
                        {
                            Request = Settings,
                            CapturedAt = DateTime.Now,
                            SequenceNo = mSequenceCtr++,
                        };
                        cancel.ThrowIfCancellationRequested();

                        HolographicReconstructor reconstructor;
                        reconstructor = mChannel.GetReconstructor();
                        frame.Result = reconstructor.Calculate(rawFrameImageData, frame.Request);
                        frame.CalculatedAt = DateTime.Now;

                        TimeSpan reconstructionTime = DateTime.Now - before;
                        frameProcessingTimeMs = reconstructionTime.TotalMilliseconds;
                    }
                    finally
                    {
                        // Disposed whether reconstruction succeeded, threw, or was cut short by
                        // cancellation.
                        rawFrameImageData?.Dispose();
                    }
                    
                    cancel.ThrowIfCancellationRequested();

                    // The stage may have started moving during reconstruction; such frames are
                    // dropped and their result images disposed here because no consumer will
                    // receive them.
                    if (Paused)
                    {
                        frame.Result.ImageData.Dispose();
                        frame.Result.SourceHologram?.Dispose();
                        continue;
                    }

                    await mAvailableFrames.SendAsync(frame, cancel);

                    // For example, with ThrottleFeedMs at 200 and 150 ms of processing the loop
                    // waits 50 ms more; processing longer than 200 ms gives no delay. Time spent
                    // waiting in SendAsync is not subtracted.
                    var throttleMs = ThrottleFeedMs - frameProcessingTimeMs;

                    if (throttleMs > 0)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(throttleMs), cancel);
                    }
                }
            }
            finally
            { 
                if (buffer != IntPtr.Zero)
                { 
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// The class holds the request and the (future) result of the calculation
        /// </summary>
        public class HolographicFrame
        {
            /// <summary>
            /// The settings snapshot this frame was made with, which consumers compare against the
            /// current settings.
            /// </summary>
            public HolographicFrameRequest Request;

            public HolographicFrameResult Result;

            public DateTime CapturedAt;

            public DateTime CalculatedAt;

            public int SequenceNo;
        }

        /// <summary>
        /// Pauses the loop whenever the stage reports it is not in position and resumes it when it
        /// is; only the InPosition property is considered.
        /// </summary>
        private void HandleStagePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "InPosition")
            {
                Paused = !mStage.InPosition;
            }
        }
    }
}

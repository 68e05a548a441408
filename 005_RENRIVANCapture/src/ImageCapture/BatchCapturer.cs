/*
 * Runs a list of image captures one after another in the order given. It reports an "Image
 * n/total" progress message before each capture and a tick after it, then raises ImageCaptured.
 * Captures are popped as they run, so a second ExecuteAsync finds the stack empty and only reports
 * 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;

namespace RENRIVAN.Capture.ImageCapture
{
    public class BatchCapturer
    {
        private Stack<IImageCapture> mCaptures;

        public event Action<IImageCapture> ImageCaptured;

        public BatchCapturer(IEnumerable<IImageCapture> captures)
        {
            // Reversing before pushing makes the first element of the input the first one popped.
            this.mCaptures = new Stack<IImageCapture>(captures.Reverse());
        }

        public async Task ExecuteAsync(CancellationToken cancel, IProgress<ProgressToken> captureProgress)
        {
            ProgressGenerator pg = new ProgressGenerator(captureProgress);

            int ctr = 0;
            int total = mCaptures.Count;

            pg.PrepareTicks(total,100);

            while (mCaptures.Any())
            {
                // The capture is popped before the cancellation check, so a cancelled one is
                // dropped without running.
                IImageCapture capture = mCaptures.Pop();
                cancel.ThrowIfCancellationRequested();
                pg.Report("Image " + (++ctr).ToString() + "/" + total.ToString());
                await capture.CaptureAsync(cancel);
                pg.Tick();
                ImageCaptured?.Invoke(capture);
            }
            pg.Report(100);
        }
    }
}

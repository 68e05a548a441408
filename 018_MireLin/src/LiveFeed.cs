using RENRIVANCameraAccess;
using RENRIVAN.Capture.Instrument.Laser;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace MireLin
{
    /// <summary>
    /// Grabs frames from CR.Camera on a background thread and works out the contrast of each. A
    /// new frame is announced by NewFrame on the context the feed was created on; GetFrame then
    /// hands it out, and the next frame is grabbed after that. While paused, no frame is grabbed,
    /// so the camera is free for others (the scan takes its own snapshots).
    /// </summary>
    public class LiveFeed
    {
        public event Action NewFrame;

        private readonly object mLock = new object();
        private readonly SynchronizationContext mEventsContext = SynchronizationContext.Current;
        private readonly AutoResetEvent mFrameTaken = new AutoResetEvent(false);
        private Thread mThread;
        private volatile bool mStop;
        private volatile bool mPaused;

        private byte[] mFrame;
        private DateTime mFrameTime;
        private float mContrast;

        public void Start()
        {
            mFrame = new byte[CR.Camera.width * CR.Camera.height];
            mStop = false;
            mThread = new Thread(Run) { IsBackground = true, Name = "LiveFeed" };
            mThread.Start();
        }

        /// <summary>
        /// Ends the grabbing and waits for the grab thread.
        /// </summary>
        public void Stop()
        {
            mStop = true;
            mFrameTaken.Set();
            mThread?.Join();
            mThread = null;
        }

        /// <summary>
        /// Returns once a grab in progress has finished.
        /// </summary>
        public void Pause()
        {
            lock (mLock)
            {
                mPaused = true;
            }
        }

        public void Resume()
        {
            mPaused = false;
        }

        /// <summary>
        /// Copies the latest frame into bitmap (8 bits a pixel, the camera's size) and gives its
        /// time and contrast.
        /// </summary>
        public void GetFrame(WriteableBitmap bitmap, ref DateTime timeStamp, ref float contrast)
        {
            lock (mLock)
            {
                bitmap.WritePixels(new Int32Rect(0, 0, CR.Camera.width, CR.Camera.height), mFrame, CR.Camera.width, 0);
                timeStamp = mFrameTime;
                contrast = mContrast;
            }
            mFrameTaken.Set();
        }

        private unsafe void Run()
        {
            while (!mStop)
            {
                bool grabbed = false;
                lock (mLock)
                {
                    if (!mPaused)
                    {
                        fixed (byte* frame = mFrame)
                        {
                            grabbed = ((IDSuEye)CR.Camera).TakeSnapshot(new IntPtr(frame), false) == 1;
                        }
                        if (grabbed)
                        {
                            mFrameTime = DateTime.Now;
                            mContrast = OldM4LaserCalibrator.CalculateContrastValue(mFrame, CR.Camera.width, CR.Camera.height);
                        }
                    }
                }

                if (grabbed)
                {
                    if (mEventsContext != null)
                        mEventsContext.Post(p => NewFrame?.Invoke(), null);
                    else
                        NewFrame?.Invoke();
                    // The next frame waits until this one is taken, or a second at most.
                    mFrameTaken.WaitOne(1000);
                }
                else
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}

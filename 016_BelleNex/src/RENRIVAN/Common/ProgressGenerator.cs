using System;

namespace RENRIVAN.Common
{
    /// <summary>
    /// Turns the steps of a job into progress values of 0 to 100 on an IProgress of ProgressToken
    /// or of int. Report sets a value directly. ObserveTo, ObserveAmount and ObserveTicks choose
    /// the part of the range the next piece of work covers; NewTokenProgress and NewIntProgress
    /// hand that part to the work, whose own 0 to 100 then fills it, and the generator's own steps
    /// go on after it. PrepareTicks splits the way from the current value to a target, taken
    /// within the chosen part, into equal ticks.
    /// A token carries the last operation text given; null means no text was given, so the
    /// receiver keeps its own.
    /// </summary>
    public class ProgressGenerator
    {
        private readonly object mLock = new object();
        private readonly IProgress<ProgressToken> mTokenProgress;
        private readonly IProgress<int> mIntProgress;

        private double mCurrent;
        private string mOperation;
        private double mPartStart;
        private double mPartEnd = 100;
        private double mTickStart;
        private double mTickEnd;
        private int mTickCount;
        private int mTicks;

        public ProgressGenerator(IProgress<ProgressToken> progress)
        {
            mTokenProgress = progress;
        }

        public ProgressGenerator(IProgress<int> progress)
        {
            mIntProgress = progress;
        }

        /// <summary>
        /// Where the generator stands: the last value, or the start of the chosen part when that
        /// lies further on.
        /// </summary>
        private double Position
        {
            get { return Math.Max(mCurrent, mPartStart); }
        }

        public void Report(int progress)
        {
            lock (mLock)
            {
                mCurrent = progress;
            }
            Send();
        }

        public void Report(string operation)
        {
            lock (mLock)
            {
                mOperation = operation;
            }
            Send();
        }

        public void Report(int progress, string operation)
        {
            lock (mLock)
            {
                mCurrent = progress;
                mOperation = operation;
            }
            Send();
        }

        /// <summary>
        /// Splits the way from the current position to toProgress into ticks equal steps.
        /// toProgress is taken within the part chosen by the last Observe call, so 100 is its end.
        /// </summary>
        public void PrepareTicks(int ticks, int toProgress)
        {
            lock (mLock)
            {
                mTickStart = Position;
                mTickEnd = mPartStart + (mPartEnd - mPartStart) * toProgress / 100.0;
                mTickCount = ticks;
                mTicks = 0;
            }
        }

        public void Tick(int ticks = 1)
        {
            lock (mLock)
            {
                mTicks += ticks;
                mCurrent = TickValue(mTicks);
            }
            Send();
        }

        public void Tick(string operation, int ticks)
        {
            lock (mLock)
            {
                mOperation = operation;
                mTicks += ticks;
                mCurrent = TickValue(mTicks);
            }
            Send();
        }

        /// <summary>
        /// The next piece of work runs from the current position up to progress.
        /// </summary>
        public ProgressGenerator ObserveTo(int progress)
        {
            lock (mLock)
            {
                mPartStart = Position;
                mPartEnd = progress;
            }
            return this;
        }

        /// <summary>
        /// The next piece of work covers amount from the current position.
        /// </summary>
        public ProgressGenerator ObserveAmount(int amount)
        {
            lock (mLock)
            {
                mPartStart = Position;
                mPartEnd = mPartStart + amount;
            }
            return this;
        }

        /// <summary>
        /// The next piece of work covers the next ticks of those prepared; they count as ticked.
        /// </summary>
        public ProgressGenerator ObserveTicks(int ticks)
        {
            lock (mLock)
            {
                mPartStart = TickValue(mTicks);
                mTicks += ticks;
                mPartEnd = TickValue(mTicks);
            }
            return this;
        }

        public IProgress<ProgressToken> NewTokenProgress()
        {
            return HandOver();
        }

        public IProgress<int> NewIntProgress()
        {
            return HandOver();
        }

        private PartProgress HandOver()
        {
            lock (mLock)
            {
                var part = new PartProgress(this, mPartStart, mPartEnd);
                mPartStart = mPartEnd;
                mPartEnd = 100;
                return part;
            }
        }

        private double TickValue(int ticks)
        {
            if (mTickCount <= 0)
                return mTickStart;
            return mTickStart + (mTickEnd - mTickStart) * Math.Min(ticks, mTickCount) / mTickCount;
        }

        private void ReportPart(double start, double end, int progress, string operation)
        {
            lock (mLock)
            {
                mCurrent = start + (end - start) * progress / 100.0;
                if (operation != null)
                    mOperation = operation;
            }
            Send();
        }

        private void Send()
        {
            int progress;
            string operation;
            lock (mLock)
            {
                progress = (int)Math.Round(mCurrent);
                operation = mOperation;
            }
            if (mTokenProgress != null)
                mTokenProgress.Report(new ProgressToken { Progress = progress, Operation = operation });
            else if (mIntProgress != null)
                mIntProgress.Report(progress);
        }

        /// <summary>
        /// Maps the 0 to 100 of a piece of work onto the part of the generator it was given.
        /// </summary>
        private class PartProgress : IProgress<ProgressToken>, IProgress<int>
        {
            private readonly ProgressGenerator mOwner;
            private readonly double mStart;
            private readonly double mEnd;

            public PartProgress(ProgressGenerator owner, double start, double end)
            {
                mOwner = owner;
                mStart = start;
                mEnd = end;
            }

            public void Report(ProgressToken value)
            {
                mOwner.ReportPart(mStart, mEnd, value.Progress, value.Operation);
            }

            public void Report(int value)
            {
                mOwner.ReportPart(mStart, mEnd, value, null);
            }
        }
    }

    /// <summary>
    /// Passes int progress on as tokens without operation text.
    /// </summary>
    public class IntProgress : IProgress<int>
    {
        private readonly IProgress<ProgressToken> mProgress;

        public IntProgress(IProgress<ProgressToken> progress)
        {
            mProgress = progress;
        }

        public void Report(int value)
        {
            mProgress?.Report(new ProgressToken { Progress = value });
        }
    }
}

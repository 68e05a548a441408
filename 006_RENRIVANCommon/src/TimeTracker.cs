using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.Common
{
    /// <Summary>
    ///TimeTracker act as a Observable collections of TrackerEstimatedTime and accumulate the collection when Tick() is invoked;
    ///Observers are belong to TimeReporter, when Tick() is invoked, the TimeTracker will issue a notification.
    ///TimeReporter observer will be updated and can give a report to the client to refresh the UI by directly binding to the report.
    ///Note that avoid to use thread.sleep to check for updating TimeTracker and TimeReporter, this will make thread to sleep for a while and miss the currect time frame.
    /// </Summary>
    /// 

    public abstract class BaseTimeTracker : IBaseTimeTracker
    {
        /// <summary>
        /// Holds FILETIME stamps in 100 ns units. The first is taken at construction or reset, so
        /// Count is always CurrentTick + 1.
        /// </summary>
        private List<long> mTrackList;
        private int mMaxTick;
        private int mCurrentTick;
        protected List<long> TrackList { get { return mTrackList; } }
        public int MaxTick { get { return mMaxTick; } }
        public int CurrentTick { get { return mCurrentTick; } }

        public BaseTimeTracker(int totalTick)
        {
            mMaxTick = totalTick;
            if (TrackList == null)
            {
                mTrackList = new List<long>();
                mCurrentTick = 0;
            }
            // GetCurrentTime is virtual and is called here, before any derived constructor body
            // runs, so overrides must not rely on derived fields.
            InitTick();
        }

        private void InitTick()
        {
            TrackList.Add(GetCurrentTime());
        }

        public void AddTick()
        {
            TrackList.Add(GetCurrentTime());
            mCurrentTick++;
        }
        /// <summary>
        /// Starts a new baseline at the current time and keeps MaxTick.
        /// </summary>
        public void Reset()
        {
            TrackList.Clear();
            mCurrentTick = 0;
            InitTick();
        }
        /// <summary>
        /// Same as Reset(), but with a new MaxTick.
        /// </summary>
        public void Reset(int totalTick)
        {
            mMaxTick = totalTick;
            TrackList.Clear();
            mCurrentTick = 0;
            InitTick();
        }
        public long GetLapTime()
        {
            int totalListNumber = TrackList.Count;
            // Time from the baseline stamp to the latest one.
            return CalculateTime(TrackList.ElementAt(totalListNumber - 1) - TrackList.ElementAt(0));
        }
        public long GetAverageTime()
        {
            if (TrackList.Count > 0)
            {
                if (GetLapTime() > 0 && mCurrentTick > 0)
                {
                    // Example: 4 ticks over 2 s give a lap of 20,000,000 and an average of
                    // 5,000,000 per tick.
                    return GetLapTime() / mCurrentTick;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }

        private long CalculateTime(long tDiff)
        {
            return tDiff;
        }
        //This virtual function only for unit test
        protected virtual long GetCurrentTime()
        {
            return DateTime.UtcNow.ToFileTimeUtc();
        }
    }

    /// <summary>
    /// Each Tick pushes a fresh estimate to subscribers up to MaxTick; the first Tick after that
    /// completes and drops them.
    /// </summary>
    public class TimeTracker : BaseTimeTracker, IObservable<TrackerEstimatedTime>, ITimeTracker
    {
        public IEstimatedTime Report
        {
            get { return mEstimatedTime; }
        }

        private object mLock = new object();
        private IEstimatedTime mEstimatedTime;
        private IEstimatedTime mNullEstimate;
        private List<IObserver<TrackerEstimatedTime>> observers;

        public TimeTracker(int maxTick) :
            base(maxTick)
        {
            observers = new List<IObserver<TrackerEstimatedTime>>();
            TrackerInit(maxTick);
        }
        private void TrackerInit(int maxTick)
        {
            GetAverageTime();
            // Report returns this zero estimate until the first Tick.
            mNullEstimate = new TrackerEstimatedTime(0, 0, maxTick);
            mEstimatedTime = mNullEstimate;
        }
        //IObservable
        public IDisposable Subscribe(IObserver<TrackerEstimatedTime> observer)
        {
            lock (mLock)
            {
                // Duplicate subscriptions are ignored, but each call still returns its own
                // unsubscriber for the same observer.
                if (!observers.Contains(observer))
                {
                    observers.Add(observer);
                }
                return new Unsubscriber(observers, observer) { SyncRoot = mLock };
            }
        }

        private class Unsubscriber : IDisposable
        {
            private List<IObserver<TrackerEstimatedTime>> _observers;
            private IObserver<TrackerEstimatedTime> _observer;
            public object SyncRoot = new object();

            public Unsubscriber(List<IObserver<TrackerEstimatedTime>> observers, IObserver<TrackerEstimatedTime> observer)
            {
                _observers = observers;
                _observer = observer;
            }

            public void Dispose()
            {
                lock (SyncRoot)
                {
                    if ((_observer != null) && (_observers.Contains(_observer)))
                    {
                        _observers.Remove(_observer);
                    }
                }
            }
        }

        public void Tick()
        {
            lock (mLock)
            {
                // Only MaxTick ticks are counted. The call after that ends the transmission
                // instead, so completion needs MaxTick + 1 calls.
                if (CurrentTick < MaxTick)
                {
                    AddTick();
                    var tempEstimatedTime = new TrackerEstimatedTime(GetAverageTime(), CurrentTick, MaxTick);
                    mEstimatedTime = tempEstimatedTime;
                    if (observers.Any())
                    {
                        // The list is enumerated directly here, so observers must not unsubscribe
                        // from inside OnNext.
                        foreach (var observer in observers)
                        {
                            observer.OnNext(tempEstimatedTime);
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // Monitor locks are re-entrant, so EndTransmission can take mLock again here.
                    EndTransmission();
                }
            }
        }
        public void EndTransmission()
        {
            lock (mLock)
            {
                if (observers.Any())
                {
                    // Iterates a copy because OnCompleted may remove its observer from the list,
                    // as TimeReporter does.
                    foreach (var observer in observers.ToArray())
                    {
                        // Skips observers already removed during an earlier OnCompleted.
                        if (observers.Contains(observer))
                        {
                            observer.OnCompleted();
                        }
                    }
                    // Clear the observers list.
                    observers.Clear();
                }
            }
        }
    }

    /* Consumer that reponses to TimeTracker's tick by updates mEstimate.
     * It will use iobserver of subscribe to improve. */
    public class TimeReporter : IObserver<TrackerEstimatedTime>
    {
        /* Give time reports only if the time reporter has subscribed. */
        public IEstimatedTime Report
        {
            get
            {
                if (mIsSubscribed)
                {
                    return mEstimatedTime;
                }
                else
                {
                    return mNullEstimate;
                }
            }
        }

        private object mLock = new object();
        private IDisposable mUnsubscriber;
        private bool mIsSubscribed;
        private IEstimatedTime mEstimatedTime;
        /// <summary>
        /// Serves as Report before Subscribe; all its times are zero.
        /// </summary>
        private IEstimatedTime mNullEstimate = new TrackerEstimatedTime(0, 0, 0);
        private string mName;

        public TimeReporter(string name)
        {
            lock (mLock)
            {
                mName = name;
            }
        }

        public string Name
        {
            get { return mName; }
        }

        public virtual void Subscribe(IObservable<TrackerEstimatedTime> provider)
        {
            lock (mLock)
            {
                if (provider != null)
                {
                    // IObservable provide Subscribe as Observable service
                    // IDisposable use to remove unused observable
                    mUnsubscriber = provider.Subscribe(this);
                    // Stays true after OnCompleted, so Report keeps returning the last estimate.
                    mIsSubscribed = true;
                }
                else
                {
                    // A null provider marks the reporter unsubscribed but keeps any earlier
                    // unsubscriber.
                    mIsSubscribed = false;
                }
            }
        }

        /* OnCompleted will be called when the TimeTracker stop tick.
         * This will use when all memory is going to free.
         */
        public virtual void OnCompleted()
        {
            lock (mLock)
            {
                Unsubscribe();
            }
        }

        /// <summary>
        /// Errors from the provider are ignored.
        /// </summary>
        public virtual void OnError(Exception e)
        {
        }

        /* OnNext will be called when the TimeTracker is ticks */
        public virtual void OnNext(TrackerEstimatedTime value)
        {
            lock (mLock)
            {
                mEstimatedTime = value;
            }
        }

        /* Unsubscribe is used for onComplete case */
        public virtual void Unsubscribe()
        {
            IDisposable unsubscriber;
            lock (mLock)
            {
                // Requires an earlier Subscribe with a provider; mUnsubscriber is null before
                // that.
                unsubscriber = mUnsubscriber;
            }
            // Disposed outside mLock: it takes the tracker's lock, which Tick holds while OnNext
            // waits for mLock.
            unsubscriber.Dispose();
        }
    }
}

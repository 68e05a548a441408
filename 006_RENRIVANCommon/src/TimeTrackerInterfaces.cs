using System;

namespace RENRIVAN.Common
{
    /// <summary>
    /// Counts ticks against a total and times them.
    /// </summary>
    public interface IBaseTimeTracker
    {
        int MaxTick { get; }
        int CurrentTick { get; }
        void AddTick();
        void Reset();
        void Reset(int totalTick);
        long GetLapTime();
        long GetAverageTime();
    }

    /// <summary>
    /// A tick counter that keeps an estimate of the time left.
    /// </summary>
    public interface ITimeTracker
    {
        IEstimatedTime Report { get; }
        void Tick();
        void EndTransmission();
    }

    /// <summary>
    /// Times estimated from the average time of a tick.
    /// </summary>
    public interface IEstimatedTime
    {
        TimeSpan AverageTime { get; }
        TimeSpan TimeLeft { get; }
        TimeSpan TotalTime { get; }
        int CurrentTick { get; }
        int TotalTick { get; }
        string DefaultTimeSpanToString(TimeSpan ts);
        string CustomTimeSpanToString(Func<TimeSpan, string> func, TimeSpan ts);
    }
}

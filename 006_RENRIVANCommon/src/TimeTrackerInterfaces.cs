using System;

namespace RENRIVAN.Common
{
    /// <summary>
    /// Counts ticks against a total and times them.
    /// </summary>
    public interface IBaseTimeTracker
    {
    }

    /// <summary>
    /// A tick counter that keeps an estimate of the time left.
    /// </summary>
    public interface ITimeTracker
    {
        IEstimatedTime Report { get; }
    }

    /// <summary>
    /// Times estimated from the average time of a tick.
    /// </summary>
    public interface IEstimatedTime
    {
        TimeSpan TimeLeft { get; }
        string DefaultTimeSpanToString(TimeSpan ts);
    }
}

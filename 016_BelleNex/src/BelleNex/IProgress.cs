/*
 * Declares a generic event delegate, a contravariant progress interface, and a
 * progress-with-operation struct.
 */
using System;

namespace BelleNex
{
    [Serializable]
    public delegate void EventHandler<TEventArgs>(object sender, TEventArgs e);

    public interface IProgress<in T>
    {
        void Report(T value);
    }
}

namespace RENRIVAN.Common
{
    public struct ProgressToken { public int Progress; public String Operation; }
}

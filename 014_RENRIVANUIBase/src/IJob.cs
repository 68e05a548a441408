/*
 * Describes running work for display, with title, current operation and progress, and two levels
 * of stopping it: Cancel and ForceCancel.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace RENRIVAN.UIBase
{
    public interface IJob : INotifyPropertyChanged
    {
        Task Task { get; }
        string Title { get; }
        string Operation { get; }
        int Progress { get; }

        bool Cancellable { get; }
        bool IsCancelling { get; }
        void Cancel();
        bool IsForcedCancelling { get; }
        void ForceCancel();
    }
}

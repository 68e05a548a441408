/*
 * Controls a dialog for a job; Show may be delayed and returns the control for chaining, and
 * WhenShown and WhenClosed can be awaited.
 */
using System.Threading.Tasks;

namespace RENRIVAN.UIBase
{
    public interface IJobDialogControl
    {
        bool AutoClose { get; set; }
        bool CanDismiss { get; set; }
        string EmptyTitle { get; set; }
        string EmptyOperation { get; set; }

        IJobDialogControl Show(System.TimeSpan delay = default);
        void Close();
        Task WhenShown();
        Task WhenClosed();
        Task RefreshAsync();
    }
}

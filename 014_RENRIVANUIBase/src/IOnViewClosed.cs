/*
 * Called by WindowService once the view model's window has closed.
 */
namespace RENRIVAN.UIBase
{
    public interface IOnViewClosed
    {
        void OnViewClosed();
    }
}

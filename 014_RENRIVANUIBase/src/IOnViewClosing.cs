/*
 * Returning true from OnViewClosing cancels the window's close in WindowService.
 */
namespace RENRIVAN.UIBase
{
    public interface IOnViewClosing
    {
        bool OnViewClosing();
    }
}

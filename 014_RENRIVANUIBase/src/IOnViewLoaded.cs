/*
 * WindowService calls this after the window first renders its content.
 */
namespace RENRIVAN.UIBase
{
    public interface IOnViewLoaded
    {
        void OnViewLoaded();
    }
}

/*
 * Adapts the generic view behaviors to ViewControl2D, passing centring requests to CenterView and
 * image requests to GetImage.
 */
namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using System.Windows.Media.Imaging;

    using RENRIVAN.UIBase;

    public class ViewControl2DViewBehaviors : ViewBehaviors<ViewControl2D>
    {
        protected override void OnViewCenter(ViewControl2D view)
        {
            view.CenterView();
        }

        protected override BitmapSource OnViewGetImage(ViewControl2D view)
        {
            return view.GetImage();
        }
    }
}

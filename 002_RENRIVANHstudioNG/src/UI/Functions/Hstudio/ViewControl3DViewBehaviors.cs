/*
 * Connects a ViewControl3D to controller requests: centering calls its CenterView, and image
 * requests return the bitmap from its GetImage.
 */
namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class ViewControl3DViewBehaviors : RENRIVAN.UIBase.ViewBehaviors<ViewControl3D>
    {
        protected override void OnViewCenter(ViewControl3D view)
        {
            view.CenterView();
        }

        protected override System.Windows.Media.Imaging.BitmapSource OnViewGetImage(ViewControl3D view)
        {
            return view.GetImage();
        }

    }
}

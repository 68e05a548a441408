/*
 * Routes the generic view commands of the ViewBehaviors base (centering, zooming in, zooming out
 * and capturing an image) to the matching FrameViewer3D methods, and hands back the BitmapSource
 * returned by GetImage.
 */
using RENRIVAN.UIBase;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Framework.Legacy.FrameViewer3D
{
    public class FrameViewer3DViewBehaviors : ViewBehaviors<FrameViewer3D>
    {
        protected override void OnViewCenter(FrameViewer3D view)
        {
            view.CenterView();
        }

        protected override void OnViewZoomIn(FrameViewer3D view)
        {
            view.ZoomIn();
        }

        protected override void OnViewZoomOut(FrameViewer3D view)
        {
            view.ZoomOut();
        }

        protected override BitmapSource OnViewGetImage(FrameViewer3D view)
        {
            return view.GetImage();
        }
    }
}

/*
 * An event through which a handler supplies the view's image as a bitmap.
 */
using System;
using System.Windows.Media.Imaging;

namespace RENRIVAN.UIBase
{
    public interface IViewGrabber
    {
        event Func<IViewGrabber, BitmapSource> ViewGetImage;
    }
}

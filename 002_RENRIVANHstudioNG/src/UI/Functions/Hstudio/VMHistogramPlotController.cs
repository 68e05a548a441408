/*
 * Asks the view for a rendered image through ViewGetImage and lets the user save it. A missing
 * handler, a null image or a cancelled dialog each end the save without writing.
 */
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using System;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMHistogramPlotController : IViewGrabber
    {
        public event Func<IViewGrabber, BitmapSource> ViewGetImage;
        public BitmapSource GetImage()
        {
            // Returns null when no view has subscribed.
            return ViewGetImage?.Invoke(this);
        }

        public void SaveAsImage()
        {
            BitmapSource image = GetImage();
            if (image != null)
            {
                string filePath = ImageFileHandling.ShowSaveImageDialog("Histogram");
                if (filePath != null)
                {
                    ImageFileHandling.SaveBitmapAsImage(filePath, image);
                }
            }
        }
    }
}

/*
 * Saves a scatter plot image: calls the ViewGetImage handler for a bitmap, prompts for a path with
 * "Scatter plot" as the suggested name and writes the file. It stops silently if there is no
 * handler, no image or no path.
 */
using System;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMScatterPlotController : IViewGrabber
    {
        public event Func<IViewGrabber, BitmapSource> ViewGetImage;

        public void SaveAsImage()
        {
            if (ViewGetImage != null)
            {
                BitmapSource image = ViewGetImage.Invoke(this);
                if (image != null)
                {
                    string filePath = ImageFileHandling.ShowSaveImageDialog("Scatter plot");
                    if (filePath != null)
                    {
                        ImageFileHandling.SaveBitmapAsImage(filePath, image);
                    }
                }
            }
        }
    }
}

/*
 * Image that, while disabled, draws a grayscale copy of a bitmap source, faded through an opacity
 * mask built from the original image. While enabled, it draws the source unchanged. Property
 * changes reset the mask and clear the cached gray copy, and OnRender builds that copy lazily on
 * the first disabled render.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.WPFElements
{

    public class DisableableImage : Image
    {
        /// <summary>
        /// Cached grayscale conversion of Source. It stays null until a disabled render needs it.
        /// </summary>
        private FormatConvertedBitmap mGrayImage = null;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsEnabledProperty) {
                // The mask uses the source's own alpha at 0.4, so transparent areas stay
                // transparent even though the Gray32Float copy has no alpha channel.
                OpacityMask = IsEnabled ? null : new ImageBrush(Source) { Opacity = 0.4 };
                InvalidateVisual();
            } else if (e.Property == SourceProperty) {
                // Clear the cache so the next disabled render converts the new source instead of
                // reusing the old one.
                mGrayImage = null;
                OpacityMask = IsEnabled ? null : new ImageBrush(Source) { Opacity = 0.4 };
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            ImageSource im = Source;
            if (im != null) {
                // create grayscale image if necessary
                if (!IsEnabled && Source is BitmapSource) {
                    if (mGrayImage == null) {
                        mGrayImage = new FormatConvertedBitmap((BitmapSource)Source, PixelFormats.Gray32Float, null, 0);
                    }
                    im = mGrayImage;
                }

                // Draws over the whole render size, so a grayscale copy takes exactly the place of
                // the original.
                dc.DrawImage(im, new Rect(new Point(), RenderSize));
            }
        }
    }
}

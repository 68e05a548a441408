/*
 * Displays an object beam alignment image on a canvas with two markers: a gold disc at a centre
 * computed from the image's intensity balance and a blue disc fixed at the canvas centre. Setting
 * the Image dependency property or resizing the control calls Update. Update redraws the one
 * DrawingVisual that the constructor added to mCanvas. It fetches the pixel data, converts it to a
 * black-white bitmap, and passes the same data to GetCenter while it is still open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;



using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Utils;

namespace RENRIVAN.M4HardwareTool.UI.Optics
{
    /// <summary>
    /// Interaction logic for ObjectBeamAlignmentView.xaml
    /// </summary>
    public partial class ObjectBeamAlignmentView : UserControl
    {
        public static readonly DependencyProperty ImageProperty =
         DependencyProperty.Register("Image", typeof(IImageSource), typeof(ObjectBeamAlignmentView));

        public IImageSource Image
        {
            get { return (IImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        /// <summary>
        /// Single visual redrawn in place; each RenderOpen replaces its previous content, so a null
        /// Image renders an empty canvas.
        /// </summary>
        private DrawingVisual mVisual = new DrawingVisual();

        public ObjectBeamAlignmentView()
        {
            InitializeComponent();

            mCanvas.AddVisual( mVisual );
            // Image still has its default value here, so this first call draws nothing.
            Update();
           
        }



        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
           
           if (e.Property == ImageProperty) Update(); 
        }

        /// <summary>
        /// Canvas size sets both the image rectangle and the marker positions, so every resize
        /// needs a full redraw.
        /// </summary>
        private void thisSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Update();
        }


        private void Update()
        {

            DrawingContext dc = mVisual.RenderOpen();
            Rect rect = new Rect(0, 0, mCanvas.ActualWidth, mCanvas.ActualHeight);

            
            if (Image != null)
            {
                // GetCenter reads the pixels through a raw pointer into imageData.Data, so it must
                // run inside this using block, before the data is disposed.
                using (ImageData imageData = Image.GetData())
                {
                    List<PaletteItem> palette = PaletteItem.BlackWhite;
                    // Passes 0 and 1 as the value range for the black-white palette, where the
                    // reference view passes 0 and 255.
                    BitmapSource si = GraphicsTools.FloatMatrixToBitmapIndexed(imageData.Data, imageData.Width, new RENRIVAN.ImageProcessing.IntRect(0, 0, imageData.Width, imageData.Height), 0, 1, GraphicsTools.PaletteItemsToBitmapPalette(palette));
                

                int x, y;
                GetCenter(imageData, out x, out y);

                dc.DrawImage(si, rect);
                // Scales the image-pixel centre to canvas units on each axis: x = 160 on a
                // 640-wide image drawn on a 320-wide canvas lands at 80.
                dc.DrawEllipse(Brushes.Gold,
                new Pen(Brushes.Crimson, 2),
                new Point(mCanvas.ActualWidth / imageData.Width * x, mCanvas.ActualHeight / imageData.Height * y), 13, 13);


                dc.DrawEllipse(
                    Brushes.CornflowerBlue,
                new Pen(Brushes.Crimson, 2),
                new Point(mCanvas.ActualWidth/2.0 , mCanvas.ActualHeight/2.0), 15, 15);

                }
            }
            dc.Close();
        }

        /// <summary>
        /// cm is the mean of the whole image. Each border strip scores the mean of |v - cm| + v
        /// over its pixels. The top strip is the first Height/4 rows and the left strip the first
        /// Width/4 columns. The bottom strip starts at row Height*3/4 - 1 and the right strip at
        /// column Width*3/4 - 1 (479 for Width 640).
        /// </summary>
        private unsafe void GetCenter(ImageData image, out int x, out int y)
        {
            float cl,cm,cr,ct,cb,m;

            float* p = (float*)image.Data.ToPointer();
            // do center
            int _x, _y;
            float v;
            p = (float*)image.Data.ToPointer();
            cm = 0f;
            m = 0;
            for (_y = 0; _y < image.Height; _y++) for (_x = 0; _x <image.Width ; _x++) { v = p[_x + _y * image.Width]; cm += v; m++; }
            cm = cm / m;
            p = (float*)image.Data.ToPointer();
            ct = 0;
            m = 0;
            for (_y = 0; _y < image.Height / 4; _y++) for (_x = 0; _x < image.Width; _x++) { v = p[_x + _y * image.Width]; ct += Math.Abs(v - cm) + v; m++; }
            ct = ct / m;
            p = (float*)image.Data.ToPointer();
            p += image.Width * 3 / 4 - 1;
            cr = 0;
            m = 0;
            for (_y = 0; _y < image.Height; _y++) for (_x = 0; _x < image.Width / 4; _x++) { v = p[_x + _y * image.Width]; cr += Math.Abs(v - cm) + v; m++; }
            cr = cr / m;
            p = (float*)image.Data.ToPointer();
            p += image.Width * (image.Height*3 / 4 - 1);
            cb = 0;
            m = 0;
            for (_y = 0; _y < image.Height / 4; _y++) for (_x = 0; _x < image.Width; _x++) { v = p[_x + _y * image.Width]; cb += Math.Abs(v - cm) + v; m++; }
            cb = cb / m;
            p = (float*)image.Data.ToPointer();
            cl = 0;
            m = 0;
            for (_y = 0; _y< image.Height; _y++) for (_x = 0; _x < image.Width/4; _x++) { v = p[_x + _y * image.Width]; cl += Math.Abs(v - cm) + v; m++; }
            cl= cl / m;
            // Balances opposite strips: equal scores give Width/2, and with cl = 3, cr = 1, Width
            // = 640 the result is (1 - 2/4) * 320 = 160, so a brighter left side moves the marker
            // left.
            x = (int)((1f - ((cl - cr)) / (cl + cr)) * image.Width / 2f);
            y = (int)((1f - ((ct - cb)) / (ct + cb)) * image.Height / 2f);
        }
    }
}

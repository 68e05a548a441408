/*
 * Displays a reference beam alignment image with a gold marker at a centre estimated from the
 * image and a blue marker at the canvas centre. The control redraws on construction, on every
 * change to its Image dependency property, and on resize. Update turns the image's float data into
 * a black-white bitmap and runs GetCenter on that same data. The result goes into a single
 * DrawingVisual hosted by mCanvas.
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
    /// Interaction logic for ReferenceBeamAlignmentView.xaml
    /// </summary>
    public partial class ReferenceBeamAlignmentView : UserControl
    {

        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.Register("Image", typeof(IImageSource), typeof(ReferenceBeamAlignmentView));

        public IImageSource Image
        {
            get { return (IImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        /// <summary>
        /// Only visual on mCanvas; RenderOpen replaces its content each time, and when Image is
        /// null the visual is left empty.
        /// </summary>
        private DrawingVisual mVisual = new DrawingVisual();

        public ReferenceBeamAlignmentView()
        {
            InitializeComponent();

            mCanvas.AddVisual(mVisual);
            Update();
           
        }



        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
           
           if (e.Property == ImageProperty) Update(); 
        }

        /// <summary>
        /// Both the drawing rectangle and the marker positions are derived from the canvas's
        /// ActualWidth and ActualHeight, so a resize must redraw.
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
                // The using block keeps the image data alive while GetCenter dereferences its
                // pointer and disposes it after drawing.
                using (ImageData imageData = Image.GetData())
                {
                    List<PaletteItem> palette = PaletteItem.BlackWhite;
                    // Uses 0 and 255 as the value range for the palette, unlike the 0 to 1 range
                    // in the object beam view.
                    BitmapSource si = GraphicsTools.FloatMatrixToBitmapIndexed(imageData.Data, imageData.Width, new RENRIVAN.ImageProcessing.IntRect(0, 0, imageData.Width, imageData.Height), 0, 255, GraphicsTools.PaletteItemsToBitmapPalette(palette));
                

                int x, y;
                GetCenter(imageData, out x, out y);

                dc.DrawImage(si, rect);
                // Marker coordinates are scaled by the image size, so x = Width / 2 sits
                // mid-canvas.
                dc.DrawEllipse(Brushes.Gold,
                new Pen(Brushes.Crimson, 2),
                new Point(mCanvas.ActualWidth / imageData.Width * x, mCanvas.ActualHeight / imageData.Height * y), 13, 13);


                // Drawn last and slightly larger (radius 15 against 13), so this fixed target
                // covers the gold marker when the two coincide.
                dc.DrawEllipse(
                    Brushes.CornflowerBlue,
                new Pen(Brushes.Crimson, 2),
                new Point(mCanvas.ActualWidth/2.0 , mCanvas.ActualHeight/2.0), 15, 15);

                }


            }
            dc.Close();
        }

        /// <summary>
        /// Strip scores are the mean of |v - cm| + v, where cm is the whole-image mean. The strips
        /// are the top Height/4 rows, the left Width/4 columns, the Height/4 rows starting at row
        /// Height*3/4 - 1, and the Width/4 columns starting at column Width*3/4 - 1.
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
            // With ct = cb the y result is Height/2; with ct = 1, cb = 3 and Height 480 it is (1 +
            // 2/4) * 240 = 360, below centre.
            x = (int)((1f - ((cl - cr)) / (cl + cr)) * image.Width / 2f);
            y = (int)((1f - ((ct - cb)) / (ct + cb)) * image.Height / 2f);
        }
    }
}

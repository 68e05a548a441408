/*
 * Shows an image with a centred marking rectangle that the user resizes by dragging with the left
 * button held. On each move, the pointer's distance from the image centre sets the rectangle's
 * size, which is then enlarged to keep width over height equal to rectangleProportion. Listeners
 * of rectangleWidthChanged receive the rectangle width as a fraction of the image width.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;

namespace MireLin
{
    /// <summary>
    /// Interaction logic for DisplayCtrl.xaml
    /// </summary>
    public partial class DisplayCtrl : UserControl
    {
        public double rectangleProportion = 1;
        public event DisplayCtrlDoubleEvent rectangleWidthChanged;
        public DisplayCtrl()
        {
            InitializeComponent();
        }
        public void SetImageSource(ImageSource imageSource)
        {
            FresnelImage.Source = imageSource;
        }
        public void SetRectangleProportion(double proportion)
        {
            rectangleProportion = proportion;
        }
        private void FresnelImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point pos = e.GetPosition(FresnelImage);

                double halfWidth = FresnelImage.ActualWidth / 2;
                double halfHeight = FresnelImage.ActualHeight / 2;

                double recWidth;
                if (halfWidth > pos.X)
                    recWidth = (halfWidth - pos.X) * 2;
                else
                    recWidth = (pos.X - halfWidth) * 2;

                double recHeight;
                if (halfHeight > pos.Y)
                    recHeight = (halfHeight - pos.Y) * 2;
                else
                    recHeight = (pos.Y - halfHeight) * 2;

                //select higher mark
                if (recHeight * rectangleProportion > recWidth)
                    recWidth = recHeight * rectangleProportion;
                // Only one of the two checks can change a value. With proportion 2, width 40 and
                // height 30, the first raises width to 60, and here 60/2 = 30 is not above 30, so
                // the result is 60 by 30.
                if (recWidth / rectangleProportion > recHeight)
                    recHeight = recWidth / rectangleProportion;

                // These left and top offsets put the rectangle's centre on the image centre, and
                // they go negative when the rectangle is larger than the image.
                double rectX = halfWidth - recWidth / 2;
                double rectY = halfHeight - recHeight / 2;

                MarkRectangle.Width = recWidth;
                MarkRectangle.Height = recHeight;
                MarkRectangle.Margin = new Thickness(rectX, rectY, 0, 0);

                // Because the width is relative, 0.5 means half the image width, and values above
                // 1 are possible.
                if (rectangleWidthChanged != null)
                    rectangleWidthChanged(recWidth / FresnelImage.ActualWidth);
            }
        }

        public delegate void DisplayCtrlDoubleEvent(double value);
    }
}

using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// When the guider line of a line plot is shown. None and AsLine are the names the views use
    /// for Never and Always.
    /// </summary>
    public enum LinePlotGuiderVisibility
    {
        Never,
        MouseOver,
        Always,
        None = Never,
        AsLine = Always,
    }

    /// <summary>
    /// How the guider line of a line plot moves to another series point.
    /// </summary>
    public enum LinePlotGuiderBehavior
    {
        FollowMouse,
        ClickToMove,
    }

    /// <summary>
    /// The vertical line a line plot draws through the series point under GuiderKey, with that
    /// point's label above the graph area.
    /// </summary>
    public class LinePlotGuider : FrameworkElement
    {
        public static readonly DependencyProperty LineThicknessProperty
            = DependencyProperty.Register(nameof(LineThickness), typeof(double), typeof(LinePlotGuider),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double LineThickness
        {
            get { return (double)GetValue(LineThicknessProperty); }
            set { SetValue(LineThicknessProperty, value); }
        }

        public static readonly DependencyProperty TextProperty
            = DependencyProperty.Register(nameof(Text), typeof(string), typeof(LinePlotGuider),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Horizontal position of the line in the graph area.
        /// </summary>
        public static readonly DependencyProperty PositionProperty
            = DependencyProperty.Register(nameof(Position), typeof(double), typeof(LinePlotGuider),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Position
        {
            get { return (double)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public LinePlotGuider()
        {
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            dc.DrawLine(new Pen(Brushes.DimGray, LineThickness), new Point(Position, 0), new Point(Position, ActualHeight));
            if (!string.IsNullOrEmpty(Text))
            {
                var ft = new FormattedText(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 11, Brushes.DimGray);
                dc.DrawText(ft, new Point(Position - ft.Width / 2, -ft.Height - 2));
            }
        }
    }
}

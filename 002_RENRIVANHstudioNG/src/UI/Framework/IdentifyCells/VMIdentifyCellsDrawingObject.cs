using System.Windows;

namespace RENRIVAN.HstudioNG.UI.Framework.IdentifyCells
{
    /// <summary>
    /// Drawing object for identify cell settings
    /// </summary>
    public class VMIdentifyCellsDrawingObject : DependencyObject
    {
        /// <summary>
        /// Dependency property for HasDrawPoint
        /// </summary>
        public static readonly DependencyProperty HasDrawPointProperty = DependencyProperty.Register("HasDrawPoint", typeof(bool), typeof(VMIdentifyCellsDrawingObject));
        /// <summary>
        /// Dependency property for HasDrawPoint
        /// </summary>
        public bool HasDrawPoint
        {
            // Registered without metadata, so this reads false until set. Like any dependency
            // property, it may only be read or written on the thread that created the object.
            get { return (bool)GetValue(HasDrawPointProperty); }
            set { SetValue(HasDrawPointProperty, value); }
        }

        /// <summary>
        /// Dependency property for DrawPoint
        /// </summary>
        public static readonly DependencyProperty DrawPointProperty = DependencyProperty.Register("DrawPoint", typeof(Point), typeof(VMIdentifyCellsDrawingObject));
        /// <summary>
        /// Dependency property for DrawPoint
        /// </summary>
        public Point DrawPoint
        {
            // Without metadata the default is Point (0,0), which cannot be told apart from a real
            // point at the origin.
            get { return (Point)GetValue(DrawPointProperty); }
            set { SetValue(DrawPointProperty, value); }
        }

        /// <summary>
        /// Dependency property for HasHomePoint
        /// </summary>
        public static readonly DependencyProperty HasHomePointProperty = DependencyProperty.Register("HasHomePoint", typeof(bool), typeof(VMIdentifyCellsDrawingObject));
        /// <summary>
        /// Dependency property for HasHomePoint
        /// </summary>
        public bool HasHomePoint
        {
            // Defaults to false until set.
            get { return (bool)GetValue(HasHomePointProperty); }
            set { SetValue(HasHomePointProperty, value); }
        }
        
        /// <summary>
        /// Dependency property for HomePoint
        /// </summary>
        public static readonly DependencyProperty HomePointProperty = DependencyProperty.Register("HomePoint", typeof(Point), typeof(VMIdentifyCellsDrawingObject));
        /// <summary>
        /// Dependency property for drawing point at home
        /// </summary>
        public Point HomePoint
        {
            // Defaults to Point (0,0) until set; this property has no separate unset state of its
            // own.
            get { return (Point)GetValue(HomePointProperty); }
            set { SetValue(HomePointProperty, value); }
        }

        /// <summary>
        /// Dependency property for DrawPointAtHome
        /// </summary>
        public static readonly DependencyProperty DrawPointAtHomeProperty = DependencyProperty.Register("DrawPointAtHome", typeof(bool), typeof(VMIdentifyCellsDrawingObject));
        /// <summary>
        /// Dependency property for drawing manual point at home
        /// </summary>
        public bool DrawPointAtHome
        {
            get { return (bool)GetValue(DrawPointAtHomeProperty); }
            set { SetValue(DrawPointAtHomeProperty, value); }
        }

        /// <summary>
        /// Dependency property for Perimeter
        /// </summary>
        public static readonly DependencyProperty PerimeterProperty = DependencyProperty.Register("Perimeter", typeof(int[]), typeof(VMIdentifyCellsDrawingObject));
        /// <summary>
        /// Dependency property for the Perimeter
        /// </summary>
        public int[] Perimeter
        {
            // Defaults to null. The array is held by reference, so changing its elements in place
            // raises no property change; assign a new array to notify bindings.
            get { return (int[])GetValue(PerimeterProperty); }
            set { SetValue(PerimeterProperty, value); }
        }
    }
}

/*
 * Interpolates a Matrix between From and To for the WPF animation system. The clock's progress p,
 * from 0 to 1, weights each element separately. The default origin and destination values passed
 * in are not used.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Animates a matrix from one value to another by moving each of its six elements in a
    /// straight line over the clock's progress.
    /// </summary>
    public class LinearMatrixAnimation : MatrixAnimationBase
    {
        public static readonly DependencyProperty FromProperty
            = DependencyProperty.Register(nameof(From), typeof(Matrix), typeof(LinearMatrixAnimation));
        public Matrix From
        {
            get { return (Matrix)GetValue(FromProperty); }
            set { SetValue(FromProperty, value); }
        }

        public static readonly DependencyProperty ToProperty
            = DependencyProperty.Register(nameof(To), typeof(Matrix), typeof(LinearMatrixAnimation));
        public Matrix To
        {
            get { return (Matrix)GetValue(ToProperty); }
            set { SetValue(ToProperty, value); }
        }

        public LinearMatrixAnimation()
        {
        }

        public LinearMatrixAnimation(Matrix from, Matrix to, TimeSpan duration)
        {
            From = from;
            To = to;
            Duration = new Duration(duration);
        }

        protected override Matrix GetCurrentValueCore(Matrix defaultOriginValue, Matrix defaultDestinationValue, AnimationClock animationClock)
        {
            // A clock without progress yields From. Example: M11 going from 1 to 3 at p 0.25 gives
            // 1.5, and going from 1 to -1 at p 0.5 gives 0, so a half turn passes through zero
            // scale.
            var p = animationClock.CurrentProgress ?? 0.0;
            var from = From;
            var to = To;
            return new Matrix(
                from.M11 + (to.M11 - from.M11) * p,
                from.M12 + (to.M12 - from.M12) * p,
                from.M21 + (to.M21 - from.M21) * p,
                from.M22 + (to.M22 - from.M22) * p,
                from.OffsetX + (to.OffsetX - from.OffsetX) * p,
                from.OffsetY + (to.OffsetY - from.OffsetY) * p);
        }

        /// <summary>
        /// Freezable cloning calls this to create the empty instance it copies the properties into.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new LinearMatrixAnimation();
        }
    }
}

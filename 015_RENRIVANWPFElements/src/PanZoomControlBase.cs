using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

using RENRIVAN.Common;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    ///     A panel that allows panning and zooming transformation
    /// </summary>
    /// <seealso cref="System.Windows.Controls.UserControl" />
    public abstract class PanZoomControlBase : UserControl
    {
        #region Constructors & Destructor

        /// <summary>
        ///     Initializes a new instance of the <see cref="PanZoomControlBase" /> class.
        /// </summary>
        public PanZoomControlBase()
        {
            // Each zoom step multiplies the scale by this factor. Zooming in goes 1.0 → 1.2 →
            // 1.44; zooming out goes 1.0 → about 0.833.
            ZoomScale = 1.2;

            // Zooming in stops before the scale would exceed this multiple of the fit-to-view
            // scale. Zero or less means no limit.
            ZoomInLimit = 10.0;

            // Zooming out stops before the scale would fall below the fit-to-view scale divided by
            // this value. Zero or less means no limit.
            ZoomOutLimit = 10.0;
        }

        #endregion Constructors & Destructor

        #region Public Methods

        /// <summary>
        ///     Reset pan and zoom transform.
        /// </summary>
        public void CenterView()
        {
            // The reset matrix is assigned directly, without animation. OnPanZoomTransformChanged
            // fires, but OnPanZoomActionCompleted is not raised here.
            PanZoomMatrix = PanZoomResetMatrix;
        }

        /// <summary>
        ///     Gets an image of the content region
        /// </summary>
        /// <returns>
        ///     Returns a <see cref="BitmapSource" /> object containing an image of the content
        ///     region.
        /// </returns>
        public virtual BitmapSource GetImage()
        {
            var bounds = VisualTreeHelper.GetDescendantBounds(mContainerElement);
            // Casting truncates fractional DIPs: 300.7 × 200.2 becomes a 300 × 200 bitmap. At 96
            // DPI, one pixel equals one DIP.
            var image = new RenderTargetBitmap((int)bounds.Width, (int)bounds.Height,
                96.0, 96.0, PixelFormats.Pbgra32);

            var visual = new DrawingVisual();
            using (var drawingContext = visual.RenderOpen())
            {
                // Drawing through a VisualBrush places the container's content bounds at the
                // bitmap origin, whatever the container's offset in its parent.
                var brush = new VisualBrush(mContainerElement);
                drawingContext.DrawRectangle(brush, null, new Rect(new Point(), bounds.Size));
            }

            image.Render(visual);
            return image;
        }

        /// <summary>
        ///     Zoom in controls.
        /// </summary>
        public void ZoomIn()
        {
            // The zoom center is the container's middle: for 800 × 600 it is (400,300).
            PanZoomMatrix = ZoomAt(new Point(mContainerElement.ActualWidth / 2,
                mContainerElement.ActualHeight / 2), zoomIn: true);
        }

        /// <summary>
        ///     Zoom out controls.
        /// </summary>
        public void ZoomOut()
        {
            PanZoomMatrix = ZoomAt(new Point(mContainerElement.ActualWidth / 2,
                mContainerElement.ActualHeight / 2), zoomIn: false);
        }

        #endregion Public Methods

        #region Protected Methods
        
        /// <summary>
        ///     Sets as the view container for computing container size and processing mouse
        ///     events.
        /// </summary>
        /// <param name="container">The container element.</param>
        protected void SetViewContainer(FrameworkElement container)
        {
            // The container can be set only once, and it must not be null because the
            // subscriptions below dereference it.
            if (mContainerElement != null)
            {
                throw new InvalidOperationException("Container already set");
            }

            mContainerElement = container;

            // All sizing and mouse input comes from the container, not from this control.
            mContainerElement.SizeChanged += HandleContainerSizeChanged;
            mContainerElement.Loaded += HandleContainerLoaded;
            mContainerElement.Unloaded += HandleContainerUnloaded;
            mContainerElement.MouseLeftButtonDown += HandleContainerMouseLeftButtonDown;
            mContainerElement.MouseLeftButtonUp += HandleContainerMouseLeftButtonUp;
            mContainerElement.MouseRightButtonDown += HandleContainerMouseRightButtonDown;
            mContainerElement.MouseRightButtonUp += HandleContainerMouseRightButtonUp;
            mContainerElement.MouseMove += HandleContainerMouseMove;
            mContainerElement.MouseWheel += HandleContainerMouseWheel;
            mContainerElement.MouseLeave += HandleContainerMouseLeave;
            mContainerElement.MouseEnter += HandleContainerMouseEnter;
        }

        /// <summary>
        ///     Configures pan zoom options.
        /// </summary>
        /// <param name="resetOnLeftDoubleClick">
        ///     If set to <c>true</c> then double left button clicks resets pan and zoom, otherwise
        ///     pan and zoom are not reset when double clicking.
        /// </param>
        /// <param name="dragButton">The button to use for dragging.</param>
        /// <exception cref="System.ArgumentException">dragButton is neither left nor right.</exception>
        protected void ConfigurePanZoom(bool resetOnLeftDoubleClick,
            MouseButton dragButton = MouseButton.Left)
        {
            // Only Left or Right is accepted; Middle and the X buttons throw.
            if (dragButton != MouseButton.Left && dragButton != MouseButton.Right)
            {
                throw new ArgumentException($"{nameof(dragButton)}");
            }

            // Until this is called, wheel zoom, drag and double-click reset are all off, and
            // CancelDrag does nothing.
            mPanZoomConfigured = true;
            mResetPanZoomOnDoubleClick = resetOnLeftDoubleClick;
            mDragButton = dragButton;
        }

        /// <summary>
        ///     Gets the bounds of the content DIP region not including the content margin as
        ///     defined by <see cref="UIElement.DesiredSize" />.
        /// </summary>
        /// <returns>Returns a <see cref="Rect" /> object containing the content region bounds.</returns>
        protected virtual Rect GetContentBounds()
        {
            // Derived classes override this to report the content extent. Empty makes
            // PanZoomResetMatrix the identity and makes MeasureOverride defer to the base.
            return Rect.Empty;
        }

        /// <summary>
        ///     Animates transform matrix.
        /// </summary>
        /// <param name="to">The to.</param>
        /// <param name="onComplete">The on complete.</param>
        protected void AnimatePanZoom(Matrix to,
            Action onComplete = null)
        {
            // Stopping first detaches the previous Completed handler, so its completion action
            // never fires. It also pins the current animated value, which becomes this animation's
            // start.
            StopPanZoomAnimation();

            mPanZoomAnimation = new LinearMatrixAnimation(PanZoomMatrix, to,
                TimeSpan.FromMilliseconds(250.0));

            // With 250 ms, the first 25 ms accelerate and the last 75 ms decelerate.
            mPanZoomAnimation.AccelerationRatio = 0.1;
            mPanZoomAnimation.DecelerationRatio = 0.3;
            // HoldEnd keeps the final matrix applied after the clock ends, until
            // StopPanZoomAnimation copies it into a local value.
            mPanZoomAnimation.FillBehavior = FillBehavior.HoldEnd;
            mPanZoomAnimation.Completed += HandlePanZoomAnimationCompleted;
            // Only one completion action is held; a new animation replaces the previous one.
            mPanZoomAnimationCompletedAction = onComplete;
            BeginAnimation(PanZoomMatrixProperty, mPanZoomAnimation);
        }

        /// <summary>
        ///     Gets a matrix that represents zooming in/out by a fixed scale centered at the
        ///     specified point (the point is in control's container coordinates).
        /// </summary>
        /// <param name="pointInContainer">
        ///     Zoom center in control's container coordinates.
        /// </param>
        /// <param name="zoomIn">Zoom in if true, otherwise zoom out.</param>
        /// <returns>
        ///     Returns a <see cref="Matrix" /> object representing the zoom scale as percentage
        ///     times an offset to the new zooming center.
        /// </returns>
        protected Matrix ZoomAt(Point pointInContainer,
            bool zoomIn)
        {
            // Zooming out uses the reciprocal, so an in step followed by an out step returns to
            // the same scale: 1.2 × (1/1.2) = 1.
            var zoomScale = zoomIn ? ZoomScale : 1.0 / ZoomScale;

            // A limit of zero or less disables the check for that direction.
            if (zoomIn && ZoomInLimit > 0.0)
            {
                var contentBounds = GetContentBounds();
                var scaleToFill = GetScaleToFitView(contentBounds.Size);
                // The limit is relative to the scale that fits the content in the container, and
                // M11 is taken as the current uniform scale. With fit scale 0.5 and limit 10, the
                // cap is 5.0. At M11 4.5 the next step gives 5.4, so the step is refused rather
                // than clamped, and the scale stays at 4.5.
                if (zoomScale * PanZoomMatrix.M11 > scaleToFill * ZoomInLimit)
                {
                    return PanZoomMatrix;
                }
            }
            else if (!zoomIn && ZoomOutLimit > 0.0)
            {
                var contentBounds = GetContentBounds();
                var scaleToFit = GetScaleToFitView(contentBounds.Size);
                // With fit scale 0.5 and limit 10, the floor is 0.05. From M11 0.055 the next step
                // gives about 0.0458, so the step is refused.
                if (zoomScale * PanZoomMatrix.M11 < scaleToFit / ZoomOutLimit)
                {
                    return PanZoomMatrix;
                }
            }

            var matrix = PanZoomMatrix;
            // ScaleAt scales about a point in view space, so the content under that point stays
            // under it.
            matrix.ScaleAt(zoomScale, zoomScale, pointInContainer.X, pointInContainer.Y);
            return matrix;
        }

        /// <summary>
        ///     Gets the transform matrix that aligns the shape bounds with the control
        ///     container's center.
        /// </summary>
        /// <param name="bounds">The shape bounds in scene coordinates.</param>
        /// <param name="scaleToFit">
        ///     If set to <c>true</c> the scale will be as required to fill the container maintaining
        ///     aspect ratio.
        /// </param>
        /// <param name="margin">
        ///     The additional +/+y/-x/-y direction margin between the container edge and shape.
        /// </param>
        /// <returns>Returns a <see cref="Matrix" /> object for centering the specified shape.</returns>
        protected Matrix CenterShapeInView(Rect bounds,
            bool scaleToFit,
            Thickness margin = new Thickness())
        {
            // Clone panzoom matrix for combining transformations
            var matrix = PanZoomMatrix;

            // Get container bounds
            var containerBounds = new Rect(margin.Left, margin.Top,
                mContainerElement.ActualWidth - margin.Left - margin.Right,
                mContainerElement.ActualHeight - margin.Top - margin.Bottom);

            // Scale control to shape bounds (without moving center)
            if (scaleToFit)
            {
                // A container with zero area skips scaling; only the centering below is applied.
                if (containerBounds.Size.Width * containerBounds.Size.Height > 0.0)
                {
                    var center = new Point(bounds.Left + bounds.Width / 2.0,
                        bounds.Top + bounds.Height / 2.0);

                    // This maps the center to view coordinates using M11 for both axes, which
                    // assumes uniform scale and no rotation.
                    center = new Point((center.X * matrix.M11) + matrix.OffsetX,
                        (center.Y * matrix.M11) + matrix.OffsetY);

                    // The factor is relative to the shape's current displayed size, so it
                    // multiplies the existing scale instead of replacing it.
                    var scale = GetScaleToFitView(new MatrixTransform(matrix).
                        TransformBounds(bounds).Size, margin);

                    // Scaling about the shape's view center keeps that center in place; the
                    // translation below does the centering.
                    matrix.ScaleAt(scale, scale, center.X, center.Y);
                }
            }

            // Get transformed bounds
            bounds = new MatrixTransform(matrix).TransformBounds(bounds);

            // Calculate translation by aligning centers
            var translate = new Point();
            // For an area with left 10 and width 780, and bounds with left 100 and width 200: 10 −
            // 100 − (200 − 780)/2 = 200. The new left is 300, so both centers sit at 400.
            translate.X = containerBounds.Left
                - bounds.Left
                - ((bounds.Width - containerBounds.Width) / 2.0);

            translate.Y = containerBounds.Top
                - bounds.Top
                - ((bounds.Height - containerBounds.Height) / 2.0);

            // Translate is appended, so the shift applies in view space after the scaling.
            matrix.Translate(translate.X, translate.Y);

            return matrix;
        }

        /// <summary>
        ///     Gets the transform matrix that keeps shape fully visible.
        /// </summary>
        /// <param name="bounds">The shape bounds in scene coordinates.</param>
        /// <param name="scaleToFit">
        ///     If set to <c>true</c>, will set scale to fit if bounds is bigger that current control
        ///     size.
        /// </param>
        /// <param name="margin">
        ///     The additional +/+y/-x/-y direction margin between the container edge and shape.
        /// </param>
        /// <returns>
        ///     Returns a <see cref="Matrix" /> object that keeps the bounds in view; the current
        ///     matrix if no adjustment is needed.
        /// </returns>
        protected Matrix MoveShapeInView(Rect bounds,
            bool scaleToFit,
            Thickness margin = new Thickness())
        {
            // Clone panzoom matrix for combining transformations
            var matrix = PanZoomMatrix;

            // Get container bounds
            var containerBounds = new Rect(margin.Left, margin.Top,
                mContainerElement.ActualWidth - margin.Left - margin.Right,
                mContainerElement.ActualHeight - margin.Top - margin.Bottom);

            // Scale control to shape bounds (without moving center)
            if (scaleToFit)
            {
                if (containerBounds.Size.Width * containerBounds.Size.Height > 0.0)
                {
                    var center = new Point(bounds.Left + (bounds.Width / 2.0),
                        bounds.Top + (bounds.Height / 2.0));

                    center = new Point(
                    (center.X * matrix.M11) + matrix.OffsetX,
                    (center.Y * matrix.M11) + matrix.OffsetY);

                    var scale = GetScaleToFitView(new MatrixTransform(matrix).
                        TransformBounds(bounds).Size, margin);

                    matrix.ScaleAt(scale, scale, center.X, center.Y);
                }
            }

            // Get transformed bounds
            bounds = new MatrixTransform(matrix).TransformBounds(bounds);

            // If scaled shape is outside view bounds
            if (!containerBounds.Contains(bounds))
            {
                // Then calculate translation that places shape back into view
                var translate = new Point();

                // A shape wider than the area cannot fit, so it is centered on this axis instead.
                if (bounds.Width > containerBounds.Width)
                {
                    translate.X = containerBounds.Left - bounds.Left -
                        ((bounds.Width - containerBounds.Width) / 2.0);
                }
                else
                {
                    // Otherwise the shape moves the smallest distance that brings the offending
                    // edge to the area edge. A left edge at −30 against an area left of 0 shifts
                    // by +30.
                    if (bounds.Left < containerBounds.Left)
                    {
                        translate.X = containerBounds.Left - bounds.Left;
                    }
                    else if (bounds.Right > containerBounds.Right)
                    {
                        // A right edge at 850 against an area right of 800 shifts by −50.
                        translate.X = containerBounds.Right - bounds.Right;
                    }
                }

                if (bounds.Height > containerBounds.Height)
                {
                    translate.Y = containerBounds.Top - bounds.Top -
                        ((bounds.Height - containerBounds.Height) / 2.0);
                }
                else
                {
                    if (bounds.Top < containerBounds.Top)
                    {
                        translate.Y = containerBounds.Top - bounds.Top;
                    }
                    else if (bounds.Bottom > containerBounds.Bottom)
                    {
                        translate.Y = containerBounds.Bottom - bounds.Bottom;
                    }
                }

                // Each axis is handled on its own; an axis already inside keeps a zero shift.
                matrix.Translate(translate.X, translate.Y);
            }

            // When the shape already fits, the result is the current matrix, possibly rescaled.
            return matrix;
        }

        /// <summary>
        ///     Gets the scale to fit the current container.
        /// </summary>
        /// <param name="size">The size that we want to fit into the container bounds.</param>
        /// <param name="margin">The margins around the container bounds.</param>
        /// <returns>Returns a <see cref="double" /> value for the transformation scale.</returns>
        protected double GetScaleToFitView(Size size,
            Thickness margin = new Thickness())
        {
            // Margins shrink the available size. The container must already be set.
            var containerSize = new Size(
                mContainerElement.ActualWidth - margin.Left - margin.Right,
                mContainerElement.ActualHeight - margin.Top - margin.Bottom);

            return GraphicsUtils.ScaleToFit(size, containerSize);
        }

        /// <summary>
        ///     Converts a screen to scene position.
        /// </summary>
        /// <param name="view">The screen position.</param>
        /// <returns>Returns a <see cref="Point" /> object for the scene position.</returns>
        protected Point ToScenePoint(Point view)
        {
            // This is the inverse of ToViewPoint and holds only for uniform scale plus
            // translation. With M11 2 and offset (100,50), view (300,250) maps to scene (100,100).
            // An M11 of zero gives infinite or NaN coordinates.
            return new Point((view.X - PanZoomMatrix.OffsetX) / PanZoomMatrix.M11,
                (view.Y - PanZoomMatrix.OffsetY) / PanZoomMatrix.M11);
        }

        /// <summary>
        ///     Converts a scene to screen position.
        /// </summary>
        /// <param name="scene">The scene position.</param>
        /// <returns>Returns a <see cref="Point" /> object for the screen position.</returns>
        protected Point ToViewPoint(Point scene)
        {
            // With M11 2 and offset (100,50), scene (100,100) maps to view (300,250).
            return new Point((scene.X * PanZoomMatrix.M11) + PanZoomMatrix.OffsetX,
                (scene.Y * PanZoomMatrix.M11) + PanZoomMatrix.OffsetY);
        }
        
        /// <summary>
        /// Called when <see cref="PanZoomMatrix" /> is changed.
        /// </summary>
        protected virtual void OnPanZoomTransformChanged()
        {
        }

        /// <summary>
        /// Called when pan zoom completed by panning, zooming, animating or setting view.
        /// </summary>
        protected virtual void OnPanZoomActionCompleted()
        {
        }

        /// <summary>
        /// Called when container loaded.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerLoaded(RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Called when container unloaded.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerUnloaded(RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Called when container mouse left button down.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerMouseLeftDown(MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Called when container mouse left button up.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerMouseLeftUp(MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Called when container mouse right button down.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerMouseRightDown(MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Called when container mouse right button up.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerMouseRightUp(MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Called when container mouse move.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerMouseMove(MouseEventArgs e)
        {
        }

        /// <summary>
        /// Called when container mouse wheel.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerMouseWheel(MouseWheelEventArgs e)
        {
        }

        /// <summary>
        /// Called when container mouse enter.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerMouseEnter(MouseEventArgs e)
        {
        }

        /// <summary>
        /// Called when container mouse leave.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerMouseLeave(MouseEventArgs e)
        {
        }

        /// <summary>
        /// Called when container size is changed.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnContainerSizeChanged(SizeChangedEventArgs e)
        {
        }

        /// <summary>
        ///     Invoked whenever the effective value of any dependency property on this
        ///     <see cref="T:RENRIVAN.WPFElements.PanZoomControlBase" /> has been updated. The specific
        ///     dependency property that changed is reported in the event data.
        /// </summary>
        /// <param name="e">
        ///     Event data that is issued by any event that tracks changes to the effective
        ///     value of this property.
        /// </param>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // This fires on every effective value change, including each animation frame. During
            // AnimatePanZoom, OnPanZoomTransformChanged therefore runs once per frame.
            if (e.Property == PanZoomMatrixProperty)
            {
                OnPanZoomTransformChanged();
            }
        }

        /// <summary>
        ///     Invoked whenever a dependency property source value of this
        ///     <see cref="T:RENRIVAN.WPFElements.PanZoomControlBase" /> has changed.
        /// </summary>
        /// <param name="e">
        ///     Event data that is issued by any event that tracks changes to the effective
        ///     value of this property.
        /// </param>
        /// <param name="sender">The sender.</param>
        protected virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e,
            object sender)
        {
        }

        /// <summary>
        ///     When implemented in a derived class, returns class-specific System.Windows.Controls.ContentControl
        ///     layout information and determines the System.Windows.Size of the System.Windows.Controls.ContentControl
        ///     derived class.
        /// </summary>
        /// <param name="constraint">
        ///     The available size that was given by the parent
        ///     layout system.
        /// </param>
        /// <returns></returns>
        protected override Size MeasureOverride(Size constraint)
        {
            // Content bounds drive the desired size, scaled to the constraint with aspect ratio
            // kept. Empty bounds defer to the base measure.
            var bounds = GetContentBounds();
            if (bounds.IsEmpty)
            {
                return base.MeasureOverride(constraint);
            }

            var desiredSize = bounds.Size;

            // When both dimensions are unbounded, the natural content size is returned unscaled.
            if (double.IsInfinity(constraint.Width) && double.IsInfinity(constraint.Height))
            {
                return desiredSize;
            }

            var scale = GraphicsUtils.ScaleToFit(desiredSize, constraint);
            return new Size(desiredSize.Width * scale, desiredSize.Height * scale);
        }

        /// <summary>
        /// Check if both matrix have minimal differences.
        /// </summary>
        /// <param name="a">The a.</param>
        /// <param name="b">The b.</param>
        /// <returns></returns>
        protected bool PanZoomMatricesEqual(Matrix a, Matrix b)
        {
            const int denominatorPrecision = 10000000;

            // The matrices are compared element by element within a tolerance, so computed or
            // animated matrices that differ only by floating-point error count as equal.
            return GraphicsUtils.HasMinimalDifference(a.M11, b.M11, denominatorPrecision) &&
                GraphicsUtils.HasMinimalDifference(a.M12, b.M12, denominatorPrecision) &&
                GraphicsUtils.HasMinimalDifference(a.M21, b.M21, denominatorPrecision) &&
                GraphicsUtils.HasMinimalDifference(a.M22, b.M22, denominatorPrecision) &&
                GraphicsUtils.HasMinimalDifference(a.OffsetX, b.OffsetX, denominatorPrecision) &&
                GraphicsUtils.HasMinimalDifference(a.OffsetY, b.OffsetY, denominatorPrecision);
        }

        #endregion Protected Methods

        #region Event Handlers

        /// <summary>
        ///     Handles pan zoom animation completed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void HandlePanZoomAnimationCompleted(object sender, EventArgs e)
        {
            // The animation is stopped first, so the held value is pinned as a local value before
            // the reset flag compares it and before any completion code assigns the matrix.
            StopPanZoomAnimation();
            HandlePanZoomActionCompleted();

            // The caller's action runs last, after PanZoomWasReset and OnPanZoomActionCompleted
            // have seen the final matrix.
            mPanZoomAnimationCompletedAction?.Invoke();
        }

        /// <summary>
        /// Stops the pan zoom animation.
        /// </summary>
        private void StopPanZoomAnimation()
        {
            // The current value is read before BeginAnimation(null) removes the animation, because
            // removing it makes the property revert to its base value. Writing the value back as a
            // local value keeps the view where the animation left it.
            if (mPanZoomAnimation != null)
            {
                mPanZoomAnimation.Completed -= HandlePanZoomAnimationCompleted;
                // The field is cleared before the write-back, so the property change it raises
                // already sees no running animation.
                mPanZoomAnimation = null;

                var matrix = PanZoomMatrix;
                BeginAnimation(PanZoomMatrixProperty, null);
                PanZoomMatrix = matrix;
            }
        }

        /// <summary>
        /// Handles container size changed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SizeChangedEventArgs"/> instance containing the event data.</param>
        private void HandleContainerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every container handler marks its event handled, so these events do not continue
            // routing past the container.
            e.Handled = true;

            // An animation's target, such as the reset matrix, was computed for the old container
            // size. The animation is therefore frozen at its current value instead of finishing.
            StopPanZoomAnimation();

            OnContainerSizeChanged(e);
        }

        /// <summary>
        /// Handles container loaded event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void HandleContainerLoaded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // The reset matrix is assigned only when PanZoomMatrix has no binding, so a bound
            // value is left to its source rather than overwritten.
            if (BindingOperations.GetBinding(this, PanZoomMatrixProperty) == null)
            {
                PanZoomMatrix = PanZoomResetMatrix;
            }

            OnContainerLoaded(e);
        }

        /// <summary>
        /// Handles container unloaded event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void HandleContainerUnloaded(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            OnContainerUnloaded(e);

            // The derived hook runs before the drag is cancelled.
            CancelDrag();
        }

        /// <summary>
        /// Handles container mouse left button down.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void HandleContainerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The press point is recorded before the double-click check, so a drag can still start
            // from this press.
            mLeftPressPoint = e.GetPosition(mContainerElement);

            // Reset happens on exactly the second click: a third click has ClickCount 3 and goes
            // to OnContainerMouseLeftDown. The press that triggers the reset is not forwarded to
            // derived classes. A double-click during a running animation is forwarded instead of
            // restarting the animation.
            if (CanPanZoom &&
                mPanZoomConfigured &&
                mResetPanZoomOnDoubleClick &&
                e.ClickCount == 2 &&
                mPanZoomAnimation == null)
            {
                AnimatePanZoom(PanZoomResetMatrix);
            }
            else
            {
                OnContainerMouseLeftDown(e);
            }
        }

        /// <summary>
        /// Handles container mouse left button up.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void HandleContainerMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnContainerMouseLeftUp(e);

            // The press point is cleared before CancelDrag, so no later move can pan from this
            // press.
            mLeftPressPoint = null;
            CancelDrag();
        }

        /// <summary>
        /// Handles container mouse right button down.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void HandleContainerMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            mRightPressPoint = e.GetPosition(mContainerElement);
            OnContainerMouseRightDown(e);
        }

        /// <summary>
        /// Handles container mouse right button up.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void HandleContainerMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnContainerMouseRightUp(e);

            mRightPressPoint = null;
            CancelDrag();
        }

        /// <summary>
        /// Handles container mouse move event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void HandleContainerMouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            var point = e.GetPosition(mContainerElement);

            // The pan is applied before the derived hook, so OnContainerMouseMove already sees the
            // updated matrix.
            StartUpdateDrag(point);

            OnContainerMouseMove(e);
        }

        /// <summary>
        /// Handles container mouse wheel event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseWheelEventArgs"/> instance containing the event data.</param>
        private void HandleContainerMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;

            if (CanPanZoom && mPanZoomConfigured)
            {
                // A positive Delta zooms in and a zero or negative Delta zooms out. Each event is
                // one ZoomScale step, whatever its magnitude. When pan zoom is active, derived
                // classes do not see the wheel event.
                PanZoomMatrix = ZoomAt(e.GetPosition(mContainerElement), e.Delta > 0);
                HandlePanZoomActionCompleted();
            }
            else
            {
                OnContainerMouseWheel(e);
            }
        }

        /// <summary>
        /// Handles container mouse enter.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void HandleContainerMouseEnter(object sender, MouseEventArgs e)
        {
            e.Handled = true;

            // A press point is dropped if its button was released outside the container, so a
            // later move cannot start a drag from a stale point. If the button is still held, the
            // point is kept and the drag can continue.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                mLeftPressPoint = null;
            }

            if (e.RightButton != MouseButtonState.Pressed)
            {
                mRightPressPoint = null;
            }

            OnContainerMouseEnter(e);
            CancelDrag();
        }

        /// <summary>
        /// Handles container mouse leave.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        private void HandleContainerMouseLeave(object sender, MouseEventArgs e)
        {
            e.Handled = true;

            // This uses the same rule as on enter: press points survive only while their button is
            // still held.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                mLeftPressPoint = null;
            }

            if (e.RightButton != MouseButtonState.Pressed)
            {
                mRightPressPoint = null;
            }

            OnContainerMouseLeave(e);
            CancelDrag();
        }

        #endregion Event Handlers

        #region Private Methods

        /// <summary>
        ///     Starts or updates a pan drag operation.
        /// </summary>
        /// <param name="point">The point</param>
        private void StartUpdateDrag(Point point)
        {
            if (!mPanZoomConfigured || !CanPanZoom)
            {
                return;
            }

            // The live Mouse state is read instead of the event arguments, because this check also
            // depends on the configured drag button.
            var buttonPressed = (mDragButton == MouseButton.Left &&
                Mouse.LeftButton == MouseButtonState.Pressed) ||
                (mDragButton == MouseButton.Right &&
                Mouse.RightButton == MouseButtonState.Pressed);

            if (!buttonPressed)
            {
                return;
            }

            var pressPoint = mDragButton == MouseButton.Left ?
                mLeftPressPoint : mRightPressPoint;

            // Without a press point (the press happened outside the container or was cleared), no
            // drag starts.
            if (pressPoint != null && !mDragging)
            {
                // Start drag if mouse has moved
                if ((point - pressPoint.Value).Length > 5)
                {
                    // The threshold is a Euclidean distance over 5 DIPs. A move of (3,4) is
                    // exactly 5 and stays a click; a move of (4,4), about 5.66, starts the drag.
                    Cursor = Cursors.ScrollAll;
                    mDragging = true;
                }
            }

            if (mDragging)
            {
                // Pan content by drag offset
                var matrix = PanZoomMatrix;
                // Translate acts in view space. The first step includes the whole distance moved
                // since the press, so the content catches up with the cursor.
                matrix.Translate(point.X - pressPoint.Value.X, point.Y - pressPoint.Value.Y);
                PanZoomMatrix = matrix;

                // Then start new drag from here
                if (mDragButton == MouseButton.Left)
                {
                    // The anchor moves to the current point, so each later move pans only by its
                    // own delta.
                    mLeftPressPoint = point;
                }
                else
                {
                    mRightPressPoint = point;
                }
            }
        }

        /// <summary>
        /// Cancels a pan drag operation.
        /// </summary>
        private void CancelDrag()
        {
            if (!mPanZoomConfigured)
            {
                return;
            }

            var buttonPressed = (mDragButton == MouseButton.Left &&
                Mouse.LeftButton == MouseButtonState.Pressed) ||
                (mDragButton == MouseButton.Right &&
                Mouse.RightButton == MouseButtonState.Pressed);

            // This is called on every button up, enter, leave and unload, but it ends a drag only
            // once the drag button is released.
            if (mDragging && !buttonPressed)
            {
                Cursor = Cursors.Arrow;
                mDragging = false;

                // A finished drag counts as a completed pan action.
                HandlePanZoomActionCompleted();
            }
        }

        /// <summary>
        /// Handles pan zoom action completed by panning, zooming, animating or setting view.
        /// </summary>
        private void HandlePanZoomActionCompleted()
        {
            // The reset matrix is recomputed here from the current content and container size.
            mPanZoomWasReset = PanZoomMatricesEqual(PanZoomMatrix, PanZoomResetMatrix);

            OnPanZoomActionCompleted();
        }

        #endregion Private Methods
        
        /// <summary>
        /// The pan zoom matrix property.
        /// </summary>
        public static readonly DependencyProperty PanZoomMatrixProperty =
            DependencyProperty.Register(nameof(PanZoomMatrix), typeof(Matrix),
                typeof(PanZoomControlBase), new FrameworkPropertyMetadata(Matrix.Identity));

        /// <summary>
        ///     Can pan zoom property.
        /// </summary>
        public static readonly DependencyProperty CanPanZoomProperty =
            DependencyProperty.Register(nameof(CanPanZoom), typeof(bool), typeof(PanZoomControlBase));
        
        /// <summary>
        /// The container for panning and zooming.
        /// </summary>
        protected FrameworkElement mContainerElement;

        /// <summary>
        /// The panzoom animation.
        /// </summary>
        protected AnimationTimeline mPanZoomAnimation;

        /// <summary>
        /// The panzoom animation completed action.
        /// </summary>
        protected Action mPanZoomAnimationCompletedAction;
        
        /// <summary>
        /// The left mouse button press point.
        /// </summary>
        protected Point? mLeftPressPoint;

        /// <summary>
        /// The right mouse button press point.
        /// </summary>
        protected Point? mRightPressPoint;

        /// <summary>
        /// True if currently dragging.
        /// </summary>
        protected bool mDragging;
        
        /// <summary>
        /// True if panzoom was reset.
        /// </summary>
        private bool mPanZoomWasReset;

        /// <summary>
        /// True if panzoom options configured.
        /// </summary>
        private bool mPanZoomConfigured;

        /// <summary>
        /// True to reset pan zoom on double click.
        /// </summary>
        private bool mResetPanZoomOnDoubleClick;

        /// <summary>
        /// The button assigned for drag
        /// </summary>
        private MouseButton mDragButton;

        #region Properties

        /// <summary>
        /// Gets or sets the pan zoom matrix.
        /// </summary>
        /// <value>The pan zoom matrix.</value>
        public Matrix PanZoomMatrix
        {
            get { return (Matrix)GetValue(PanZoomMatrixProperty); }
            set { SetValue(PanZoomMatrixProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can pan zoom.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance can pan zoom; otherwise, <c>false</c>.
        /// </value>
        public bool CanPanZoom
        {
            // The default is false, so pan and zoom stay off until this is set, even after
            // ConfigurePanZoom.
            get { return (bool)GetValue(CanPanZoomProperty); }
            set { SetValue(CanPanZoomProperty, value); }
        }

        /// <summary>
        /// Gets the pan zoom reset matrix.
        /// </summary>
        /// <value>The pan zoom reset matrix.</value>
        protected Matrix PanZoomResetMatrix
        {
            get
            {
                // The reset matrix is computed on every read from the current content bounds and
                // container size; it is not cached.
                var contentBounds = GetContentBounds();
                return contentBounds.IsEmpty ? Matrix.Identity :
                    CenterShapeInView(contentBounds, true);
            }
        }

        /// <summary>
        /// Gets or sets the zoom scale.
        /// </summary>
        /// <value>The zoom scale.</value>
        protected double ZoomScale { get; set; }

        /// <summary>
        /// Gets or sets the zoom in limit.
        /// </summary>
        /// <value>The zoom in limit.</value>
        protected double ZoomInLimit { get; set; }

        /// <summary>
        /// Gets or sets the zoom out limit.
        /// </summary>
        /// <value>The zoom out limit.</value>
        protected double ZoomOutLimit { get; set; }

        /// <summary>
        /// Gets a value indicating if the last completed pan zoom action left the view at its
        /// reset transform.
        /// </summary>
        protected bool PanZoomWasReset
        {
            get { return mPanZoomWasReset; }
        }

        /// <summary>
        /// Gets the center view command.
        /// </summary>
        /// <value>The center view command.</value>
        public ICommand CenterViewCommand
        {
            get
            {
                // Each read creates a new command with no CanExecute predicate, so it is always
                // executable, and two reads give different instances.
                return new RelayCommand((p) =>
                {
                    CenterView();
                });
            }
        }

        /// <summary>
        /// Gets the zoom in command.
        /// </summary>
        /// <value>The zoom in command.</value>
        public ICommand ZoomInCommand
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    ZoomIn();
                });
            }
        }

        /// <summary>
        /// Gets the zoom out command.
        /// </summary>
        /// <value>The zoom out command.</value>
        public ICommand ZoomOutCommand
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    ZoomOut();
                });
            }
        }
        #endregion Properties
    }
}

/*
 * Draws the overlays for one image object in WPF: a filled, closed perimeter polygon, a polyline
 * track, a straight line, up to two point markers and an annotation icon. Coordinates come in
 * image units and are multiplied by a per-instance scale at render time. The perimeter and track
 * geometries are built lazily in OnRender and cached until their inputs or the scale change,
 * because OnPropertyChanged and HandleScaleChanged null the caches. Mouse handlers switch between
 * an optionally delayed info tooltip and an annotation tooltip, depending on whether the cursor is
 * over an opaque pixel of the icon. Clicking the icon toggles AnnotationPopupIsOpen, which adds or
 * removes a BalloonAdorner on the owner control's adorner layer.
 */
using RENRIVAN.Common;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RENRIVAN.HstudioNG.UI.Framework.Controls
{
	public class ImageObjectVisualizer :
		    FrameworkElement
	{
		/// <summary>
		/// The owner control's adorner layer hosts the popup, and popup anchors are translated into
		/// the owner's coordinates. Only the two-argument constructor sets it, and Dispose clears
		/// it.
		/// </summary>
		private UIElement mOwnerControl;
		/// <summary>
		/// Cached perimeter outline in scaled coordinates; null means OnRender rebuilds it on the
		/// next pass.
		/// </summary>
		StreamGeometry mPerimeterGeometry;
		/// <summary>
		/// Cached track polyline in scaled coordinates; null means OnRender rebuilds it on the next
		/// pass.
		/// </summary>
		StreamGeometry mTrackGeometry;
		ToolTip mInfoTooltip;
		/// <summary>
		/// Keeps StartInfoTooltip from recreating the timer or reopening the tip on every mouse
		/// move; StopInfoTooltip resets it.
		/// </summary>
		bool mInfoTooltipStarted;
		/// <summary>
		/// Pending delay timer for the info tooltip; null when no delay is running.
		/// </summary>
		DispatcherTimer mInfoTooltipTimer;
		ToolTip mAnnotationTooltip;
		/// <summary>
		/// Same guard for the annotation tooltip, so repeated mouse moves over the icon open it
		/// only once.
		/// </summary>
		bool mAnnotationTooltipStarted;
		/// <summary>
		/// Where the icon was drawn in the last render, in element coordinates. It is empty when
		/// the icon was not drawn, so hit tests against it fail.
		/// </summary>
		Rect mAnnotationIconRect;
		/// <summary>
		/// True while the cursor is over an opaque icon pixel; OnRender then draws the icon at 27
		/// instead of 18.
		/// </summary>
		bool mAnnotationIconHover;
		/// <summary>
		/// The popup adorner; non-null from creation until ShowOrHideAnnotationPopup or Dispose
		/// removes it.
		/// </summary>
		BalloonAdorner mAnnotationPopup;

		protected Matrix mTransformMatrix;

		/// <summary>
		/// Assigning an equal matrix does nothing; a different one replaces RenderTransform through
		/// OnTransformMatrixChanged.
		/// </summary>
		public Matrix TransformMatrix
		{
			get { return mTransformMatrix; }
			set
			{
				if (mTransformMatrix != value)
				{
					mTransformMatrix = value;
					OnTransformMatrixChanged();
				}
			}
		}

		/// <summary>
		/// Set by Dispose; popup creation, popup removal and icon clicks return early once it is
		/// true.
		/// </summary>
		private bool isDisposed = false;

		//*** Hover ***
		public bool Hover
		{
			get { return (bool)GetValue(HoverProperty); }
			set { SetValue(HoverProperty, value); }
		}
		/// <summary>
		/// Set true on mouse enter and false on mouse leave; AffectsRender schedules a new render
		/// pass whenever it flips.
		/// </summary>
		public static readonly DependencyProperty HoverProperty = DependencyProperty.Register("Hover", typeof(bool), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
		/// <summary>
		/// Lets outside code watch Hover changes through AddValueChanged without subclassing.
		/// </summary>
		public static readonly DependencyPropertyDescriptor HoverPropertyDescriptor =
			DependencyPropertyDescriptor.FromProperty(HoverProperty, typeof(ImageObjectVisualizer));

		/// <summary>
		/// Each read returns a new RelayCommand. The command clears AnnotationPopupIsOpen, and
		/// OnPropertyChanged then removes the adorner.
		/// </summary>
		public ICommand CloseAnnotationCommand
		{
			get
			{
				return new RelayCommand((p) =>                   {                 AnnotationPopupIsOpen = false;                   });
			}
		}

		//*** Perimeter ***
		public int[] Perimeter
		{
			get { return (int[])GetValue(PerimeterProperty); }
			set { SetValue(PerimeterProperty, value); }
		}
		/// <summary>
		/// Flattened x,y pairs in image pixel units; at least four values (two vertices) are needed
		/// before anything is drawn. Replacing the array drops the cached geometry, but changing
		/// its elements in place does not.
		/// </summary>
		public static readonly DependencyProperty PerimeterProperty = DependencyProperty.Register("Perimeter", typeof(int[]), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public Brush PerimeterBrush
		{
			get { return (Brush)GetValue(PerimeterBrushProperty); }
			set { SetValue(PerimeterBrushProperty, value); }
		}
		public static readonly DependencyProperty PerimeterBrushProperty = DependencyProperty.Register("PerimeterBrush", typeof(Brush), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

		public Brush PerimeterFillBrush
		{
			get { return (Brush)GetValue(PerimeterFillBrushProperty); }
			set { SetValue(PerimeterFillBrushProperty, value); }
		}
		public static readonly DependencyProperty PerimeterFillBrushProperty = DependencyProperty.Register("PerimeterFillBrush", typeof(Brush), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

		public double PerimeterThickness
		{
			get { return (double)GetValue(PerimeterThicknessProperty); }
			set { SetValue(PerimeterThicknessProperty, value); }
		}
		public static readonly DependencyProperty PerimeterThicknessProperty = DependencyProperty.Register("PerimeterThickness", typeof(double), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

		public DashStyle PerimeterDashStyle
		{
			get { return (DashStyle)GetValue(PerimeterDashStyleProperty); }
			set { SetValue(PerimeterDashStyleProperty, value); }
		}
		public static readonly DependencyProperty PerimeterDashStyleProperty = DependencyProperty.Register("PerimeterDashStyle", typeof(DashStyle), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(DashStyles.Solid, FrameworkPropertyMetadataOptions.AffectsRender));

		//*** Track ***
		public IList<Point> Track
		{
			get { return (IList<Point>)GetValue(TrackProperty); }
			set { SetValue(TrackProperty, value); }
		}
		/// <summary>
		/// Points in image units. The polyline starts at the last point and runs backwards toward
		/// the first, so the newest end is always drawn.
		/// </summary>
		public static readonly DependencyProperty TrackProperty = DependencyProperty.Register("Track", typeof(IList<Point>), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public Brush TrackBrush
		{
			get { return (Brush)GetValue(TrackBrushProperty); }
			set { SetValue(TrackBrushProperty, value); }
		}
		public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register("TrackBrush", typeof(Brush), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public double TrackThickness
		{
			get { return (double)GetValue(TrackThicknessProperty); }
			set { SetValue(TrackThicknessProperty, value); }
		}
		public static readonly DependencyProperty TrackThicknessProperty = DependencyProperty.Register("TrackThickness", typeof(double), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

		public int TrackLength
		{
			get { return (int)GetValue(TrackLengthProperty); }
			set { SetValue(TrackLengthProperty, value); }
		}
		/// <summary>
		/// -1 draws every segment, 0 draws no track, and a positive n draws at most the newest n
		/// segments. Example: with 10 points and n = 3, the line runs from Track[9] through
		/// Track[8] and Track[7] to Track[6].
		/// </summary>
		public static readonly DependencyProperty TrackLengthProperty = DependencyProperty.Register("TrackLength", typeof(int), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));

		//*** Line ***
		public bool LineVisible
		{
			get { return (bool)GetValue(LineVisibleProperty); }
			set { SetValue(LineVisibleProperty, value); }
		}
		/// <summary>
		/// When false, the line between LineFromPoint and LineToPoint is skipped entirely.
		/// </summary>
		public static readonly DependencyProperty LineVisibleProperty = DependencyProperty.Register("LineVisible", typeof(bool), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

		public Point LineFromPoint
		{
			get { return (Point)GetValue(LineFromPointProperty); }
			set { SetValue(LineFromPointProperty, value); }
		}
		public static readonly DependencyProperty LineFromPointProperty = DependencyProperty.Register("LineFromPoint", typeof(Point), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender));

		public Point LineToPoint
		{
			get { return (Point)GetValue(LineToPointProperty); }
			set { SetValue(LineToPointProperty, value); }
		}
		public static readonly DependencyProperty LineToPointProperty = DependencyProperty.Register("LineToPoint", typeof(Point), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender));

		public Brush LineBrush
		{
			get { return (Brush)GetValue(LineBrushProperty); }
			set { SetValue(LineBrushProperty, value); }
		}
		public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register("LineBrush", typeof(Brush), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(Brushes.Blue, FrameworkPropertyMetadataOptions.AffectsRender));

		public double LineThickness
		{
			get { return (double)GetValue(LineThicknessProperty); }
			set { SetValue(LineThicknessProperty, value); }
		}
		public static readonly DependencyProperty LineThicknessProperty = DependencyProperty.Register("LineThickness", typeof(double), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

		public DashStyle LineStyle
		{
			get { return (DashStyle)GetValue(LineStyleProperty); }
			set { SetValue(LineStyleProperty, value); }
		}
		public static readonly DependencyProperty LineStyleProperty = DependencyProperty.Register("LineStyle", typeof(DashStyle), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(DashStyles.Solid, FrameworkPropertyMetadataOptions.AffectsRender));

		//*** Single Point ***
		public bool PointVisible
		{
			get { return (bool)GetValue(PointVisibleProperty); }
			set { SetValue(PointVisibleProperty, value); }
		}
		/// <summary>
		/// When true, a marker is drawn at PointPosition times the current scale.
		/// </summary>
		public static readonly DependencyProperty PointVisibleProperty = DependencyProperty.Register("PointVisible", typeof(bool), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

		public Point PointPosition
		{
			get { return (Point)GetValue(PointPositionProperty); }
			set { SetValue(PointPositionProperty, value); }
		}
		public static readonly DependencyProperty PointPositionProperty = DependencyProperty.Register("PointPosition", typeof(Point), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender));

		public Brush PointBrush
		{
			get { return (Brush)GetValue(PointBrushProperty); }
			set { SetValue(PointBrushProperty, value); }
		}
		public static readonly DependencyProperty PointBrushProperty = DependencyProperty.Register("PointBrush", typeof(Brush), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(Brushes.Blue, FrameworkPropertyMetadataOptions.AffectsRender));

		public double PointThickness
		{
			get { return (double)GetValue(PointThicknessProperty); }
			set { SetValue(PointThicknessProperty, value); }
		}
		public static readonly DependencyProperty PointThicknessProperty = DependencyProperty.Register("PointThickness", typeof(double), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

		public BulletStyle PointBulletStyle
		{
			get { return (BulletStyle)GetValue(PointBulletStyleProperty); }
			set { SetValue(PointBulletStyleProperty, value); }
		}
		/// <summary>
		/// Only Cross and RoundFilled produce output; any other value draws nothing for either
		/// point.
		/// </summary>
		public static readonly DependencyProperty PointBulletStyleProperty = DependencyProperty.Register("PointBulletStyle", typeof(BulletStyle), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(BulletStyle.Cross, FrameworkPropertyMetadataOptions.AffectsRender));

		public double PointBulletSize
		{
			get { return (double)GetValue(PointBulletSizeProperty); }
			set { SetValue(PointBulletSizeProperty, value); }
		}
		/// <summary>
		/// Half the cross arm length or the circle radius, in element units; unlike positions, it
		/// is not multiplied by the scale.
		/// </summary>
		public static readonly DependencyProperty PointBulletSizeProperty = DependencyProperty.Register("PointBulletSize", typeof(double), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(3.0, FrameworkPropertyMetadataOptions.AffectsRender));

		//*** Second Point ***
		public bool PointSecondVisible
		{
			get { return (bool)GetValue(PointSecondVisibleProperty); }
			set { SetValue(PointSecondVisibleProperty, value); }
		}
		/// <summary>
		/// The second marker reuses PointThickness, PointBulletStyle and PointBulletSize; only its
		/// position and brush are its own.
		/// </summary>
		public static readonly DependencyProperty PointSecondVisibleProperty = DependencyProperty.Register("PointSecondVisible", typeof(bool), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

		public Point PointSecondPosition
		{
			get { return (Point)GetValue(PointSecondPositionProperty); }
			set { SetValue(PointSecondPositionProperty, value); }
		}
		public static readonly DependencyProperty PointSecondPositionProperty = DependencyProperty.Register("PointSecondPosition", typeof(Point), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender));

		public Brush PointSecondBrush
		{
			get { return (Brush)GetValue(PointSecondBrushProperty); }
			set { SetValue(PointSecondBrushProperty, value); }
		}
		public static readonly DependencyProperty PointSecondBrushProperty = DependencyProperty.Register("PointSecondBrush", typeof(Brush), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(Brushes.Blue, FrameworkPropertyMetadataOptions.AffectsRender));

		//*** Annotation ***
		public bool AnnotationIconVisible
		{
			get { return (bool)GetValue(AnnotationIconVisibleProperty); }
			set { SetValue(AnnotationIconVisibleProperty, value); }
		}
		/// <summary>
		/// The icon is drawn only while a source is set and the popup is closed.
		/// </summary>
		public static readonly DependencyProperty AnnotationIconVisibleProperty = DependencyProperty.Register("AnnotationIconVisible", typeof(bool), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

		public ImageSource AnnotationIconSource
		{
			get { return (ImageSource)GetValue(AnnotationIconSourceProperty); }
			set { SetValue(AnnotationIconSourceProperty, value); }
		}
		public static readonly DependencyProperty AnnotationIconSourceProperty = DependencyProperty.Register("AnnotationIconSource", typeof(ImageSource), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public Point AnnotationIconPosition
		{
			get { return (Point)GetValue(AnnotationIconPositionProperty); }
			set { SetValue(AnnotationIconPositionProperty, value); }
		}
		/// <summary>
		/// In image units; a change moves any open popup through SetAnnotationPopupLocation.
		/// </summary>
		public static readonly DependencyProperty AnnotationIconPositionProperty = DependencyProperty.Register("AnnotationIconPosition", typeof(Point), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsRender));

		public Style AnnotationIconHoverTooltipStyle
		{
			get { return (Style)GetValue(AnnotationIconHoverTooltipStyleProperty); }
			set { SetValue(AnnotationIconHoverTooltipStyleProperty, value); }
		}
		/// <summary>
		/// Applied when the annotation tooltip is first created, and pushed to it again on later
		/// changes.
		/// </summary>
		public static readonly DependencyProperty AnnotationIconHoverTooltipStyleProperty = DependencyProperty.Register("AnnotationIconHoverTooltipStyle", typeof(Style), typeof(ImageObjectVisualizer));

		public bool AnnotationPopupIsOpen
		{
			get { return (bool)GetValue(AnnotationPopupIsOpenProperty); }
			set { SetValue(AnnotationPopupIsOpenProperty, value); }
		}
		/// <summary>
		/// Toggled by clicking the icon and cleared by CloseAnnotationCommand. It is also cleared
		/// when the element becomes invisible or the adorner unloads; each change creates or
		/// removes the popup.
		/// </summary>
		public static readonly DependencyProperty AnnotationPopupIsOpenProperty = DependencyProperty.Register("AnnotationPopupIsOpen", typeof(bool), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

		public Brush AnnotationPopupBackground
		{
			get { return (Brush)GetValue(AnnotationPopupBackgroundProperty); }
			set { SetValue(AnnotationPopupBackgroundProperty, value); }
		}
		/// <summary>
		/// Passed to the adorner at creation and also bound, so later changes reach an open popup.
		/// </summary>
		public static readonly DependencyProperty AnnotationPopupBackgroundProperty = DependencyProperty.Register("AnnotationPopupBackground", typeof(Brush), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(Brushes.Gray));

		public DataTemplate AnnotationPopupContentTemplate
		{
			get { return (DataTemplate)GetValue(AnnotationPopupContentTemplateProperty); }
			set { SetValue(AnnotationPopupContentTemplateProperty, value); }
		}
		/// <summary>
		/// Copied into an open popup's ContentPresenter when it changes.
		/// </summary>
		public static readonly DependencyProperty AnnotationPopupContentTemplateProperty = DependencyProperty.Register("AnnotationPopupContentTemplate", typeof(DataTemplate), typeof(ImageObjectVisualizer));

		//*** Info ***
		public bool InfoTooltipEnabled
		{
			get { return (bool)GetValue(InfoTooltipEnabledProperty); }
			set { SetValue(InfoTooltipEnabledProperty, value); }
		}
		/// <summary>
		/// Defaults to false, so no info tooltip opens unless this is set.
		/// </summary>
		public static readonly DependencyProperty InfoTooltipEnabledProperty = DependencyProperty.Register("InfoTooltipEnabled", typeof(bool), typeof(ImageObjectVisualizer));

		public int InfoTooltipDelayMs
		{
			get { return (int)GetValue(InfoTooltipDelayMsProperty); }
			set { SetValue(InfoTooltipDelayMsProperty, value); }
		}
		/// <summary>
		/// Values of 50 or less open the tooltip at once; larger values start a DispatcherTimer
		/// with this interval.
		/// </summary>
		public static readonly DependencyProperty InfoTooltipDelayMsProperty = DependencyProperty.Register("InfoTooltipDelayMs", typeof(int), typeof(ImageObjectVisualizer),
			new FrameworkPropertyMetadata(1000));

		public Style InfoTooltipStyle
		{
			get { return (Style)GetValue(InfoTooltipStyleProperty); }
			set { SetValue(InfoTooltipStyleProperty, value); }
		}
		public static readonly DependencyProperty InfoTooltipStyleProperty = DependencyProperty.Register("InfoTooltipStyle", typeof(Style), typeof(ImageObjectVisualizer));

		/// <summary>
		/// Leaves the owner null and the scale at 1.0; the popup and its anchor translation use the
		/// owner supplied by the other constructor.
		/// </summary>
		public ImageObjectVisualizer()
		{
		}

		/// <summary>
		/// Factor from image units to element units. Example: at scale 2, perimeter vertex (10,20)
		/// becomes (21,41) after the half-pixel offset.
		/// </summary>
		private double mScale = 1.0;
		public ImageObjectVisualizer(UIElement owner, double scale)
		{
			mOwnerControl = owner;
			mScale = scale;
		}

		/// <summary>
		/// Clearing AnnotationPopupIsOpen first lets ShowOrHideAnnotationPopup remove the adorner
		/// while isDisposed is still false. The explicit removal below covers a popup that survived
		/// because the property was already false. The flag is set last.
		/// </summary>
		public void Dispose()
		{
			AnnotationPopupIsOpen = false;

			if (mAnnotationPopup != null)
			{
				AdornerLayer.GetAdornerLayer(mOwnerControl).Remove(mAnnotationPopup);
				mAnnotationPopup = null;
			}

			StopInfoTooltip();
			StopAnnotationTooltip();
			mOwnerControl = null;
			isDisposed = true;
		}

		/// <summary>
		/// Both cached geometries are in scaled coordinates, so they are dropped. The popup anchor
		/// recomputed here uses the no-perimeter branch until OnRender rebuilds the outline and
		/// places it again.
		/// </summary>
		internal void HandleScaleChanged(double scale)
		{
			if (mScale != scale)
			{
				mScale = scale;
				mPerimeterGeometry = null;
				mTrackGeometry = null;
				InvalidateVisual();
				SetAnnotationPopupLocation();
			}
		}

		/// <summary>
		/// Recomputes popup anchors in owner coordinates when this element moves relative to the
		/// owner.
		/// </summary>
		internal void HandlePanelChange()
		{
			SetAnnotationPopupLocation();
		}

		/// <summary>
		/// Rendering itself is scheduled by AffectsRender metadata; this override only drops caches
		/// and keeps tooltips and the popup in step.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == PerimeterProperty)
			{
				mPerimeterGeometry = null;
			}
			else if (e.Property == TrackProperty || e.Property == TrackLengthProperty)
			{
				mTrackGeometry = null;
			}
			else if (e.Property == InfoTooltipStyleProperty)
			{
				if (mInfoTooltip != null)
					mInfoTooltip.Style = InfoTooltipStyle;
			}
			else if (e.Property == AnnotationIconPositionProperty)
			{
				SetAnnotationPopupLocation();
			}
			else if (e.Property == AnnotationIconHoverTooltipStyleProperty)
			{
				if (mAnnotationTooltip != null)
					mAnnotationTooltip.Style = AnnotationIconHoverTooltipStyle;
			}
			else if (e.Property == AnnotationPopupIsOpenProperty)
			{
				ShowOrHideAnnotationPopup();
			}
			else if (e.Property == AnnotationPopupContentTemplateProperty)
			{
				if (mAnnotationPopup != null)
					(mAnnotationPopup.Child as ContentPresenter).ContentTemplate = AnnotationPopupContentTemplate;
			}
			else if (e.Property == IsVisibleProperty && IsVisible == false)
			{
				if (AnnotationPopupIsOpen)
					AnnotationPopupIsOpen = false;
			}
		}

		/// <summary>
		/// Draws, bottom to top, the perimeter, track, line, first point, second point, and then
		/// the icon.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			// Geometry is rebuilt only when the cache is empty, which is after creation, a
			// Perimeter change or a scale change.
			if (Perimeter != null && Perimeter.Length >= 4 && mPerimeterGeometry == null)
			{
				mPerimeterGeometry = new StreamGeometry();
				var gc = mPerimeterGeometry.Open();
				// Each vertex is moved by half a pixel to the pixel centre. The figure is filled
				// and closed, so the last vertex joins the first.
				gc.BeginFigure(new Point((Perimeter[0] + 0.5) * mScale, (Perimeter[1] + 0.5) * mScale), true, true);

				// Steps over x,y pairs; Perimeter[i] is x and Perimeter[i + 1] is y.
				for (int i = 2; i < Perimeter.Length; i += 2)
				{
					gc.LineTo(new Point((Perimeter[i] + 0.5) * mScale, (Perimeter[i + 1] + 0.5) * mScale), true, true);
				}
				gc.Close();

				// The popup anchors depend on the outline, so they are recomputed as soon as a new
				// outline exists.
				SetAnnotationPopupLocation();
			}

			if (mPerimeterGeometry != null)
			{
				var pen = new Pen(PerimeterBrush, PerimeterThickness);
				pen.DashStyle = PerimeterDashStyle;
				drawingContext.DrawGeometry(PerimeterFillBrush, pen, mPerimeterGeometry);
			}

			if (Track != null && Track.Count > 1 && TrackLength != 0 && mTrackGeometry == null)
			{
				mTrackGeometry = new StreamGeometry();
				var gc = mTrackGeometry.Open();
				// Track points get no half-pixel offset, and the figure is open and unfilled.
				gc.BeginFigure(new Point(Track.Last().X * mScale, Track.Last().Y * mScale), true, false);

				// A negative TrackLength means every segment, which is one fewer than the point
				// count.
				var length = TrackLength < 0 ? Track.Count - 1 : TrackLength;

				// Stops when the segment budget runs out or the first point is reached, whichever
				// comes first.
				for (int i = Track.Count - 2; length > 0 && i >= 0; length--, i--)
				{
					gc.LineTo(new Point(Track[i].X * mScale, Track[i].Y * mScale), true, false);
				}
				gc.Close();
			}

			if (mTrackGeometry != null)
			{
				var pen = new Pen(TrackBrush, TrackThickness);
				// A null fill brush strokes the open polyline only.
				drawingContext.DrawGeometry(null, pen, mTrackGeometry);
			}

			if (LineVisible)
			{
				var pen = new Pen(LineBrush, LineThickness);
				pen.DashStyle = LineStyle;
				drawingContext.DrawLine(pen, LineFromPoint.Scale(mScale), LineToPoint.Scale(mScale));
			}

			if (PointVisible)
			{
				var pen = new Pen(PointBrush, PointThickness);
				var p = new Point(PointPosition.X * mScale, PointPosition.Y * mScale);

				// Two strokes of length 2 × PointBulletSize cross at the point.
				if (PointBulletStyle == BulletStyle.Cross)
				{
					drawingContext.DrawLine(pen, new Point(p.X - PointBulletSize, p.Y), new Point(p.X + PointBulletSize, p.Y));
					drawingContext.DrawLine(pen, new Point(p.X, p.Y - PointBulletSize), new Point(p.X, p.Y + PointBulletSize));
				}
				else if (PointBulletStyle == BulletStyle.RoundFilled)
				{
					// A filled circle is drawn, then a slightly larger circle with a 1-unit black
					// outline, filled again with the same brush, on top of it.
					drawingContext.DrawEllipse(PointBrush, pen, p, PointBulletSize, PointBulletSize);
					drawingContext.DrawEllipse(PointBrush, new Pen(Brushes.Black, 1.0), p, PointBulletSize + 1, PointBulletSize + 1);
				}
			}

			if (PointSecondVisible)
			{
				var pen = new Pen(PointSecondBrush, PointThickness);
				var p = new Point(PointSecondPosition.X * mScale, PointSecondPosition.Y * mScale);

				if (PointBulletStyle == BulletStyle.Cross)
				{
					drawingContext.DrawLine(pen, new Point(p.X - PointBulletSize, p.Y), new Point(p.X + PointBulletSize, p.Y));
					drawingContext.DrawLine(pen, new Point(p.X, p.Y - PointBulletSize), new Point(p.X, p.Y + PointBulletSize));
				}
				else if (PointBulletStyle == BulletStyle.RoundFilled)
				{
					drawingContext.DrawEllipse(PointSecondBrush, pen, p, PointBulletSize, PointBulletSize);
					drawingContext.DrawEllipse(PointSecondBrush, new Pen(Brushes.Black, 1.0), p, PointBulletSize + 1, PointBulletSize + 1);
				}
			}

			// The rectangle is reset on every pass, so hit tests match only an icon that is
			// currently drawn.
			mAnnotationIconRect = new Rect();
			if (AnnotationIconVisible && AnnotationIconSource != null && AnnotationPopupIsOpen == false)
			{
				var w = AnnotationIconSource.Width;
				var h = AnnotationIconSource.Height;

				// The hovered icon is drawn larger, which also enlarges the hit area used by
				// IsOverAnnotationIcon.
				var d = mAnnotationIconHover ? 27 : 18;   // desired size

				// Scales the longer side to d and keeps the aspect ratio. Example: a 36×24 source
				// with d = 18 gives factor 0.5, drawn at 18×12.
				var factor = d * w > d * h ? d / w : d / h;
				var iw = AnnotationIconSource.Width * factor;
				var ih = AnnotationIconSource.Height * factor;
				// Centres the icon on its scaled position.
				mAnnotationIconRect = new Rect(AnnotationIconPosition.X * mScale - iw / 2, AnnotationIconPosition.Y * mScale - ih / 2, iw, ih);
				drawingContext.DrawImage(AnnotationIconSource, mAnnotationIconRect);
			}
		}

		/// <summary>
		/// Entering the icon switches from the info tooltip to the annotation tooltip, and leaving
		/// it switches back. A change in the hover flag re-renders the icon at its other size.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (IsOverAnnotationIcon(e.GetPosition(this)))
			{
				if (mAnnotationIconHover == false)
				{ 
					mAnnotationIconHover = true;
					InvalidateVisual();
				}

				StartAnnotationTooltip();
				StopInfoTooltip();
			}
			else
			{
				if (mAnnotationIconHover == true)
				{
					mAnnotationIconHover = false;
					InvalidateVisual();
				}

				StartInfoTooltip();
				StopAnnotationTooltip();
			}

			// With Absolute placement the offsets are screen coordinates, so an open tooltip
			// follows the cursor at 15 units down and right.
			if (mInfoTooltip != null && mInfoTooltip.IsOpen)
			{
				var p = MouseUtils.GetMousePositionDPIScaled(null);
				mInfoTooltip.HorizontalOffset = p.X + 15;
				mInfoTooltip.VerticalOffset = p.Y + 15;
			}

			if (mAnnotationTooltip != null && mAnnotationTooltip.IsOpen)
			{
				var p = MouseUtils.GetMousePositionDPIScaled(null);
				mAnnotationTooltip.HorizontalOffset = p.X + 15;
				mAnnotationTooltip.VerticalOffset = p.Y + 15;
			}
		}

		/// <summary>
		/// Picks which tooltip to start from the entry position; the Hover change schedules the
		/// render that shows the icon's hover size.
		/// </summary>
		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);

			if (IsOverAnnotationIcon(e.GetPosition(this)))
			{
				mAnnotationIconHover = true;
				StartAnnotationTooltip();
			}
			else
			{
				StartInfoTooltip();
			}

			Hover = true;
		}

		/// <summary>
		/// Closes both tooltips and stops any pending delay timer, so a tip does not open after the
		/// cursor has left.
		/// </summary>
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);

			StopInfoTooltip();
			StopAnnotationTooltip();


			mAnnotationIconHover = false;

			Hover = false;



		}


		/// <summary>
		/// A click toggles the popup only while the cursor is over an opaque icon pixel. Marking it
		/// handled keeps it from bubbling to parent elements.
		/// </summary>
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if (isDisposed)
			{
				System.Console.WriteLine("Disposed on mouse");
				return;
			}

			if (mAnnotationIconHover)
			{
				e.Handled = true;
				AnnotationPopupIsOpen = !AnnotationPopupIsOpen;
			}
		}

		/// <summary>
		/// Walks one unit at a time up from the icon until leaving the perimeter fill, then down,
		/// giving anchors just above and just below the shape. Example: icon at (50,50), scale 1,
		/// outline spanning y 30.5 to 70.5: the above anchor is y = 30 and the below anchor is y =
		/// 71. An icon outside the outline gets both anchors at its own position.
		/// </summary>
		private void SetAnnotationPopupLocation()
		{
			if (mAnnotationPopup != null)
			{

				if (mPerimeterGeometry != null)
				{
					var p = new Point(AnnotationIconPosition.X * mScale, AnnotationIconPosition.Y * mScale);
					while (mPerimeterGeometry.FillContains(p))
						p.Y--;

					mAnnotationPopup.PointLocation = TranslatePoint(p, mOwnerControl);

					p = new Point(AnnotationIconPosition.X * mScale, AnnotationIconPosition.Y * mScale);
					while (mPerimeterGeometry.FillContains(p))
						p.Y++;

					mAnnotationPopup.PointLocationBelow = TranslatePoint(p, mOwnerControl);
				}
				else
				{ 
					
					mAnnotationPopup.PointLocation = TranslatePoint(new Point(AnnotationIconPosition.X * mScale, AnnotationIconPosition.Y * mScale), mOwnerControl);
					mAnnotationPopup.PointLocationBelow = mAnnotationPopup.PointLocation;
				}
			}
		}

		/// <summary>
		/// Content is set to the current DataContext on every start, so the tip shows the element's
		/// current data. The started flag is set whether the tip opened at once or waits for the
		/// timer.
		/// </summary>
		private void StartInfoTooltip()
		{
			if (InfoTooltipEnabled && !mInfoTooltipStarted)
			{
				if (mInfoTooltip == null)
				{
					mInfoTooltip = new ToolTip { Placement = PlacementMode.Absolute, Style = InfoTooltipStyle, PlacementTarget = this };
				}
				mInfoTooltip.Content = DataContext;

				Action openTip = () =>
				{
					var p = MouseUtils.GetMousePositionDPIScaled(null);
					mInfoTooltip.HorizontalOffset = p.X + 15;
					mInfoTooltip.VerticalOffset = p.Y + 15;
					mInfoTooltip.IsOpen = true;
				};

				if (InfoTooltipDelayMs <= 50)
					openTip();
				else
				{
					// Input priority lets the tick run alongside input processing rather than
					// after lower-priority work.
					mInfoTooltipTimer = new DispatcherTimer(DispatcherPriority.Input);
					mInfoTooltipTimer.Tick += (s, e) => { openTip(); };
					mInfoTooltipTimer.Interval = new TimeSpan(0, 0, 0, 0, InfoTooltipDelayMs);
					mInfoTooltipTimer.Start();
				}

				mInfoTooltipStarted = true;
			}
		}

		/// <summary>
		/// The timer is cancelled before the tip is closed, so a pending tick cannot reopen it.
		/// Calling this when nothing was started does nothing.
		/// </summary>
		private void StopInfoTooltip()
		{
			if (mInfoTooltipTimer != null)
			{
				mInfoTooltipTimer.Stop();
				mInfoTooltipTimer = null;
			}
			if (mInfoTooltip != null)
			{
				mInfoTooltip.IsOpen = false;
				mInfoTooltipStarted = false;
			}
		}

		/// <summary>
		/// Unlike the info tip, this one opens at once and does not depend on InfoTooltipEnabled.
		/// </summary>
		private void StartAnnotationTooltip()
		{
			if (!mAnnotationTooltipStarted)
			{
				if (mAnnotationTooltip == null)
				{
					mAnnotationTooltip = new ToolTip { Placement = PlacementMode.Absolute, Style = AnnotationIconHoverTooltipStyle };
				}
				mAnnotationTooltip.Content = DataContext;

				var p = MouseUtils.GetMousePositionDPIScaled(null);
				mAnnotationTooltip.HorizontalOffset = p.X + 15;
				mAnnotationTooltip.VerticalOffset = p.Y + 15;
				mAnnotationTooltip.IsOpen = true;

				mAnnotationTooltipStarted = true;
			}
		}

		private void StopAnnotationTooltip()
		{
			if (mAnnotationTooltip != null)
			{
				mAnnotationTooltip.IsOpen = false;
				mAnnotationTooltipStarted = false;
			}
		}

		/// <summary>
		/// Hit test: the point must be inside the drawn rectangle, and for bitmap icons the pixel
		/// under it must be visibly opaque. Example: a rectangle 18 wide over a 36-pixel-wide
		/// bitmap maps an offset of 9 to pixel column 18.
		/// </summary>
		private bool IsOverAnnotationIcon(Point position)
		{
			if (mAnnotationIconRect.Contains(position))
			{
				if (AnnotationIconSource is BitmapSource)
				{
					var img = AnnotationIconSource as BitmapSource;
					int xOfPixel = (int)((position.X - mAnnotationIconRect.X) / mAnnotationIconRect.Width * img.PixelWidth);
					int yOfPixel = (int)((position.Y - mAnnotationIconRect.Y) / mAnnotationIconRect.Height * img.PixelHeight);

					byte[] b = new byte[4];
					// Copies a single pixel into a 4-byte buffer; the fourth byte is read as
					// alpha, as in 32-bit BGRA layouts, and values below 10 count as transparent.
					img.CopyPixels(new Int32Rect(xOfPixel, yOfPixel, 1, 1), b, 4, 0);

					return b[3] >= 10;       // Alpha
				}
				else
				{
					// Non-bitmap sources have no readable pixels, so the whole rectangle counts as
					// a hit.
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Creates the popup only when the element is visible, the property is open and no popup
		/// exists; removes it when the property is closed and one exists. Other combinations leave
		/// things unchanged.
		/// </summary>
		private void ShowOrHideAnnotationPopup()
		{
			if (IsVisible && AnnotationPopupIsOpen && mAnnotationPopup == null)
			{
				if (isDisposed)
				{
					System.Console.WriteLine("Disposed on create popup");
					return;
				}

				// The hover tooltip would overlap the balloon, so it is closed first.
				StopAnnotationTooltip();

				var content = new AnnotationPopupContent { Visualizer = this };
				content.ContentTemplate = AnnotationPopupContentTemplate;
				content.Content = DataContext;

				mAnnotationPopup = new BalloonAdorner(mOwnerControl) { Orientation = Orientation.Vertical, Background = AnnotationPopupBackground, PointerDistance = 20, PointerWidth = 15 };
				// If the adorner unloads for another reason, this handler keeps
				// AnnotationPopupIsOpen in step.
				mAnnotationPopup.Unloaded += (s, e) => { AnnotationPopupIsOpen = false; };
				mAnnotationPopup.SetBinding(BalloonAdorner.BackgroundProperty, new Binding("AnnotationPopupBackground") { Source = this });

				mAnnotationPopup.Child = content;

				// Anchors are set before the adorner is added, so it first appears at the right
				// place.
				SetAnnotationPopupLocation();

				var layer = AdornerLayer.GetAdornerLayer(mOwnerControl);
				// Without an adorner layer, the popup object is kept but not shown.
				if (layer != null)
					layer.Add(mAnnotationPopup);
			}
			else if (AnnotationPopupIsOpen == false && mAnnotationPopup != null)
			{
				if (isDisposed)
				{
					System.Console.WriteLine("Disposed on remove popup");
					return;
				}

				var layer = AdornerLayer.GetAdornerLayer(mOwnerControl);
				if (layer != null)
					layer.Remove(mAnnotationPopup);

				// Cleared even when no layer was found, so a later open builds a fresh popup.
				mAnnotationPopup = null;
			}
		}

		/// <summary>
		/// Gives the popup content a reference back to the visualizer that created it.
		/// </summary>
		internal class AnnotationPopupContent : ContentPresenter
		{
			public ImageObjectVisualizer Visualizer { get; set; }
		}

		/// <summary>
		/// Changes only RenderTransform, so layout size and position are unaffected.
		/// </summary>
		protected void OnTransformMatrixChanged()
		{
			this.RenderTransform = new MatrixTransform(mTransformMatrix);
		}
	}
}

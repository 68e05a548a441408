using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace RENRIVAN.WPFElements
{
	/// <summary>
	/// Base for plot controls. It holds the graph-area layout and style properties and the shared
	/// hover-highlight animation.
	/// </summary>
	public class PlotBase : ContentControl
	{
		/// <summary>
		/// Identifies the GraphAreaPadding dependency property.
		/// </summary>
		public static readonly DependencyProperty GraphAreaPaddingProperty = DependencyProperty.Register(nameof(GraphAreaPadding), typeof(Thickness), typeof(PlotBase), new FrameworkPropertyMetadata(new Thickness(50, 10, 30, 30)));

		/// <summary>
		/// Gets or sets additional padding that surrounds the graph area to give room for axis and legends.
		/// </summary>
		public Thickness GraphAreaPadding
		{
			get => (Thickness)GetValue(GraphAreaPaddingProperty);
			set => SetValue(GraphAreaPaddingProperty, value);
		}

		/// <summary>
		/// Identifies the GraphAreaSquare dependency property.
		/// </summary>
		public static readonly DependencyProperty GraphAreaSquareProperty = DependencyProperty.Register(nameof(GraphAreaSquare), typeof(bool), typeof(PlotBase), new FrameworkPropertyMetadata(false));

		/// <summary>
		/// Gets or sets a value that determines whether the graph area should be square.
		/// </summary>
		public bool GraphAreaSquare
		{
			get => (bool)GetValue(GraphAreaSquareProperty);
			set => SetValue(GraphAreaSquareProperty, value);
		}

		/// <summary>
		/// Identifies the GraphsSource dependency property.
		/// </summary>
		public static readonly DependencyProperty GraphsSourceProperty = DependencyProperty.Register(nameof(GraphsSource), typeof(IEnumerable), typeof(PlotBase), new FrameworkPropertyMetadata(null));

		/// <summary>
		/// Gets or sets a collection of graphs to display.
		/// </summary>
		public IEnumerable GraphsSource
		{
			get => (IEnumerable)GetValue(GraphsSourceProperty);
			set => SetValue(GraphsSourceProperty, value);
		}

		/// <summary>
		/// Identifies the GraphStyle dependency property.
		/// </summary>
		public static readonly DependencyProperty GraphStyleProperty = DependencyProperty.Register(nameof(GraphStyle), typeof(Style), typeof(PlotBase), new FrameworkPropertyMetadata(null));

		/// <summary>
		/// Gets or sets the style to use for all graphs.
		/// </summary>
		public Style GraphStyle
		{
			get => (Style)GetValue(GraphStyleProperty);
			set => SetValue(GraphStyleProperty, value);
		}

		/// <summary>
		/// Identifies the GraphStyleSelector dependency property.
		/// </summary>
		public static readonly DependencyProperty GraphStyleSelectorProperty = DependencyProperty.Register(nameof(GraphStyleSelector), typeof(StyleSelector), typeof(PlotBase), new FrameworkPropertyMetadata(null));

		/// <summary>
		/// Gets or sets the style selector used to determine the style for a graph.
		/// </summary>
		public StyleSelector GraphStyleSelector
		{
			get => (StyleSelector)GetValue(GraphStyleSelectorProperty);
			set => SetValue(GraphStyleSelectorProperty, value);
		}
		
		/// <summary>
		/// Gets or sets the style to use for the hover point balloons.
		/// </summary>
		public Style HoverPointBalloonStyle { get; set; }

		/// <summary>
		/// Gets or sets the content template to use for the hover point ballons.
		/// </summary>
		public DataTemplate HoverPointBalloonContentTemplate { get; set; }


		/// <summary>
		/// Returns a <see cref="BitmapSource"/> object with the visual content of the graph area.
		/// </summary>
		public virtual BitmapSource GetGraphAreaAsBitmap()
		{
			// Renders the whole control at 96 DPI. Sizes are truncated to whole pixels, so 300.7 x
			// 200.4 gives a 300 x 200 bitmap.
			var drtb = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96.0, 96.0, PixelFormats.Default);
			drtb.Render(this);
			return drtb;
		}

		/// <summary>
		/// A null dataPoint means nothing is hovered: the balloon fades out and every graph returns
		/// to its own color. Otherwise the balloon shows the point and all other graphs are dimmed.
		/// </summary>
		protected void DoPointHovering(IEnumerable<PlotGraph> allGraphs, PlotGraph hoverGraph, object dataPoint, Point position, BalloonPointer hoverBalloon)
		{
			if (dataPoint != null && hoverBalloon != null)
			{
				var valueSource = DependencyPropertyHelper.GetValueSource(hoverBalloon, BalloonPointer.BackgroundProperty);
				// The graph's brush is used only when nothing else set Background. SetCurrentValue
				// leaves the value source at Default, so the next hover can replace it again.
				if (valueSource.BaseValueSource == BaseValueSource.Default)
				{
					hoverBalloon.SetCurrentValue(BalloonPointer.BackgroundProperty, hoverGraph.Brush);
				}
				hoverBalloon.PointLocation = position;
				(hoverBalloon.Child as ContentControl).Content = dataPoint;
				// Style and template are replaced, never cleared. Hovering a graph without its own
				// keeps the previous graph's choice.
				if (hoverGraph.HoverPointBalloonStyle != null && hoverGraph.HoverPointBalloonStyle != hoverBalloon.Style)
				{
					hoverBalloon.Style = hoverGraph.HoverPointBalloonStyle;
				}
				if (hoverGraph.HoverPointBalloonContentTemplate != null && hoverGraph.HoverPointBalloonContentTemplate != (hoverBalloon.Child as ContentControl).ContentTemplate)
				{
					(hoverBalloon.Child as ContentControl).ContentTemplate = hoverGraph.HoverPointBalloonContentTemplate;
				}
			}

			var storyboard = new Storyboard();
			var duration = new Duration(TimeSpan.FromSeconds(0.3));

			if (hoverBalloon != null)
			{
				// A null To animates back to the base value, so the balloon returns to its
				// unanimated opacity.
				var animation1 = new DoubleAnimation { To = (dataPoint != null) ? 1 : default(double?), Duration = duration };
				storyboard.Children.Add(animation1);
				Storyboard.SetTarget(animation1, hoverBalloon);
				Storyboard.SetTargetProperty(animation1, new PropertyPath("Opacity"));
			}

			// Light gray at half alpha (128 of 255).
			var dimmedColor = new Color { A = (byte)128, R = 211, G = 211, B = 211 };
			foreach (var graph in allGraphs)
			{
				var animation2 = new ColorAnimation { To = (graph != hoverGraph && dataPoint != null) ? dimmedColor : default(Color?), Duration = duration };
				storyboard.Children.Add(animation2);
				Storyboard.SetTarget(animation2, graph);
				// The path expects each graph's Brush to expose a Color property.
				Storyboard.SetTargetProperty(animation2, new PropertyPath("Brush.Color"));
			}

			// Begin uses SnapshotAndReplace handoff by default, so each call takes over these
			// properties from the previous storyboard and the latest hover state wins.
			storyboard.Begin();
		}
	}
}

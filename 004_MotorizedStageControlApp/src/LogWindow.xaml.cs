/*
 * Keeps the window's items control scrolled to its newest content as items arrive, unless the user
 * has scrolled away from the bottom.
 */
using System.Windows;
using System.Windows.Controls;

using RENRIVAN.WPFElements;

namespace MotorizedStageControlApp
{
	/// <summary>
	/// Interaction logic for LogWindow.xaml
	/// </summary>
	public partial class LogWindow : Window
	{
		public LogWindow()
		{
			InitializeComponent();

			this.Loaded += (s, e) =>
			{
				var sv = VisualUtils.FindVisualChild<ScrollViewer>(itemsControl);
				if (sv != null)
				{
					sv.ScrollChanged += ScrollViewer_ScrollChanged;
					sv.ScrollToEnd();
				}
			};
		}

		/// <summary>
		/// Starts true so new content follows the end; a user scroll clears it when it leaves the
		/// bottom and sets it again on reaching the bottom.
		/// </summary>
		bool mAutoScroll = true;
		private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			ScrollViewer? scrollViewer = sender as ScrollViewer;
			// Resetting items causes height to go to 0
			if (e.ExtentHeightChange == 0)
			{
				// User Scroll
				mAutoScroll = (scrollViewer!.VerticalOffset == scrollViewer.ScrollableHeight);
				return;
			}

			if (mAutoScroll)
			{
				// Content changes
				scrollViewer!.ScrollToEnd();
			}
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}


	}
}

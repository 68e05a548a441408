/*
 * Code-behind for the analysis view. It wires the frame list's drag-and-drop so that dropped
 * frame-list items are added to the bound VMDataAnalysis. It also selects and focuses inline text
 * boxes when they appear, and opens the region menu from the Define button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using RENRIVAN.WPFElements;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	/// <summary>
	/// Interaction logic for PopulationAnalysisView.xaml
	/// </summary>
	public partial class PopulationAnalysisView : UserControl
	{
		public PopulationAnalysisView()
		{
			InitializeComponent();

			// The adorner shows the dragged image and whether more than one frame is being
			// dragged; other data gets no adorner.
			lvFrames.DragListBegin += args =>
				{
					DragAdorner adorner = null;
					if (args.Data.GetDataPresent("VMFrameListFrames"))
					{
						var image = ((DataObject)args.Data).GetImage();
						var frames = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
						adorner = DragAdorner.CreateImagesDragAdorner(lvFrames, image, frames.Count > 1);
					}
					return adorner;
				};
			// Frames are added only when the drag completes.
			lvFrames.DragListComplete += (args, complete) =>
				{
					if (complete)
					{
						if (args.Data.GetDataPresent("VMFrameListFrames"))
						{
							var frames = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
							(this.DataContext as VMDataAnalysis).AddFrames(frames);
						}
					}
				};
		}

		private void TextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var textBox = sender as TextBox;

			if (textBox.Visibility == Visibility.Visible)
			{
				textBox.SelectAll();
				textBox.Focus();
			}
		}

		private void btnDefine_Click(object sender, RoutedEventArgs e)
		{
			mnuRegion.IsOpen = true;
		}
	}
}

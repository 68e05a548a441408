/*
 * Code-behind for the wound-healing frame list, wiring drag-and-drop on that list. When a drag
 * begins, it builds an adorner from the dragged images. When a drop completes, it passes the
 * dragged frames to the data-context analysis. Selection changes in the list are forwarded to the
 * analysis as well.
 */
namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using RENRIVAN.HstudioNG.UI.Framework.Controls;
    using RENRIVAN.WPFElements;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for WoundHealingAnalysisView.xaml
    /// </summary>
    public partial class WoundHealingAnalysisView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WoundHealingAnalysisView"/> class.
        /// </summary>
        public WoundHealingAnalysisView()
        {
            InitializeComponent();
            lvFrames.DragListBegin += args =>
            {
                DragAdorner adorner = null;
                // Only data carrying the "VMFrameListFrames" format gets an adorner; any other
                // drag returns null.
                if (args.Data.GetDataPresent("VMFrameListFrames"))
                {
                    var images = ((DataObject)args.Data).GetImage();
                    var frames = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
                    // The last argument is true for a multi-frame drag: 3 frames gives true, 1
                    // gives false.
                    adorner = DragAdorner.CreateImagesDragAdorner(this.lvFrames, images, (frames.Count > 1));
                }
                return adorner;
            };
            lvFrames.DragListComplete += (args, complete) =>
            {
                // Frames are added only when the drag finished as complete, so a cancelled drag
                // changes nothing.
                if (complete && args.Data.GetDataPresent("VMFrameListFrames"))
                {
                    var frames = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
                    (this.DataContext as VMDataAnalysis).AddFrames(frames);
                }
            };
        }

        /// <summary>
        /// Hands the highlighted frames to the analysis, which applies settings to them.
        /// </summary>
        private void lvFrames_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (this.DataContext as VMWoundHealingAnalysis)?.FrameSelectionChangedItemsAction(lvFrames.SelectedItems.Cast<object>().ToList());
        }
    }
}

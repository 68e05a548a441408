/*
 * Handles drag and drop of frames on the frame list. When a drag begins carrying a
 * "VMFrameListFrames" payload, it builds an image adorner for the dragged frames. When a completed
 * drop carries that payload, the frames are passed to the data context's AddFrames.
 */
using RENRIVAN.Common;
using RENRIVAN.WPFElements;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public partial class SourceFramesView : UserControl
    {
        public SourceFramesView()
        {
            InitializeComponent();

            // Returns null for any payload without the "VMFrameListFrames" format, so no adorner
            // is shown. The last argument marks the adorner as multi-item once more than one frame
            // is dragged.
            mFrameListView.DragListBegin += delegate (DragEventArgs args)
            {
                DragAdorner adorner = null;
                if (args.Data.GetDataPresent("VMFrameListFrames"))
                {
                    var img = ((DataObject)args.Data).GetImage();
                    var items = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
                    adorner = DragAdorner.CreateImagesDragAdorner(this.mFrameListView, img, items.Count > 1);
                }
                return adorner;
            };

            // Only a completed drop adds frames, and the DataContext must be a VMDataAnalysis at
            // that point.
            mFrameListView.DragListComplete += delegate (DragEventArgs args, bool complete)
            {
                if (complete && args.Data.GetDataPresent("VMFrameListFrames"))
                {
                    var items = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
                    (this.DataContext as VMDataAnalysis).AddFrames(items);
                }
            };
        }
    }
}

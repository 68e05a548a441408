using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// The analysed content of a dataset as a tree: one node per capture position, with one child
    /// per analysed frame carrying the user's choice for it.
    /// </summary>
    public class DatasetContentTreeNode
    {
        public FramePosition Position { get; set; }
        public ExperimentFrame Frame { get; set; }
        public bool Included { get; set; }
        public int ThresholdOffset { get; set; }
        public List<DatasetContentTreeNode> Children { get; } = new List<DatasetContentTreeNode>();

        /// <summary>
        /// Position nodes in well and position order, their frames in time order.
        /// </summary>
        public static List<DatasetContentTreeNode> CreatePositionNodes(AnalysisBase analysis, IDataset dataset)
        {
            var frames = dataset is DatasetBase datasetBase
                ? datasetBase.AllFrameData.Select(f => f.Frame)
                : dataset.GetDatasetFrames(false);
            return frames.GroupBy(f => f.Position)
                .OrderBy(g => g.Key.WellID).ThenBy(g => g.Key.NumberInWell)
                .Select(g =>
                {
                    var node = new DatasetContentTreeNode { Position = g.Key };
                    foreach (var frame in g.OrderBy(f => f.TimeIndex))
                    {
                        var validation = analysis.GetValidation(frame);
                        node.Children.Add(new DatasetContentTreeNode
                        {
                            Position = g.Key,
                            Frame = frame,
                            Included = validation.Included,
                            ThresholdOffset = validation.ThresholdOffset
                        });
                    }
                    return node;
                }).ToList();
        }
    }
}

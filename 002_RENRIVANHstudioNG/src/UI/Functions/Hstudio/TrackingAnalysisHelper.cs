using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Linq;
using System.Windows;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class TrackingAnalysisHelper
    {
        /// <summary>
        /// Gets model frame by guid
        /// </summary>
        /// <param name="modelFrameGuid">Model frame guid</param>
        /// <param name="algorithm">Tracking analysis</param>
        /// <returns></returns>
        public static ModelFrame GetModelFrame(Guid modelFrameGuid, TrackingAlgorithm algorithm)
        {
            // Returns null when no frame has this GUID. SingleOrDefault throws if more than one
            // frame shares it.
            return algorithm.Frames.SingleOrDefault(f => f.GUID == modelFrameGuid);
        }

        /// <summary>
        /// Gets model cell by point position on model frame
        /// </summary>
        /// <param name="cellPosition">Point position</param>
        /// <param name="modelFrame">Model frame</param>
        /// <param name="algorithm">Tracking analysis</param>
        /// <returns></returns>
        public static ModelCell GetModelCell(Point cellPosition, ModelFrame modelFrame, TrackingAlgorithm algorithm)
        {
            ModelCell result = null;
            // A null frame, or a frame whose segmentation is null, returns null without searching
            // for a cell.
            if (modelFrame != null && algorithm.FramesData[modelFrame].Segmentation != null)
                result = ModelCell.FindMatchingModelCell(cellPosition, algorithm.FramesData[modelFrame].Segmentation.Cells);

            return result;
        }

        /// <summary>
        /// Gets model cell by model cell Id
        /// </summary>
        /// <param name="modelCellId">Model cell id</param>
        /// <param name="modelFrame">Model frame</param>
        /// <param name="algorithm">Tracking analysis</param>
        /// <returns></returns>
        public static ModelCell GetModelCell(int modelCellId, ModelFrame modelFrame, TrackingAlgorithm algorithm)
        {
            ModelCell result = null;
            if (modelFrame != null && algorithm.FramesData[modelFrame].Segmentation != null)
                result = algorithm.FramesData[modelFrame].Segmentation.Cells.SingleOrDefault(c => c.Label == modelCellId);

            return result;
        }
    }
}

/*
 * Holds one frame's segmentation settings and wound-healing result. NeedResult starts true and is
 * set again by SetSettings; SetResult clears it and then raises ResultChanged, so handlers see the
 * new result with NeedResult already false.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Segmentation;
using System;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class WoundHealingAnalysisFrame : DataAnalysisFrame
    {
        public event Action ResultChanged;

        public SegmentationUserSettings SegmentationSettings { get; private set; }
       
        public WoundHealingFrameResult Result { get; private set; }

        public bool NeedResult { get; private set; }

        public WoundHealingAnalysisFrame(ModelFrame frame) : base(frame)
        {
            NeedResult = true;
        }
        
        public void SetSettings(SegmentationUserSettings settings)
        {
            SegmentationSettings = settings;
            NeedResult = true;
        }

        public void SetResult(WoundHealingFrameResult result)
        {
            Result = result;
            NeedResult = false;
            ResultChanged?.Invoke();
        }
    }
}

using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Holds the corrections in the order they were added.
    /// </summary>
    public class TrackCorrections
    {
        public List<TrackCorrection> Corrections { get; }

        // Use a local TrackingAlgorithm instance to facilitate overriding before tracking, so cell aliasing problems can be prevented (instead of only removing master class objects when many objects refer to them now we can clean it house)
        TrackingAlgorithm mTrackingAlgorithm;

        /// <summary>
        /// Override runs before the new correction is added, so it never removes itself, and older
        /// corrections it conflicts with are gone first.
        /// </summary>
        public void AddTrackCorrection(TrackCorrection newCorrection)
        {
            // Override previous corrections before adding new one
            newCorrection.Override(Corrections, mTrackingAlgorithm.ModelCellTrackIds, mTrackingAlgorithm.CellTracks);
            Corrections.Add(newCorrection);
        }

        public TrackCorrections(TrackingAlgorithm algorithm)
        {
            mTrackingAlgorithm = algorithm;
            Corrections = new List<TrackCorrection>();
        }
        
    }
}

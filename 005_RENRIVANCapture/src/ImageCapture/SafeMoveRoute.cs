/*
 * Plots stage routes by converting both stage positions to vessel coordinates through Translation
 * and returning the safe route it plots between them. Translation must be assigned before
 * PlotRoute is called.
 */
using System.Windows.Media.Media3D;
using RENRIVAN.Capture;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.ImageCapture;
using RENRIVAN.HAL;
using System.Collections.Generic;

namespace RENRIVAN.Capture.ImageCapture {
   public class SafeMoveRoute : IStageRoute {

      public StageVesselTranslation Translation { get; set; }

      public IEnumerable<StagePosition> PlotRoute(StagePosition initial, StagePosition destination) {
         Point3D initialVesselPosition = Translation.StageToVesselConfig(initial);
         Point3D destinationVesselPosition = Translation.StageToVesselConfig(destination);
         return Translation.PlotSafeRoute(initialVesselPosition, destinationVesselPosition);
      }
   }
}

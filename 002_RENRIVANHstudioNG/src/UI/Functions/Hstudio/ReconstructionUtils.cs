/*
 * Copies reconstruction request settings onto hologram, reconstruction and phase-matrix database
 * records, and supplies a software focus range.
 */
using System;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.ImageDatabase;
using RENRIVAN.Reconstruction;
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class ReconstructionUtils
    {
        public static void PerformReconstruction(ReconstructionReq request, bool recalibrate, bool async, Action<ReconstructionReq> completed)
        {
        }

        /// <summary>
        /// Only sets fields on the three records passed in; nothing here writes to the database.
        /// The hologram gets camera and placement settings, the reconstruction gets the requested
        /// focus and magnification, and the phase matrix gets the resulting focal distance, scale
        /// and output size.
        /// </summary>
        public static void SetDBSettingsFromReconstruction(ReconstructionReq req, PIHologram dbHologram, PIReconstruct dbReconstruct, PIPhaseMatrix dbPhaseMatrix)
        {
            dbHologram.CameraPixelSize = req.cameraUmPerPixel;
            dbHologram.ImageMinSizeFocalDistance = req.hologramImageMinSizeFocalDistance;
            dbHologram.ImageMaxSizeFocalDistance = req.hologramImageMaxSizeFocalDistance;
            dbHologram.RelativeImagePlacementCenterX = req.hologramRelativeCenterX;
            dbHologram.RelativeImagePlacementCenterY = req.hologramRelativeCenterY;
            dbHologram.Quadrant = req.hologramQuadrant;

            dbReconstruct.FocalDistance = req.reconstructionFocalDistance;
            // The reconstruction record stores magnification truncated to int, while the phase
            // matrix below gets the unconverted value.
            dbReconstruct.Magnification = (int)req.reconstructionMagnification;
            // Stored as a short: 1 for true, 0 for false.
            dbReconstruct.AutoFocus = (short)(req.reconstructionAutoFocus ? 1 : 0);

            dbPhaseMatrix.FocalDistance = req.reconstructionFocalDistanceResult;
            dbPhaseMatrix.MicronsPerPixel = req.reconstructionMicronsPerPixel;
            dbPhaseMatrix.Magnification = req.reconstructionMagnification;
            dbPhaseMatrix.Width = req.reconstructionWidth;
            dbPhaseMatrix.Height = req.reconstructionHeight;
        }

        public static void SaveReconstruction(Int32 hologramID, ReconstructionReq req)
        {
        }

        /// <summary>
        /// Outputs a fixed range of 0 to 1.0; the two focal distance arguments are not read.
        /// </summary>
        public static void CalculateSoftwareFocusRange(double HologramImageMinSizeFocalDistance, double HologramImageMaxSizeFocalDistance, out double softwareFocusLowLimit, out double softwareFocusHighLimit)
        {
            softwareFocusLowLimit = 0;
            softwareFocusHighLimit = 1.0;
        }
    }
}

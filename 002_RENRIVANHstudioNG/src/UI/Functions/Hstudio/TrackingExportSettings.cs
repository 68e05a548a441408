/*
 * Holds which parts of a tracking export are wanted and which cell features to include. A new
 * instance starts with an empty feature list and every export part switched on.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class TrackingExportSettings
    {

        public List<CellFeature> Features { get; set; }

        public bool ExportAverages { get; set; }


        public bool ExportFeatures { get; set; }


        public bool ExportCellData { get; set; }


        public bool ExportCellMovement { get; set; }


        public bool ExportCellTree { get; set; }


        public TrackingExportSettings()
        {
            // Created here so callers can add features without a null check.
            this.Features = new List<CellFeature>();

            this.ExportAverages   = true;
            this.ExportFeatures   = true;
            this.ExportCellData   = true;
            this.ExportCellMovement = true;
            this.ExportCellTree   = true;
        }
    }
}

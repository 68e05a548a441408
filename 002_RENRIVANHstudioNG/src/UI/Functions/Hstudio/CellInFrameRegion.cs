/*
 * Holds a per-frame cell count for one numbered region. Two instances are equal when FrameNr and
 * RegionNr match, whatever their RegionName or NumberOfCell, so list lookups such as Contains find
 * an existing entry for that frame and region.
 */
using System;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class CellInFrameRegion : IEquatable<CellInFrameRegion>
    {
        public int FrameNr { get; set; }
        public int RegionNr { get; set; }
        public string RegionName { get; set; }
        public int NumberOfCell { get; set; }

        public bool Equals(CellInFrameRegion other)
        {
            if (other == null) return false;
            if (FrameNr.Equals(other.FrameNr))
                return (RegionNr.Equals(other.RegionNr));
            else
                return false;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null) return false;
            CellInFrameRegion objAsPart = obj as CellInFrameRegion;
            if (objAsPart == null) return false;
            else return Equals(objAsPart);
        }
    }
}

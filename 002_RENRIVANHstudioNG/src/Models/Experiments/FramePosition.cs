using System.Linq;
using System.Windows.Media.Media3D;
using RENRIVAN.Capture.Vessel;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// A capture position of an experiment: a well and an offset from the well centre in mm.
    /// The well is resolved through the owning experiment's vessel configuration, so positions of
    /// one experiment share its well objects.
    /// </summary>
    public class FramePosition
    {
        public int ID { get; }
        public int WellID { get; }

        /// <summary>
        /// Zero-based number of the position within its well.
        /// </summary>
        public int NumberInWell { get; }

        public double OffsetX { get; }
        public double OffsetY { get; }
        public double OffsetZ { get; }

        /// <summary>
        /// Set when the position is added to an experiment.
        /// </summary>
        public Experiment Experiment { get; internal set; }

        public FramePosition(int id, int wellID, int numberInWell, double offsetX, double offsetY, double offsetZ = 0)
        {
            ID = id;
            WellID = wellID;
            NumberInWell = numberInWell;
            OffsetX = offsetX;
            OffsetY = offsetY;
            OffsetZ = offsetZ;
        }

        public VesselWellPosition Position
        {
            get
            {
                return new VesselWellPosition
                {
                    Well = Experiment?.Vessel?.GetAllWells().FirstOrDefault(w => w.ID == WellID),
                    Offset = new Point3D(OffsetX, OffsetY, OffsetZ)
                };
            }
        }

        public string WellName
        {
            get { return Position.Well?.Name ?? WellID.ToString(); }
        }
    }
}

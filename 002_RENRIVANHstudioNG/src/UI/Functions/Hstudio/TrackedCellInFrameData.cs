using System.Windows;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio

{
    /// <summary>
    /// InFrame data capsulated for a cell in a tracked cell track.<br />
    /// Includes results of calculations for a cell in one frame, performed by CellTrackAnalysisViewModel.<br />
    /// Related classes: TrackedCellInFrameData, CellTrackAnalysisViewModel.
    /// </summary>
    public class TrackedCellInFrameData
    {
    
        /// <summary>
        /// Individual Cell information
        /// </summary>
        public ModelCell Cell {
            get;
            set;
        }

        /// <summary>
        /// All cell results, basically calculated quantities
        /// </summary>
        public CellInFrameStats Stats
        {
            get;
            set;
        }

        /// <summary>
        /// A track can have the cell split temporarily into several cells (i.e. more than 1 cells can be at where one cell is before). This index is used to record the index of the various cells in one family at present. For cells that were not split, the index is 0. WARNING: This is used NOT for drawing the number of the track!! Because this is specific to certain cell family at given frame. Internal use for cell index.
        /// </summary>
        public int TrailIndex
        {
            get;
            set;
        }

        public TrackingIssue Issue
        {
            get;
            set;
        }

        /// <summary>
        /// Create a deep copy of this <see cref="TrackedCellInFrameData"/> object.<br />
        /// </summary>
        /// <returns>
        /// A deep copy of this <see cref="TrackedCellInFrameData"/> object.
        /// </returns>
        public TrackedCellInFrameData Clone()
        {
            // MemberwiseClone copies each field as is, so reference-type members such as Cell stay
            // shared with the original. Only Stats gets its own copy, so edits to the clone's
            // statistics leave the original's untouched.
            TrackedCellInFrameData ret = (TrackedCellInFrameData)MemberwiseClone();
            // Deep copy to avoid unexpected change in CellInFrameStats
            if (Stats != null)
            {
                // A source without Stats keeps a null Stats in the clone.
                ret.Stats = Stats.Clone();
            }

            return ret;
        }


        /// <summary>
        /// Structure to store calculated data, the actual numerical meat of the All Frame data analysis window.
        /// Particularly all the things one will get from the exported spreasheet, see CellTrackAnalysisViewModel.CellTrackPoint_PropertyChanged for column specifications.
        /// </summary>
        public class CellInFrameStats
        {
            /// <summary>
            /// Point in Pixel
            /// </summary>
            public Point PositionPxl
            {
                // Holds the same position as PositionUm, in image pixels rather than micrometres.
                // Don't mix the two units in one calculation.
                get;
                set;
            }

            /// <summary>
            /// Point in Micrometer
            /// </summary>
            public Point PositionUm
            {
                get;
                set;
            }

            /// <summary>
            /// Move to relative position
            /// </summary>
            public Vector RelativePositionUm
            {
                get;
                set;

            }

            /// <summary>
            /// Relative to last cell position
            /// </summary>
            public Vector RelativeFamilyPositionUm
            {
                get;
                set;
            }

            /// <summary>
            /// Movements
            /// </summary>
            public Vector MovementUm
            {
                get;
                set;
            }


            public float AgeSeconds
            {
                get;
                set;
            }

           

            /// <summary>
            /// Migration
            /// </summary>
            public float MigrationUm
            {
                get;
                set;
            }

            /// <summary>
            /// Motility
            /// </summary>
            public float MotilityUm
            {
                get;
                set;
            }

            /// <summary>
            /// Velocity : Speed of Motility
            /// </summary>
            public float MotilitySpeedUmPerSecond
            {
                get;
                set;
            }

             public float MotilitySpeedUmPerSecondSmoothed
            {
                get;
                set;
            }

            /// <summary>
            /// Directness
            /// </summary>
            public float Directness
            {
                get;
                set;
            }

            public float FmiX { get; set; }
            
            public float FmiY { get; set; }


            public float CentroidXRelativePopulation { get; set; }

            public float CentroidYRelativePopulation { get; set; }
            
            public CellInFrameStats Clone()
            {
                // Every member is a float or a WPF Point or Vector, which are value types. A
                // memberwise copy is therefore fully independent of the original.
                return (CellInFrameStats)MemberwiseClone();
            }
        }
    }
}

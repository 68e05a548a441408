using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using RENRIVAN.HstudioNG.Models.Legacy;


namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// This describes how did the end of a track got cut. It is useful to tell whether we reach frame bond, or a cell move to another
    /// imaging region
    /// </summary>
    public class CellTrackAdjustment
    {
        public bool IsEndCut;
        public bool IsBeginningCut;

        public CellTrackAdjustment()
        {
            IsEndCut = false;
            IsBeginningCut = false;
        }

        /// <summary>
        /// Resets both flags to the state the constructor leaves them in.
        /// </summary>
        public void SetNoAdjustment()
        {
            IsEndCut = false;
            IsBeginningCut = false;
        }
    }

    /// <summary>
    /// Used to describe a cell track, which is a bunch of the same cells in various frames, not necessarily consecutive
    /// </summary>
    public class CellTrack
    {
        /// <summary>
        /// Cell Track ID,  the same as the cell id of the first cell in the track
        /// </summary>
        public int TrackId;

        /// <summary>
        /// The actual track
        /// </summary>
        public List<TrackPoint> Track;

        /// <summary>
        /// Whether this is already tracked
        /// </summary>
        public bool IsTracked;

        /// <summary>
        /// Whether this is an initial track, tracked on previous frame? this is used to notified whether this track is a "new comer", for people, this information should be validated by human with at least one final round of visual check
        /// </summary>
        public bool IsActive;

        /// <summary>
        /// Whether this track ends by disappearance
        /// </summary>
        public bool Disappears;

        /// <summary>
        /// List of children IDs
        /// </summary>
        public List<int> ChildrenTrackIds;

        /// <summary>
        /// Track Boundary Adjustment
        /// </summary>
        public CellTrackAdjustment Adjustment;

        /// <summary>
        /// Is this a dividing track
        /// </summary>
        public bool Divides {

            // A track with a single child does not count as dividing.
            get {
                return ChildrenTrackIds.Count() >= 2;
            }
             
        }

        /// <summary>
        /// Get the initial cell of the track
        /// </summary>
        public ModelCell InitialCell  {
            get {
                // Returns null for an empty track. Track is null after the parameterless
                // constructor, so it must be assigned before this is read.
                if (Track.Count > 0)
                    return Track.First().Cell;
                else
                    return null;
            }
        }

        /// <summary>
        /// Get the initial frame of the track
        /// </summary>
        public ModelFrame InitialFrame
        {
            get
            {
                if (Track.Count > 0)
                    return Track.First().Frame;
                else
                    return null;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CellTrack()
        {
            // Leaves Track null and TrackId 0. Callers must assign Track before using InitialCell,
            // InitialFrame or the copy constructor.
            ChildrenTrackIds = new List<int>();
            Adjustment = new CellTrackAdjustment();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CellTrack( int trackId, List<TrackPoint> track, bool isActive )
        {
            TrackId = trackId;
            // ToList copies the list, so later changes to the caller's list don't alter this
            // track. The TrackPoint objects themselves are shared.
            Track  = track.ToList();
            IsActive = isActive;
            IsTracked = false;
            // A new track is taken to end by disappearing until SetDivision records at least one
            // child.
            Disappears = true;
            ChildrenTrackIds = new List<int>();
            SetNoDivision();
            Adjustment = new CellTrackAdjustment();
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        public CellTrack(CellTrack cellTrack)
        {
            TrackId = cellTrack.TrackId;
            IsTracked = cellTrack.IsTracked;
            IsActive = cellTrack.IsActive;
            Disappears = cellTrack.Disappears;
            // Children and track points are copied, but Adjustment is the same object, so changing
            // its flags on either track affects both.
            ChildrenTrackIds = new List<int>( cellTrack.ChildrenTrackIds );
            Track = new List<TrackPoint>();
            foreach( var trackPoint in cellTrack.Track )
            { 
                Track.Add( new TrackPoint(trackPoint) );
            }
            Adjustment = cellTrack.Adjustment;
        }

        /// <summary>
        /// Set division information
        /// </summary>
        public void SetDivision( List<int> childrenTrackIds )
        {
            // The clear runs first, so passing this track's own ChildrenTrackIds leaves it empty.
            // An empty list leaves Disappears as it was.
            ChildrenTrackIds.Clear();
            childrenTrackIds.ForEach(
                (i) =>
                {
                    ChildrenTrackIds.Add(i);
                }
            );

            if (ChildrenTrackIds.Count() > 0)
                Disappears = false;
        }

        /// <summary>
        /// Disappears is not set back to true here.
        /// </summary>
        public void SetNoDivision()
        {
            ChildrenTrackIds.Clear();
        }
    }

    /// <summary>
    /// Construct a TrackPoint, holds a cell in various frames
    /// </summary>
    public class TrackPoint
    {

        public ModelFrame Frame;
        public ModelCell Cell;
        /// <summary>
        /// Constructor
        /// </summary>
        public TrackPoint( ModelFrame frame, ModelCell cell)
        {
            Frame = frame;
            Cell = cell;
        }

        /// <summary>
        /// Frame and Cell are shared with the source point, not duplicated.
        /// </summary>
        public TrackPoint(TrackPoint copyFrom)
        {
            Frame = copyFrom.Frame;
            Cell = copyFrom.Cell;
        }
    }


    public class TrackedCell
    {
        public string Name
        {
            get { return GetName(); }
        }
        public Color Color;
        public ModelFrame InitialFrame;
        public ModelCell InitialCell;
        public TrackedCell Parent;
        public List<TrackedCell> Children = new List<TrackedCell>();

        //
        // Fields for viewer
        //
        public int FamilyNumber;
        public int ChildOrderNumber;
        
        public TrackedCell(ModelFrame initialFrame, ModelCell initialCell)
        {
            InitialFrame = initialFrame;
            InitialCell = initialCell;

            Color = Colors.Black;
        }

        /// <summary>
        /// Built from the parent chain on every read. For example, FamilyNumber 3 gives "Cell 3",
        /// its child with ChildOrderNumber 2 gives "Cell 3-2", and that child's child 1 gives "Cell
        /// 3-2-1".
        /// </summary>
        string GetName()
        {
            if (Parent != null)
                return Parent.Name + "-" + ChildOrderNumber.ToString();
            else
                return "Cell " + FamilyNumber.ToString();
        }
    }


    public class StoredCellTrackInfo
    {
        public int FamilyNumber;
        public Color Color;
        public Guid InitialFrameGUID;
        public int InitialCellPosX;
        public int InitialCellPosY;
        public bool Included;
    }


    public class TrackingAlgorithmHelper
    {
        /// <summary>
        /// Returns the first index at or after refIndex whose point has a cell, or -1 if none does
        /// or refIndex is already past the end. refIndex must not be negative.
        /// </summary>
        public static int FirstSetFrameIndex(IntTrackedCellData track, int refIndex, List<ModelFrame> frames)
        {
            int retIndex = refIndex;
            while ((retIndex < frames.Count) && ((track.Points[frames[retIndex]]).Cell == null))
                retIndex++;

            if (retIndex >= frames.Count)
                return -1;

            return retIndex;
        }

        /// <summary>
        /// Walks to the topmost ancestor, so for "Cell 3-2-1" it returns "Cell 3". A cell without a
        /// parent returns null, not itself.
        /// </summary>
        public static TrackedCell GetGrandMother(TrackedCell cell)
        {
            TrackedCell topAncestor = null;
            TrackedCell parent = cell.Parent;

            while (parent != null)
            {
                topAncestor = parent;
                parent = parent.Parent;
            }

            return topAncestor;
        }
    }
}

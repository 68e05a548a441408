/*
 * Records tracking issues the user has chosen to ignore, keyed by frame and segmented cell, and
 * stores them as IgnoredIssue XML elements. IgnoredIssuesHelper builds them either from live
 * tracking data (a TrackedCell and its per-frame points) or from a saved XML node, choosing the
 * class by TrackingIssue.IssueType. For XML it rejects any result whose frame or cell references
 * could not be resolved. One-frame kinds (track cut at beginning or end) hold Frame and Cell;
 * two-frame kinds add PrevFrame and PrevCell, taken from the same tracked cell for migration and
 * from its parent for mitosis. After segmentation changes, Update re-points stored cells at
 * matching cells in the new segmentation, and the static IsIssueIgnored and IsTwoFrameIssueIgnored
 * lookups check whether an issue is already in the ignored list.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Stateless factory and validator; both factory overloads handle the same six issue kinds, so
    /// an IssueType without a case in an overload makes that overload return null.
    /// </summary>
    public class IgnoredIssuesHelper
    {
        /// <summary>
        /// Creates ignored issue of specific type
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="cell">Cell</param>
        /// <param name="frames">Frames list</param>
        /// <param name="cellsData">Cells data</param>
        /// <param name="issueType">Ignored issue type</param>
        /// <returns>Ignored issue</returns>
        public IgnoredIssue CreateIgnoredIssue(ModelFrame frame, TrackedCell cell, List<ModelFrame> frames, Dictionary<TrackedCell, IntTrackedCellData> cellsData, TrackingIssue.IssueType issueType)
        {
            IgnoredIssue ignoredIssue = null;

            // Migration kinds take the previous-frame cell from the same tracked cell and mitosis
            // kinds from its parent; the two track-cut kinds get no frame list because they record
            // only the current frame.
            switch (issueType)
            {
                case TrackingIssue.IssueType.VolumeIncreaseMigration:
                    ignoredIssue = new IgnoredVolumeIncreaseMigrationIssue(frame, cell, frames, cellsData);
                    break;
                case TrackingIssue.IssueType.VolumeDecreaseMigration:
                    ignoredIssue = new IgnoredVolumeDecreaseMigrationIssue(frame, cell, frames, cellsData);
                    break;
                case TrackingIssue.IssueType.VolumeIncreaseMitosis:
                    ignoredIssue = new IgnoredVolumeIncreaseMitosisIssue(frame, cell, frames, cellsData);
                    break;
                case TrackingIssue.IssueType.VolumeDecreaseMitosis:
                    ignoredIssue = new IgnoredVolumeDecreaseMitosisIssue(frame, cell, frames, cellsData);
                    break;
                case TrackingIssue.IssueType.TrackCutBeginning:
                    ignoredIssue = new IgnoredAbnormalBeginningIssue(frame, cell, cellsData);
                    break;
                case TrackingIssue.IssueType.TrackCutEnd:
                    ignoredIssue = new IgnoredAbnormalEndIssue(frame, cell, cellsData);
                    break;
            }

            // Unlike the XML overload, this result is not passed through IsValid, so a two-frame
            // issue built at the first frame, which has no PrevFrame, is returned as it is.
            return ignoredIssue;
        }

        /// <summary>
        /// Creates ignored issue
        /// </summary>
        /// <param name="node">Xml node</param>
        /// <param name="algorithm">Tracking analysis</param>
        /// <returns>Ignored issue</returns>
        public IgnoredIssue CreateIgnoredIssue(XmlNode node, TrackingAlgorithm algorithm)
        {
            IgnoredIssue ignoredIssue = null;

            // A node without a Type attribute skips the switch and ends as null at the check
            // below.
            if (node.Attributes.GetNamedItem("Type") != null)
            {
                TrackingIssue.IssueType type;
                // Enum.TryParse matches member names case-sensitively and also accepts numeric
                // text, so "2" gives VolumeIncreaseMitosis, while an undefined number such as "9"
                // parses but hits no case and ends as null.
                if (!Enum.TryParse(node.Attributes.GetNamedItem("Type").Value, out type))
                    return null;

                switch (type)
                {
                    case TrackingIssue.IssueType.VolumeIncreaseMigration:
                        ignoredIssue = new IgnoredVolumeIncreaseMigrationIssue(node, algorithm);
                        break;
                    case TrackingIssue.IssueType.VolumeDecreaseMigration:
                        ignoredIssue = new IgnoredVolumeDecreaseMigrationIssue(node, algorithm);
                        break;
                    case TrackingIssue.IssueType.VolumeIncreaseMitosis:
                        ignoredIssue = new IgnoredVolumeIncreaseMitosisIssue(node, algorithm);
                        break;
                    case TrackingIssue.IssueType.VolumeDecreaseMitosis:
                        ignoredIssue = new IgnoredVolumeDecreaseMitosisIssue(node, algorithm);
                        break;
                    case TrackingIssue.IssueType.TrackCutBeginning:
                        ignoredIssue = new IgnoredAbnormalBeginningIssue(node, algorithm);
                        break;
                    case TrackingIssue.IssueType.TrackCutEnd:
                        ignoredIssue = new IgnoredAbnormalEndIssue(node, algorithm);
                        break;
                }
            }

            // The XML constructors leave Frame, Cell and, for two-frame kinds, PrevFrame and
            // PrevCell null when a GUID or position does not resolve in algorithm, so this check
            // drops entries that point at frames or cells missing from the current analysis.
            if (ignoredIssue == null || !IsValid(ignoredIssue))
                return null;

            return ignoredIssue;
        }

        /// <summary>
        /// Checks if ignored issue is valid, that means all its members are not null
        /// </summary>
        /// <param name="ignoredIssue">IgnoredIssue</param>
        /// <returns>True if valid, false otherwise</returns>
        public bool IsValid(IgnoredIssue ignoredIssue)
        {
            bool result = true;

            // ignoredIssue itself must not be null; only the presence of the references is
            // checked, not whether Cell belongs to Frame.
            if (ignoredIssue.Cell == null || ignoredIssue.Frame == null)
                result = false;
            else 
            {
                // Two-frame issues also need both previous-frame references, because their ToXml
                // and Update dereference them.
                if (ignoredIssue is IgnoredTwoFrameIssue)
                    if (((IgnoredTwoFrameIssue)ignoredIssue).PrevCell == null || ((IgnoredTwoFrameIssue)ignoredIssue).PrevFrame == null)
                        result = false;
            }

            return result;
        }
    }

    /// <summary>
    /// Base of every ignored-issue kind; each subclass fixes Type through the abstract property,
    /// and the public fields Frame and Cell give the issue's current-frame location.
    /// </summary>
    public abstract class IgnoredIssue : ICloneable
    {
        public abstract TrackingIssue.IssueType Type { get; }
        public ModelFrame Frame;
        public ModelCell Cell;

        /// <summary>
        /// Each subclass returns a new instance of its own type holding the same Frame, Cell and,
        /// where present, previous-frame references; the model objects themselves are shared.
        /// </summary>
        public abstract object Clone();

        public IgnoredIssue() { }
        /// <summary>
        /// Rebuilds Frame and Cell from the Frame, CellPosX and CellPosY attributes; the Cell label
        /// attribute written by ToXml is not read, so the cell is found by position. Missing or
        /// unparsable attributes leave the defaults Guid.Empty and NaN.
        /// </summary>
        protected IgnoredIssue(XmlNode node, TrackingAlgorithm algorithm)
        {
            Guid framGuid = Guid.Empty;
            double cellPositionX = Double.NaN, cellPositionY = Double.NaN;
            if (node.Attributes.GetNamedItem("Frame") != null)
                Guid.TryParse(node.Attributes.GetNamedItem("Frame").Value, out framGuid);
            // Each coordinate is tried with the invariant culture first and only on failure with
            // the current culture; a value such as "12.5" succeeds on the first attempt whatever
            // the current culture.
            if (node.Attributes.GetNamedItem("CellPosX") != null && !Double.TryParse(node.Attributes.GetNamedItem("CellPosX").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out cellPositionX))
                Double.TryParse(node.Attributes.GetNamedItem("CellPosX").Value, out cellPositionX);
            if (node.Attributes.GetNamedItem("CellPosY") != null && !Double.TryParse(node.Attributes.GetNamedItem("CellPosY").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out cellPositionY))
                Double.TryParse(node.Attributes.GetNamedItem("CellPosY").Value, out cellPositionY);

            // The frame is resolved by GUID and then the cell by pixel position within that frame
            // through TrackingAnalysisHelper; when the frame is not found, GetModelCell returns
            // null.
            if (framGuid != Guid.Empty && cellPositionX != Double.NaN && cellPositionY != Double.NaN)
            {
                ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(framGuid, algorithm);
                ModelCell cell = TrackingAnalysisHelper.GetModelCell(new Point(cellPositionX, cellPositionY), frame, algorithm);

                // Frame and Cell are assigned together or not at all, so a partial match leaves
                // both null for IsValid to reject.
                if (frame != null && cell != null)
                {
                    this.Frame = frame;
                    this.Cell = cell;
                }
            }
        }

        /// <summary>
        /// Writes ignored issue to xml
        /// </summary>
        /// <param name="writer">Xml writer</param>
        public virtual void ToXml(XmlTextWriter writer)
        {
            // Every kind uses the same element name; only the Type attribute, written as the enum
            // member name, tells the loader which class to construct. Frame and Cell must be
            // non-null here.
            writer.WriteStartElement("IgnoredIssue");
            writer.WriteAttributeString("Frame", Frame.GUID.ToString());
            writer.WriteAttributeString("Cell", Cell.Label.ToString());
            // ToString uses the current culture. The loader tries the invariant culture first and
            // then the current one, so a value written as "12,5" under a comma-decimal culture
            // still reads back as 125 under en-US.
            writer.WriteAttributeString("CellPosX", Cell.PositionPxl().X.ToString());
            writer.WriteAttributeString("CellPosY", Cell.PositionPxl().Y.ToString());
            // Saved Type values are member names, so renaming an IssueType member makes older
            // entries fail Enum.TryParse and load as null.
            writer.WriteAttributeString("Type", Type.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Updates ignored issue parameters
        /// </summary>
        /// <param name="frameData">Frames data collection</param>
        /// <returns>True is successful, false otherwise</returns>
        public virtual bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            bool result = false;
            // Frame must be a key of frameData, or the indexer throws KeyNotFoundException; Frame
            // itself is kept and only Cell is replaced.
            List<ModelCell> cells = frameData[Frame].Segmentation.Cells;

            // When no matching cell exists in the new segmentation, Cell keeps its old reference
            // and false tells the caller the issue could not be carried over.
            ModelCell cell = ModelCell.FindMatchingModelCell(Cell, cells);
            if (cell != null)
            {
                Cell = cell;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Checks if issue identified by frame, cell and issue type has been ignored
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="cell">Cell</param>
        /// <param name="ignoredIssues">Ignored issues list</param>
        /// <param name="issueType">Issue type</param>
        /// <returns>True if issue has been ignored, false otherwise</returns>
        public static bool IsIssueIgnored(ModelFrame frame, ModelCell cell, List<IgnoredIssue> ignoredIssues, TrackingIssue.IssueType issueType)
        {
            bool isIgnored = false;

            // Filters by the requested type, then compares Frame and Cell with ==; the loop does
            // not stop early, the result is true if any entry matches, and an empty list gives
            // false.
            foreach (var issue in ignoredIssues.Where(i => i.Type == issueType))
            {
                if (issue.Frame == frame && issue.Cell == cell)
                    isIgnored = true;
            }

            return isIgnored;
        }
    }

    /// <summary>
    /// Ignored issue for a track that ends abnormally; it records only the frame and the tracked
    /// cell's cell in that frame.
    /// </summary>
    public class IgnoredAbnormalEndIssue : IgnoredIssue
    {
        public override TrackingIssue.IssueType Type
        {
            get { return TrackingIssue.IssueType.TrackCutEnd; }
        }

        public IgnoredAbnormalEndIssue(XmlNode node, TrackingAlgorithm algorithm)
            : base(node, algorithm)
        {
        }

        /// <summary>
        /// trackedCell must be a key of cellsData and have a point for frame, otherwise the
        /// dictionary indexers throw; the point's Cell may itself be null.
        /// </summary>
        public IgnoredAbnormalEndIssue(ModelFrame frame, TrackedCell trackedCell, Dictionary<TrackedCell, IntTrackedCellData> cellsData)
        {
            Frame = frame;
            Cell = cellsData[trackedCell].Points[frame].Cell;
        }

        public IgnoredAbnormalEndIssue(ModelFrame frame, ModelCell cell)
        {
            Frame = frame;
            Cell = cell;
        }

        /// <summary>
        /// Uses the plain frame and cell constructor, so the copy shares the same ModelFrame and
        /// ModelCell objects.
        /// </summary>
        public override object Clone()
        {
            return new IgnoredAbnormalEndIssue(Frame, Cell);
        }
    }

    /// <summary>
    /// Counterpart of IgnoredAbnormalEndIssue for a track that begins abnormally; construction,
    /// cloning and the inherited XML writing match it apart from Type.
    /// </summary>
    public class IgnoredAbnormalBeginningIssue : IgnoredIssue
    {
        public override TrackingIssue.IssueType Type
        {
            get { return TrackingIssue.IssueType.TrackCutBeginning; }
        }

        public IgnoredAbnormalBeginningIssue(XmlNode node, TrackingAlgorithm algorithm)
            : base(node, algorithm)
        {
        }

        public IgnoredAbnormalBeginningIssue(ModelFrame frame, TrackedCell trackedCell, Dictionary<TrackedCell, IntTrackedCellData> cellsData)
        {
            Frame = frame;
            Cell = cellsData[trackedCell].Points[frame].Cell;
        }

        public IgnoredAbnormalBeginningIssue(ModelFrame frame, ModelCell cell)
        {
            Frame = frame;
            Cell = cell;
        }

        public override object Clone()
        {
            return new IgnoredAbnormalBeginningIssue(Frame, Cell);
        }
    }

    /// <summary>
    /// Ignored issue which involves User issue validation and current and previous frames
    /// </summary>
    public abstract class IgnoredTwoFrameIssue : IgnoredIssue
    {
        /// <summary>
        /// PrevFrame and PrevCell identify the cell in the preceding frame that the current cell is
        /// paired with; both are written to XML and required by IsValid.
        /// </summary>
        public ModelFrame PrevFrame;
        public ModelCell PrevCell;

        protected IgnoredTwoFrameIssue() { }
        /// <summary>
        /// Stores all four references as given, without checks; the concrete subclasses use it in
        /// Clone.
        /// </summary>
        protected IgnoredTwoFrameIssue(ModelFrame frame, ModelFrame prevFrame, ModelCell cell, ModelCell prevCell)
        {
            Frame = frame;
            PrevFrame = prevFrame;
            Cell = cell;
            PrevCell = prevCell;
        }

        /// <summary>
        /// Constructor using TrackedCell
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="trackedCell">TrackedCell</param>
        /// <param name="frames">List of frames</param>
        /// <param name="cellsData">CellsData dictionary</param>
        protected IgnoredTwoFrameIssue(ModelFrame frame, TrackedCell trackedCell, List<ModelFrame> frames, Dictionary<TrackedCell, IntTrackedCellData> cellsData)
        {
            Frame = frame;
            Cell = cellsData[trackedCell].Points[frame].Cell;

            // IndexOf returns -1 when frame is absent and 0 for the first frame, and in both cases
            // PrevFrame and PrevCell stay null. For frames [A, B, C] and frame B the index is 1
            // and PrevFrame becomes A.
            var index = frames.IndexOf(frame);
            if (index > 0)
            {
                PrevFrame = frames[index - 1];
                // When the tracked cell has no point in the previous frame, PrevFrame is set but
                // PrevCell stays null.
                if (cellsData[trackedCell].Points.ContainsKey(PrevFrame))
                    PrevCell = cellsData[trackedCell].Points[PrevFrame].Cell;
            }
        }

        /// <summary>
        /// Reads the current-frame attributes the same way as the base XML constructor, plus
        /// PreviousFrame, PreviousCellPosX and PreviousCellPosY; it does not chain to the base XML
        /// constructor, so all four fields are set here.
        /// </summary>
        protected IgnoredTwoFrameIssue(XmlNode node, TrackingAlgorithm algorithm)
        {
            Guid frameGuid = Guid.Empty, prevFrameGuid = Guid.Empty;
            double cellPosX = Double.NaN, cellPosY = Double.NaN, prevCellPosX = Double.NaN, prevCellPosY = Double.NaN;
            if (node.Attributes.GetNamedItem("Frame") != null)
                Guid.TryParse(node.Attributes.GetNamedItem("Frame").Value, out frameGuid);
            if (node.Attributes.GetNamedItem("CellPosX") != null && !Double.TryParse(node.Attributes.GetNamedItem("CellPosX").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out cellPosX))
                Double.TryParse(node.Attributes.GetNamedItem("CellPosX").Value, out cellPosX);
            if (node.Attributes.GetNamedItem("CellPosY") != null && !Double.TryParse(node.Attributes.GetNamedItem("CellPosY").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out cellPosY))
                Double.TryParse(node.Attributes.GetNamedItem("CellPosY").Value, out cellPosY);
            if (node.Attributes.GetNamedItem("PreviousFrame") != null)
                Guid.TryParse(node.Attributes.GetNamedItem("PreviousFrame").Value, out prevFrameGuid);
            if (node.Attributes.GetNamedItem("PreviousCellPosX") != null && !Double.TryParse(node.Attributes.GetNamedItem("PreviousCellPosX").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out prevCellPosX))
                Double.TryParse(node.Attributes.GetNamedItem("PreviousCellPosX").Value, out prevCellPosX);
            if (node.Attributes.GetNamedItem("PreviousCellPosY") != null && !Double.TryParse(node.Attributes.GetNamedItem("PreviousCellPosY").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out prevCellPosY))
                Double.TryParse(node.Attributes.GetNamedItem("PreviousCellPosY").Value, out prevCellPosY);

            // Both frames are resolved by GUID and both cells by position in their own frame; the
            // four fields are assigned only when every lookup succeeds, otherwise all four stay
            // null.
            if (frameGuid != Guid.Empty && prevFrameGuid != Guid.Empty && cellPosX != Double.NaN && cellPosY != Double.NaN && prevCellPosX != Double.NaN && prevCellPosY != Double.NaN)
            {
                ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(frameGuid, algorithm);
                ModelFrame prevFrame = TrackingAnalysisHelper.GetModelFrame(prevFrameGuid, algorithm);

                Point cellPosition = new Point(cellPosX, cellPosY);
                Point prevCellPosition = new Point(prevCellPosX, prevCellPosY);
                ModelCell cell = TrackingAnalysisHelper.GetModelCell(cellPosition, frame, algorithm);
                ModelCell prevCell = TrackingAnalysisHelper.GetModelCell(prevCellPosition, prevFrame, algorithm);

                if (frame != null && prevFrame != null && cell != null && prevCell != null)
                {
                    Frame = frame;
                    PrevFrame = prevFrame;
                    Cell = cell;
                    PrevCell = prevCell;
                }
            }
        }

        /// <summary>
        /// Writes the base attributes followed by the previous-frame ones, which the XML
        /// constructor reads back by name; all four references must be non-null.
        /// </summary>
        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("IgnoredIssue");
            writer.WriteAttributeString("Frame", Frame.GUID.ToString());
            writer.WriteAttributeString("Cell", Cell.Label.ToString());
            writer.WriteAttributeString("CellPosX", Cell.PositionPxl().X.ToString());
            writer.WriteAttributeString("CellPosY", Cell.PositionPxl().Y.ToString());
            writer.WriteAttributeString("PreviousFrame", PrevFrame.GUID.ToString());
            writer.WriteAttributeString("PreviousCell", PrevCell.Label.ToString());
            writer.WriteAttributeString("PreviousCellPosX", PrevCell.PositionPxl().X.ToString());
            writer.WriteAttributeString("PreviousCellPosY", PrevCell.PositionPxl().Y.ToString());
            writer.WriteAttributeString("Type", Type.ToString());
            writer.WriteEndElement();
        }

        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            bool result = false;
            // Both Frame and PrevFrame must be keys of frameData; the frames are kept and only the
            // cells are matched again.
            List<ModelCell> cells = frameData[Frame].Segmentation.Cells;
            List<ModelCell> prevCells = frameData[PrevFrame].Segmentation.Cells;

            ModelCell cell = ModelCell.FindMatchingModelCell(Cell, cells);
            ModelCell prevCell = ModelCell.FindMatchingModelCell(PrevCell, prevCells);

            // Both cells must match for either one to be replaced; if one fails, both old
            // references remain and false is returned.
            if (cell != null && prevCell != null)
            {
                Cell = cell;
                PrevCell = prevCell;
                result = true;
            }

            return result;
        }


        /// <summary>
        /// Checks if issue identified by frame, cell and issue type has been ignored
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="cell">Cell</param>
        /// <param name="prevFrame">Previous frame</param>
        /// <param name="prevCell">Previous cell</param>
        /// <param name="ignoredIssues">Ignored issues list</param>
        /// <param name="issueType">Issue type</param>
        /// <returns>True if issue has been ignored, false otherwise</returns>
        public static bool IsTwoFrameIssueIgnored(ModelFrame frame, ModelCell cell, ModelFrame prevFrame, ModelCell prevCell,  List<IgnoredIssue> ignoredIssues, TrackingIssue.IssueType issueType)
        {
            bool isIgnored = false;

            // Every entry of issueType is cast to IgnoredTwoFrameIssue, so issueType must be one
            // of the four volume kinds. Unlike IsIssueIgnored, matching uses frame GUID and cell
            // Label rather than == on the objects, so an entry still matches re-created frame or
            // cell objects with equal keys; an entry with any null reference never matches.
            foreach (var issue in ignoredIssues.Where(i => i.Type == issueType))
            {
                var ignoredIssue = (IgnoredTwoFrameIssue) issue;
                if (ignoredIssue.Frame != null && ignoredIssue.PrevFrame != null && ignoredIssue.Cell != null && ignoredIssue.PrevCell != null && ignoredIssue.Frame.GUID == frame.GUID &&
                     ignoredIssue.Cell.Label == cell.Label && ignoredIssue.PrevFrame.GUID == prevFrame.GUID && ignoredIssue.PrevCell.Label == prevCell.Label)
                    isIgnored = true;
            }

            return isIgnored;
        }
    }

    /// <summary>
    /// Shared base for the two mitosis kinds; it differs from the migration kinds only in its
    /// TrackedCell constructor, to which the concrete mitosis subclasses chain.
    /// </summary>
    public abstract class IgnoredVolumeMitosisIssue : IgnoredTwoFrameIssue
    {
        public IgnoredVolumeMitosisIssue(XmlNode node, TrackingAlgorithm algorithm)
            : base(node, algorithm)
        {
        }

        public IgnoredVolumeMitosisIssue(ModelFrame frame, ModelFrame prevFrame, ModelCell cell, ModelCell prevCell)
            : base(frame, prevFrame, cell, prevCell)
        {
        }

        /// <summary>
        /// Constructor using TrackedCell
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="trackedCell">TrackedCell</param>
        /// <param name="frames">List of frames</param>
        /// <param name="cellsData">CellsData dictionary</param>
        public IgnoredVolumeMitosisIssue(ModelFrame frame, TrackedCell trackedCell, List<ModelFrame> frames, Dictionary<TrackedCell, IntTrackedCellData> cellsData)
        {
            Frame = frame;
            Cell = cellsData[trackedCell].Points[frame].Cell;

            // For mitosis the previous-frame cell comes from the parent, not from the cell's own
            // points; trackedCell.Parent must be non-null, since Dictionary.ContainsKey throws on
            // a null key.
            var parentTrackedCell = trackedCell.Parent;
            var index = frames.IndexOf(frame);
            if (index > 0)
            {
                PrevFrame = frames[index - 1];
                // A parent missing from cellsData leaves PrevCell null, while a parent that is
                // present but has no point in PrevFrame makes the indexer throw.
                if (cellsData.ContainsKey(parentTrackedCell))
                    PrevCell = cellsData[parentTrackedCell].Points[PrevFrame].Cell;
            }
        }
    }

    /// <summary>
    /// Migration kind whose TrackedCell constructor takes PrevFrame and PrevCell from the same
    /// tracked cell through the IgnoredTwoFrameIssue constructor.
    /// </summary>
    public class IgnoredVolumeIncreaseMigrationIssue : IgnoredTwoFrameIssue
    {
        public override TrackingIssue.IssueType Type
        {
            get { return TrackingIssue.IssueType.VolumeIncreaseMigration; }
        }

        public IgnoredVolumeIncreaseMigrationIssue(XmlNode node, TrackingAlgorithm algorithm)
            : base(node, algorithm)
        {
        }

        public IgnoredVolumeIncreaseMigrationIssue(ModelFrame frame, ModelFrame prevFrame, ModelCell cell, ModelCell prevCell)
            : base(frame, prevFrame, cell, prevCell)
        {
        }

        /// <summary>
        /// Constructor using TrackedCell
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="trackedCell">TrackedCell</param>
        /// <param name="frames">List of frames</param>
        /// <param name="cellsData">CellsData dictionary</param>
        public IgnoredVolumeIncreaseMigrationIssue(ModelFrame frame, TrackedCell trackedCell, List<ModelFrame> frames, Dictionary<TrackedCell, IntTrackedCellData> cellsData) : base(frame, trackedCell, frames, cellsData)
        {
        }

        public override object Clone()
        {
            return new IgnoredVolumeIncreaseMigrationIssue(Frame, PrevFrame, Cell, PrevCell);
        }
    }

    /// <summary>
    /// Same construction as the increase migration kind; only Type and the class created by Clone
    /// differ.
    /// </summary>
    public class IgnoredVolumeDecreaseMigrationIssue : IgnoredTwoFrameIssue
    {
        public override TrackingIssue.IssueType Type
        {
            get { return TrackingIssue.IssueType.VolumeDecreaseMigration; }
        }

        public IgnoredVolumeDecreaseMigrationIssue(XmlNode node, TrackingAlgorithm algorithm)
            : base(node, algorithm)
        {
        }

        public IgnoredVolumeDecreaseMigrationIssue(ModelFrame frame, ModelFrame prevFrame, ModelCell cell, ModelCell prevCell)
            : base(frame, prevFrame, cell, prevCell)
        {
        }

        /// <summary>
        /// Constructor using TrackedCell
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="trackedCell">TrackedCell</param>
        /// <param name="frames">List of frames</param>
        /// <param name="cellsData">CellsData dictionary</param>
        public IgnoredVolumeDecreaseMigrationIssue(ModelFrame frame, TrackedCell trackedCell, List<ModelFrame> frames, Dictionary<TrackedCell, IntTrackedCellData> cellsData)
            : base(frame, trackedCell, frames, cellsData)
        {
        }

        public override object Clone()
        {
            return new IgnoredVolumeDecreaseMigrationIssue(Frame, PrevFrame, Cell, PrevCell);
        }
    }

    /// <summary>
    /// Its TrackedCell constructor chains to IgnoredVolumeMitosisIssue, so PrevCell comes from the
    /// parent tracked cell.
    /// </summary>
    public class IgnoredVolumeIncreaseMitosisIssue : IgnoredVolumeMitosisIssue
    {
        public override TrackingIssue.IssueType Type
        {
            get { return TrackingIssue.IssueType.VolumeIncreaseMitosis; }
        }

        public IgnoredVolumeIncreaseMitosisIssue(XmlNode node, TrackingAlgorithm algorithm)
            : base(node, algorithm)
        {
        }

        public IgnoredVolumeIncreaseMitosisIssue(ModelFrame frame, ModelFrame prevFrame, ModelCell cell, ModelCell prevCell)
            : base(frame, prevFrame, cell, prevCell)
        {
        }

        /// <summary>
        /// Constructor using TrackedCell
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="trackedCell">TrackedCell</param>
        /// <param name="frames">List of frames</param>
        /// <param name="cellsData">CellsData dictionary</param>
        public IgnoredVolumeIncreaseMitosisIssue(ModelFrame frame, TrackedCell trackedCell, List<ModelFrame> frames, Dictionary<TrackedCell, IntTrackedCellData> cellsData)
            : base(frame, trackedCell, frames, cellsData)
        {
        }

        public override object Clone()
        {
            return new IgnoredVolumeIncreaseMitosisIssue(Frame, PrevFrame, Cell, PrevCell);
        }
    }

    public class IgnoredVolumeDecreaseMitosisIssue : IgnoredVolumeMitosisIssue
    {
        public override TrackingIssue.IssueType Type
        {
            get { return TrackingIssue.IssueType.VolumeDecreaseMitosis; }
        }

        public IgnoredVolumeDecreaseMitosisIssue(XmlNode node, TrackingAlgorithm algorithm)
            : base(node, algorithm)
        {
        }

        public IgnoredVolumeDecreaseMitosisIssue(ModelFrame frame, ModelFrame prevFrame, ModelCell cell, ModelCell prevCell)
            : base(frame, prevFrame, cell, prevCell)
        {
        }

        /// <summary>
        /// Constructor using TrackedCell
        /// </summary>
        /// <param name="frame">Frame</param>
        /// <param name="trackedCell">TrackedCell</param>
        /// <param name="frames">List of frames</param>
        /// <param name="cellsData">CellsData dictionary</param>
        public IgnoredVolumeDecreaseMitosisIssue(ModelFrame frame, TrackedCell trackedCell, List<ModelFrame> frames, Dictionary<TrackedCell, IntTrackedCellData> cellsData)
            : base(frame, trackedCell, frames, cellsData)
        {
        }

        public override object Clone()
        {
            return new IgnoredVolumeDecreaseMitosisIssue(Frame, PrevFrame, Cell, PrevCell);
        }
    }

    /// <summary>
    /// One detected tracking issue; HasBeenIgnored is a plain flag and is not read by the
    /// ignored-issue classes here.
    /// </summary>
    public class TrackingIssue
    {
        /// <summary>
        /// The explicit 0 numbers the members 0 to 5 in declaration order; saved files hold the
        /// names, but numeric Type text maps through these values.
        /// </summary>
        public enum IssueType { VolumeIncreaseMigration = 0, VolumeDecreaseMigration, VolumeIncreaseMitosis, VolumeDecreaseMitosis, TrackCutBeginning, TrackCutEnd }

        public IssueType Type;
        public string Message;
        public string Details;
        public bool HasBeenIgnored;
    }
}

/*
 * Saves a tracking algorithm's frames, tracked-cell info, tracking result, manual corrections and
 * ignored issues to XML, loads them back, and drives re-tracking for the UI. Loading resolves the
 * saved frame GUIDs through the database lister and compares the stored segmentation settings with
 * the frames' current ones. It then re-segments the frames and replays corrections and ignored
 * issues against the algorithm being loaded. Finally it either restores the saved tracks or flags
 * a retrack. Update consumes the RetrackingRequired, TrackingLoaded and CorrectionAdded flags that
 * loading, frame edits and correction methods set. Revert and LoadFromFile load into a fresh
 * algorithm and clear the change flags afterwards.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Collections.Generic;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.Common;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Threading;
using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.ImageApplications;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Every public operation delegates to the single algorithm in mTrackingAlgorithm and then sets
    /// flags (UpdateRequired, RetrackingRequired, CorrectionAdded, CanRetrack) that the next Update
    /// call reads and partly clears.
    /// </summary>
    public class TrackingAnalysis : DataAnalysis
    {
        /// <summary>
        /// The algorithm all members delegate to; Revert replaces it, and LoadFromXML points it at
        /// the algorithm being loaded while corrections and ignored issues are read, because those
        /// loaders resolve frames and cells through this field.
        /// </summary>
        private TrackingAlgorithm mTrackingAlgorithm;

        #region Save / Load / Export

        /// <summary>
        /// Writes the root element's attributes, then the Frames, TrackedCells, TrackResult
        /// (Tracks, Mitoses, Apoptoses), Corrections and IgnoredIssues sections; the loaders find
        /// each section by element name, so renaming an element here breaks loading. It returns
        /// true whenever it reaches the end, and any writer exception propagates to Save.
        /// </summary>
        private bool SaveToXML(string file)
        {
            using (XmlTextWriter writer = new XmlTextWriter(file, null))
            {
                writer.Formatting = Formatting.Indented;

                writer.WriteStartDocument();

                writer.WriteStartElement("TrackingAnalysis");

                writer.WriteAttributeString("Name", Name);
                // LoadFromFile hands the root node to GetDatabaseFromXmlNodeAttribute to find the
                // database before anything else can be loaded; LoadFromXML itself does not read
                // this attribute.
                writer.WriteAttributeString("Database", mDatabase.GUID.ToString());
                // On load only presence matters: a missing AlgorithmVersion leaves -1 and forces a
                // retrack, while any value present lets the saved tracks be restored when
                // segmentations still match.
                writer.WriteAttributeString("AlgorithmVersion", mTrackingAlgorithm.TrackingVersion.ToString());
                // Booleans are written as "True"/"False" by ToString, which the bool.TryParse
                // calls in LoadFromXML read back.
                writer.WriteAttributeString("IncludeEdgeCells", IncludeEdgeCells.ToString());
                writer.WriteAttributeString("IssueSensitivity", IssueSensitivity.ToString());
                writer.WriteAttributeString("CanRetrack", CanRetrack.ToString());

                System.Console.WriteLine("Tracking - Load analysis from file: " + file);

                // Each Frame element holds the frame GUID and, when the frame has them, its
                // segmentation settings nested inside; DoSegmentationsMatch later reads those
                // nested settings from this same Frame element to decide whether the saved tracks
                // can be reused.
                writer.WriteStartElement("Frames");
                foreach (ModelFrame frame in mTrackingAlgorithm.Frames)
                {
                    writer.WriteStartElement("Frame");
                    writer.WriteAttributeString("GUID", frame.GUID.ToString());

                    // A frame saved without settings still loads, but if it still has none at load
                    // time DoSegmentationsMatch reports a mismatch and the analysis is retracked.
                    if (frame.HasSegmentationSettings)
                    {
                        SegmentationXMLHelper.WriteSegmentationUserSettingsAsXml(writer, frame.SegmentationSettings);
                    }

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                System.Console.WriteLine("Tracking - Loaded " + mTrackingAlgorithm.Frames.Count().ToString() + " frames");

                writer.WriteStartElement("TrackedCells");
                // Cells are written in ascending FamilyNumber order whatever the order of the live
                // list; each is identified by its initial frame GUID and the pixel position of its
                // initial cell rather than by an object reference, because object references
                // cannot be stored in the file.
                foreach (TrackedCell tracked in TrackedCells.OrderBy(c => c.FamilyNumber))
                {
                    writer.WriteStartElement("TrackedCell");
                    writer.WriteAttributeString("FamilyNumber", tracked.FamilyNumber.ToString());
                    writer.WriteAttributeString("Color", tracked.Color.ToString());
                    writer.WriteAttributeString("InitialFrameGUID", tracked.InitialFrame.GUID.ToString());
                    writer.WriteAttributeString("InitialCellPositionX", ModelCellTools.PositionPxl(tracked.InitialCell).X.ToString());
                    writer.WriteAttributeString("InitialCellPositionY", ModelCellTools.PositionPxl(tracked.InitialCell).Y.ToString());
                    // A cell missing from TrackedCellInclude is written as Included="False",
                    // whereas LoadTrackedCellInfo treats a missing Included attribute as true.
                    writer.WriteAttributeString("Included", TrackedCellInclude.ContainsKey(tracked) ? TrackedCellInclude[tracked].ToString() : false.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();


                writer.WriteStartElement("TrackResult");

                writer.WriteStartElement("Tracks");

                // Tracks maps a track id to (Item1, Item2) pairs, written as FrameId and
                // DetectionId.
                foreach (KeyValuePair<int, List<Tuple<int, int>>> item in mTrackingAlgorithm.TrackingResult.Tracks)
                {
                    writer.WriteStartElement("Track");
                    writer.WriteAttributeString("Id", item.Key.ToString());

                    foreach (Tuple<int, int> track in item.Value)
                    {
                        // Points with a non-positive Item2 are not written; for example a track
                        // [(1,5),(2,0),(3,7)] is saved with two TrackPoints, and LoadTracks in
                        // turn drops any point whose ids are zero.
                        if (track.Item2 > 0)
                        {
                            writer.WriteStartElement("TrackPoint");
                            writer.WriteAttributeString("FrameId", track.Item1.ToString());
                            writer.WriteAttributeString("DetectionId", track.Item2.ToString());
                            writer.WriteEndElement();
                        }
                    }

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteStartElement("Mitoses");
                // Each mitosis maps a parent track id to its two child track ids; on load a
                // duplicated TrackId makes Dictionary.Add throw.
                foreach (KeyValuePair<int, Tuple<int, int>> item in mTrackingAlgorithm.TrackingResult.Mitoses)
                {
                    writer.WriteStartElement("Mitosis");
                    writer.WriteAttributeString("TrackId", item.Key.ToString());
                    writer.WriteAttributeString("Child1TrackId", item.Value.Item1.ToString());
                    writer.WriteAttributeString("Child2TrackId", item.Value.Item2.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteStartElement("Apoptoses");
                foreach (int item in mTrackingAlgorithm.TrackingResult.Apoptoses)
                {
                    writer.WriteStartElement("Apoptosis");
                    writer.WriteAttributeString("TrackId", item.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                // Closes TrackResult; Corrections and IgnoredIssues are siblings of it under the
                // root, which is where LoadCorrections and LoadIgnoredIssues look for them.
                writer.WriteEndElement();

                writer.WriteStartElement("Corrections");
                foreach (TrackCorrection correction in mTrackingAlgorithm.TrackCorrections.Corrections)
                {
                    // Each correction writes its own element, and the element name it writes must
                    // be one the Load methods below select (Append, Die, Disappear, Divide,
                    // AddTrack, AddToTrack, Flip, Move, NoDivide, Remove, RemoveFamily), or it is
                    // silently lost on load.
                    correction.WriteToXml(writer);
                }
                writer.WriteEndElement();

                writer.WriteStartElement("IgnoredIssues");
                foreach (IgnoredIssue issue in mTrackingAlgorithm.IgnoredIssues)
                {
                    // LoadIgnoredIssues passes every child of IgnoredIssues to
                    // IgnoredIssuesHelper.CreateIgnoredIssue, so whatever ToXml writes must be
                    // readable by that helper.
                    issue.ToXml(writer);
                }
                writer.WriteEndElement();

                writer.WriteEndDocument();
                writer.Close();
            }

            System.Console.WriteLine("Tracking - Loading from file finished");
            return true;
        }

        /// <summary>
        /// Fills the given algorithm, which Revert passes as a fresh instance and LoadFromFile as
        /// the analysis's own. Steps are: root attributes, frames, segmentation comparison, stored
        /// cell info, segmentation, corrections and ignored issues, id mappings, then saved tracks
        /// or a retrack flag. It does not run Update; it only sets TrackingLoaded or
        /// RetrackingRequired for the caller.
        /// </summary>
        private void LoadFromXML(string file, TrackingAlgorithm algorithm, System.Threading.CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            ProgressGenerator progressGen = new ProgressGenerator(progress);

            // Only warnings from this load remain: a segmentation-settings mismatch and, added
            // after the reader closes, failed frames.
            LoadWarningMessages.Clear();
            bool framesLoadedFailed = false;

            using (XmlTextReader reader = new XmlTextReader(file))
            {
                // With no resolver the reader does not fetch external DTDs or entities referenced
                // by the file.
                reader.XmlResolver = null;

                // Check if cancel is pending
                cancel.ThrowIfCancellationRequested();
                progressGen.Report(0, "Open analysis");

                XmlDocument doc = new XmlDocument();
                // The whole file is parsed into a DOM first, so cancellation is only checked
                // between the later steps, not during parsing.
                doc.Load(reader);

                // SelectSingleNode on the document matches only a root named TrackingAnalysis;
                // without one the method leaves the algorithm untouched and returns with no
                // warning.
                XmlNode analysisNode = doc.SelectSingleNode("TrackingAnalysis");
                if (analysisNode != null)
                {
                    if (analysisNode.Attributes.GetNamedItem("Name") != null) Name = analysisNode.Attributes.GetNamedItem("Name").Value;

                    System.Console.WriteLine("Tracking load: Start loading analysis: " + Name);

                    // -1 is the "no version stored" sentinel tested before restoring tracks; an
                    // unparsable value becomes 0 through TryParse and therefore counts as present.
                    int algorithmVersion = -1;
                    if (analysisNode.Attributes.GetNamedItem("AlgorithmVersion") != null) int.TryParse(analysisNode.Attributes.GetNamedItem("AlgorithmVersion").Value, out algorithmVersion);

                    // Defaults to true when the attribute is missing; an unparsable value becomes
                    // false through TryParse.
                    bool includeEdgeCells = true;
                    if (analysisNode.Attributes.GetNamedItem("IncludeEdgeCells") != null) bool.TryParse(analysisNode.Attributes.GetNamedItem("IncludeEdgeCells").Value, out includeEdgeCells);
                    IncludeEdgeCells = includeEdgeCells;

                    double issueSensitivity = 0.5;
                    // A missing attribute keeps 0.5; an unparsable one becomes 0. Loading can mark
                    // the algorithm as changed, which is why callers clear HasChanges after
                    // loading.
                    if (analysisNode.Attributes.GetNamedItem("IssueSensitivity") != null) double.TryParse(analysisNode.Attributes.GetNamedItem("IssueSensitivity").Value, out issueSensitivity);
                    // Set on the algorithm parameter rather than through the IssueSensitivity
                    // property, so UpdateRequired is not touched and the value goes to the
                    // algorithm being loaded even when it is not yet mTrackingAlgorithm.
                    algorithm.IssueSensitivity = issueSensitivity;

                    // A missing or unparsable attribute leaves retracking unavailable (false).
                    bool canRetrack = false;
                    if (analysisNode.Attributes.GetNamedItem("CanRetrack") != null) bool.TryParse(analysisNode.Attributes.GetNamedItem("CanRetrack").Value, out canRetrack);
                    CanRetrack = canRetrack;

                    cancel.ThrowIfCancellationRequested();
                    progressGen.Report(5, "Load frames");
                    // A frame that cannot be found does not stop the load; it only adds a warning
                    // at the end.
                    if (!LoadFrames(analysisNode, algorithm)) framesLoadedFailed = true;

                    // Must run after LoadFrames, because it looks up each saved GUID in the frames
                    // just added to the algorithm.
                    bool segmentationsMatch = DoSegmentationsMatch(analysisNode, algorithm.Frames);
                    // Any unparsable TrackedCell attribute makes LoadTrackedCellInfo throw, which
                    // aborts the whole load.
                    algorithm.StoredCellTracksInfo = LoadTrackedCellInfo(analysisNode);

                    if (!segmentationsMatch)
                    {
                        LoadWarningMessages.Add("The cell identification settings have changed since last save. The automatic tracking will automatically be re-run which could lead to some changes in the result.");
                    }

                    // Segments every loaded frame; frames for which the store returns no
                    // segmentation are removed from the algorithm inside DoSegmentations.
                    DoSegmentations(algorithm, cancel, progressGen.ObserveTo(90).NewIntProgress());
                    
                    cancel.ThrowIfCancellationRequested();
                    progressGen.Report(10, "Analyze images");

                    // The correction and ignored-issue loaders read the mTrackingAlgorithm field,
                    // so it is pointed at the algorithm being loaded for these two calls; the
                    // finally block restores the previous one even when a loader throws. For
                    // LoadFromFile both references are the same object.
                    TrackingAlgorithm previousAlgorithm = mTrackingAlgorithm;
                    mTrackingAlgorithm = algorithm;
                    try
                    {
                        LoadCorrections(analysisNode);
                        LoadIgnoredIssues(analysisNode);
                    }
                    finally
                    {
                        mTrackingAlgorithm = previousAlgorithm;
                    }
                    // Runs after segmentation has filled the frames' data and before LoadTracks
                    // stores the saved tracks.
                    algorithm.UpdateFrameCellIdMappings();

                    // Saved tracks are reused only when both conditions hold: segmentations match
                    // and a version was stored. Example: matching settings but no AlgorithmVersion
                    // sets RetrackingRequired, while matching settings with version 2 restores the
                    // tracks and sets TrackingLoaded.
                    if (segmentationsMatch)
                    {
                        if (algorithmVersion != -1)
                        {
                            cancel.ThrowIfCancellationRequested();
                            progressGen.Report(90, "Open analysis");
                            LoadTracks(analysisNode, algorithm);

                            // Make sure all tracks are known, otherwise tracking will just be retracked later.

                            algorithm.CreateCellTrackList(cancel, progressGen.ObserveTo(100).NewIntProgress());
                            // TrackingLoaded makes Update pass the restored result to UpdateResult
                            // instead of computing a new one.
                            TrackingLoaded = true;
                            RetrackingRequired = false;
                            // Don't perform update here, instead return and let outer function perform update.
                        }
                        else RetrackingRequired = true;
                    }
                    else RetrackingRequired = true;

                    progressGen.Report(100);
                }
                reader.Close();
            }

            if (framesLoadedFailed)
            {
                LoadWarningMessages.Add("One or more frames could not be loaded.");
            }
        }

        /// <summary>
        /// Resolves each saved GUID through mDatabaseLister and adds all found frames in one
        /// AddFrames call, in file order. Only a GUID that parses but resolves to no frame makes it
        /// return false; a missing or unparsable GUID is skipped without affecting the result, and
        /// a file with no Frames element returns true.
        /// </summary>
        private bool LoadFrames(XmlNode analysisNode, TrackingAlgorithm algorithm)
        {
            bool allFramesLoaded = true;
            XmlNode framesNode = analysisNode.SelectSingleNode("Frames");
            if (framesNode != null)
            {
                XmlNodeList frameNodes = framesNode.SelectNodes("Frame");
                if (frameNodes != null && frameNodes.Count > 0)
                {
                    List<ModelFrame> frames = new List<ModelFrame>();

                    foreach (XmlNode frameNode in frameNodes)
                    {
                        if (frameNode.Attributes.GetNamedItem("GUID") != null && Guid.TryParse(frameNode.Attributes.GetNamedItem("GUID").Value, out Guid guid))
                        {
                            ModelFrame frame = mDatabaseLister.GetFrame(guid);
                            if (frame != null)
                            {
                                frames.Add(frame);
                            }
                            else allFramesLoaded = false;
                        }
                    }

                    // Calls the algorithm directly, not this class's AddFrames, so there is no
                    // timestamp reset, no frame-list notification and no retrack flag during
                    // loading.
                    algorithm.AddFrames(frames);
                }
            }

            return allFramesLoaded;
        }

        /// <summary>
        /// Returns true only if the Frames element has at least one Frame, and each Frame has a
        /// parseable GUID. Each GUID must also be among the loaded frames, and that frame must
        /// carry settings equal, by SegmentationUserSettings' != operator, to the ones saved under
        /// that Frame. Any other case returns false at the first failing frame.
        /// </summary>
        private bool DoSegmentationsMatch(XmlNode analysisNode, List<ModelFrame> frames)
        {
            XmlNode framesNode = analysisNode.SelectSingleNode("Frames");
            if (framesNode != null)
            {
                XmlNodeList frameNodes = framesNode.SelectNodes("Frame");
                if (frameNodes != null && frameNodes.Count > 0)
                {
                    foreach (XmlNode frameNode in frameNodes)
                    {
                        if (frameNode.Attributes.GetNamedItem("GUID") != null)
                        {
                            if (Guid.TryParse(frameNode.Attributes.GetNamedItem("GUID").Value, out Guid guid))
                            {
                                // Each saved GUID should match one entry in frames. A GUID with
                                // none (a frame LoadFrames skipped) counts as a mismatch: the
                                // stored tracks number the frames in order, so they no longer fit.
                                ModelFrame frame = frames.SingleOrDefault(f => f.GUID == guid);
                                if (frame == null) return false;
                                // A fresh settings object per frame is filled only from this Frame
                                // element, so settings from one frame cannot leak into the next
                                // comparison.
                                var settingsSnapshot = new SegmentationUserSettings();
                                SegmentationXMLHelper.ReadSegmentationUserSettingsAsXml(frameNode, settingsSnapshot);

                                if (!frame.HasSegmentationSettings || frame.HasSegmentationSettings && frame.SegmentationSettings != settingsSnapshot)
                                {
                                    return false;
                                }
                            }
                            else return false;
                        }
                        else return false;
                    }
                }
                else return false;
            }
            else return false;
            return true;
        }

        /// <summary>
        /// Rebuilds Tracks, Mitoses and Apoptoses from TrackResult and replaces all three on the
        /// algorithm; without a TrackResult element the algorithm's existing result is left as it
        /// is.
        /// </summary>
        private void LoadTracks(XmlNode analysisNode, TrackingAlgorithm algorithm)
        {
            XmlNode resultNode = analysisNode.SelectSingleNode("TrackResult");
            if (resultNode != null)
            {
                Dictionary<int, List<Tuple<int, int>>> tracks = new Dictionary<int, List<Tuple<int, int>>>();
                XmlNode tracksNode = resultNode.SelectSingleNode("Tracks");
                if (tracksNode != null)
                {
                    XmlNodeList trackNodes = tracksNode.SelectNodes("Track");
                    if (trackNodes != null && trackNodes.Count > 0)
                    {
                        foreach (XmlNode trackNode in trackNodes)
                        {
                            // A track is kept only when its Id is not -1 and at least one of its
                            // points has nonzero FrameId and DetectionId; a duplicated Id makes
                            // tracks.Add throw and aborts the load.
                            int id = -1;
                            if (trackNode.Attributes.GetNamedItem("Id") == null || int.TryParse(trackNode.Attributes.GetNamedItem("Id").Value, out id))
                            {
                                List<Tuple<int, int>> track = new List<Tuple<int, int>>();
                                XmlNodeList pointNodes = trackNode.SelectNodes("TrackPoint");
                                if (pointNodes != null)
                                {
                                    foreach (XmlNode pointNode in pointNodes)
                                    {
                                        int frameId = 0;
                                        int detectionId = 0;
                                        if (pointNode.Attributes.GetNamedItem("FrameId") == null || int.TryParse(pointNode.Attributes.GetNamedItem("FrameId").Value, out frameId))
                                        {
                                            if (pointNode.Attributes.GetNamedItem("DetectionId") == null || int.TryParse(pointNode.Attributes.GetNamedItem("DetectionId").Value, out detectionId))
                                            {
                                                // Zero is the "absent" value for both ids, matching
                                                // SaveToXML skipping zero detection ids; a point
                                                // with DetectionId="0" or a missing FrameId is
                                                // dropped.
                                                if (frameId != 0 && detectionId != 0)
                                                {
                                                    track.Add(new Tuple<int, int>(frameId, detectionId));
                                                }
                                            }
                                        }
                                    }
                                    if (id != -1 && track.Count > 0)
                                    {
                                        tracks.Add(id, track);
                                    }
                                }
                            }
                        }
                    }
                }
                Dictionary<int, Tuple<int, int>> mitoses = new Dictionary<int, Tuple<int, int>>();
                XmlNode mitosesNode = resultNode.SelectSingleNode("Mitoses");
                if (mitosesNode != null)
                {
                    XmlNodeList mitosisNodes = mitosesNode.SelectNodes("Mitosis");
                    if (mitosisNodes != null)
                    {
                        foreach (XmlNode mitosisNode in mitosisNodes)
                        {
                            // Any of the three ids left at -1 (attribute missing) drops the
                            // mitosis without error.
                            int trackId = -1;
                            int child1TrackId = -1;
                            int child2TrackId = -1;
                            if (mitosisNode.Attributes.GetNamedItem("TrackId") == null || int.TryParse(mitosisNode.Attributes.GetNamedItem("TrackId").Value, out trackId))
                            {
                                if (mitosisNode.Attributes.GetNamedItem("Child1TrackId") == null || int.TryParse(mitosisNode.Attributes.GetNamedItem("Child1TrackId").Value, out child1TrackId))
                                {
                                    if (mitosisNode.Attributes.GetNamedItem("Child2TrackId") == null || int.TryParse(mitosisNode.Attributes.GetNamedItem("Child2TrackId").Value, out child2TrackId))
                                    {
                                        if (trackId != -1 && child1TrackId != -1 && child2TrackId != -1)
                                        {
                                            mitoses.Add(trackId, new Tuple<int, int>(child1TrackId, child2TrackId));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Apoptoses are a plain list, so a track id listed twice in the file is kept
                // twice.
                List<int> apoptoses = new List<int>();
                XmlNode apoptosesNode = resultNode.SelectSingleNode("Apoptoses");
                if (apoptosesNode != null)
                {
                    XmlNodeList apoptosisNodes = apoptosesNode.SelectNodes("Apoptosis");
                    if (apoptosisNodes != null)
                    {
                        foreach (XmlNode apoptosisNode in apoptosisNodes)
                        {
                            int trackId = -1;
                            if (apoptosisNode.Attributes.GetNamedItem("TrackId") == null || int.TryParse(apoptosisNode.Attributes.GetNamedItem("TrackId").Value, out trackId))
                            {
                                if (trackId != -1) apoptoses.Add(trackId);
                            }
                        }
                    }
                }

                // Track result returned from stored result is in CellId instead of detection id which was previously stored, make sure the frames have a mapping from CellId <-> DetectionId
                algorithm.TrackingResult.Tracks = tracks;
                algorithm.TrackingResult.Mitoses = mitoses;
                algorithm.TrackingResult.Apoptoses = apoptoses;
            }
        }

        /// <summary>
        /// Builds one StoredCellTrackInfo per TrackedCell element. Missing attributes keep their
        /// defaults: FamilyNumber -1, black, an empty GUID, positions -1, Included true. An
        /// attribute that is present but unparsable throws and aborts loading.
        /// </summary>
        private List<StoredCellTrackInfo> LoadTrackedCellInfo(XmlNode analysisNode)
        {
            List<StoredCellTrackInfo> trackedCellsInfo = new List<StoredCellTrackInfo>();

            try
            {
                XmlNode trackedCellsNode = analysisNode.SelectSingleNode("TrackedCells");
                if (trackedCellsNode != null)
                {
                    XmlNodeList trackedCellNodes = trackedCellsNode.SelectNodes("TrackedCell");
                    if (trackedCellNodes != null)
                    {
                        foreach (XmlNode trackedCellNode in trackedCellNodes)
                        {
                            int _familyNumber = -1;
                            Color _color = Colors.Black;
                            Guid _initialFrameGuid = Guid.Empty;

                            int _initialCellPosX = -1;
                            int _initialCellPosY = -1;

                            bool _included = true;

                            if (trackedCellNode.Attributes.GetNamedItem("FamilyNumber") != null &&
                                !int.TryParse(trackedCellNode.Attributes.GetNamedItem("FamilyNumber").Value, out _familyNumber))
                                throw new Exception("Cannot parse family number");

                            if (trackedCellNode.Attributes.GetNamedItem("Color") != null)
                            {
                                // Color.ToString writes a "#AARRGGBB" string, which
                                // ColorConverter.ConvertFromString parses back; an invalid string
                                // throws here.
                                _color = (Color)ColorConverter.ConvertFromString(trackedCellNode.Attributes.GetNamedItem("Color").Value);
                            }

                            if (trackedCellNode.Attributes.GetNamedItem("InitialFrameGUID") != null &&
                                !Guid.TryParse(trackedCellNode.Attributes.GetNamedItem("InitialFrameGUID").Value, out _initialFrameGuid))
                                throw new Exception("Cannot parse initial frame guid");

                            if (trackedCellNode.Attributes.GetNamedItem("InitialCellPositionX") != null &&
                                !int.TryParse(trackedCellNode.Attributes.GetNamedItem("InitialCellPositionX").Value, out _initialCellPosX))
                                throw new Exception("Cannot parse initial cell x position");

                            if (trackedCellNode.Attributes.GetNamedItem("InitialCellPositionY") != null &&
                                !int.TryParse(trackedCellNode.Attributes.GetNamedItem("InitialCellPositionY").Value, out _initialCellPosY))
                                throw new Exception("Cannot parse initial cell y position");

                            if (trackedCellNode.Attributes.GetNamedItem("Included") != null &&
                                !bool.TryParse(trackedCellNode.Attributes.GetNamedItem("Included").Value, out _included))
                                throw new Exception("Cannot parse included position");

                            StoredCellTrackInfo info = new StoredCellTrackInfo
                            {
                                FamilyNumber = _familyNumber,
                                Color = _color,
                                InitialFrameGUID = _initialFrameGuid,
                                InitialCellPosX = _initialCellPosX,
                                InitialCellPosY = _initialCellPosY,
                                Included = _included
                            };

                            trackedCellsInfo.Add(info);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception is rethrown as a plain Exception carrying only the original
                // message, so callers cannot distinguish a parse failure from a color conversion
                // failure by type.
                throw new Exception(e.Message);
            }
            // Set only after the whole list parsed, including when the file has no TrackedCells
            // element.
            TrackCellInfoLoaded = true;

            return trackedCellsInfo;
        }

        #region loading of correction

        /// <summary>
        /// Each loader appends its type's corrections to TrackCorrections, so after loading the
        /// list is grouped by correction type in this call order rather than in file order.
        /// </summary>
        private void LoadCorrections(XmlNode analysisNode)
        {
            XmlNode correctionsNode = analysisNode.SelectSingleNode("Corrections");
            if (correctionsNode != null)
            {
                LoadAppend(correctionsNode);
                LoadDie(correctionsNode);
                LoadDisappear(correctionsNode);
                LoadDivide(correctionsNode);
                LoadAddTrack(correctionsNode);
                LoadAddToTrack(correctionsNode);
                LoadFlip(correctionsNode);
                LoadMove(correctionsNode);
                LoadNoDivide(correctionsNode);
                LoadRemove(correctionsNode);
                LoadRemoveFamily(correctionsNode);

                // CorrectionAdded makes the next Update pass the corrections to UpdateResult.
                if (mTrackingAlgorithm.TrackCorrections.Corrections.Count > 0)
                {
                    CorrectionAdded = true;
                }
            }
        }

        private void LoadIgnoredIssues(XmlNode analysisNode)
        {
            // Cleared first, so ignored issues from the file replace any already on the algorithm
            // instead of merging with them.
            mTrackingAlgorithm.IgnoredIssues.Clear();
            XmlNode ignoredCorrectionsNode = analysisNode.SelectSingleNode("IgnoredIssues");
            if (ignoredCorrectionsNode != null)
            {
                int failedCounter = 0;
                // Every child node of IgnoredIssues goes to the helper; nodes it cannot turn into
                // an issue are only counted and logged.
                foreach (XmlNode ignoredIssueNode in ignoredCorrectionsNode)
                {
                    IgnoredIssuesHelper helper = new IgnoredIssuesHelper();
                    IgnoredIssue issue = helper.CreateIgnoredIssue(ignoredIssueNode, mTrackingAlgorithm);
                    if (issue != null) mTrackingAlgorithm.IgnoredIssues.Add(issue);
                    else failedCounter++;
                }
                if (failedCounter > 0)
                {
                    System.Console.WriteLine("Tracking - Load analysis failed to load " + failedCounter.ToString() + " ignored corrections");
                }
            }
        }

        /// <summary>
        /// The same pattern serves all the loaders below. A missing attribute keeps its default,
        /// and a present attribute that fails to parse makes the whole condition false, so that
        /// node is skipped without being counted. Only nodes whose frame or cell cannot be resolved
        /// in the current algorithm increment failedCounter, which is logged once at the end.
        /// </summary>
        private void LoadAppend(XmlNode correctionsNode)
        {
            XmlNodeList appendNodes = correctionsNode.SelectNodes("Append");
            int failedCounter = 0;
            foreach (XmlNode appendNode in appendNodes)
            {
                double sourceCellPosX = double.NaN;
                double sourceCellPosY = double.NaN;
                Guid sourceFrameGuid = Guid.Empty;
                double appendCellPosX = double.NaN;
                double appendCellPosY = double.NaN;
                Guid appendFrameGuid = Guid.Empty;

                DateTime dateTime = DateTime.MinValue;

                if ((appendNode.Attributes.GetNamedItem("SourceCellPosX") == null || double.TryParse(appendNode.Attributes.GetNamedItem("SourceCellPosX").Value, out sourceCellPosX)) &&
                    (appendNode.Attributes.GetNamedItem("SourceCellPosY") == null || double.TryParse(appendNode.Attributes.GetNamedItem("SourceCellPosY").Value, out sourceCellPosY)) &&
                    (appendNode.Attributes.GetNamedItem("SourceFrame") == null || Guid.TryParse(appendNode.Attributes.GetNamedItem("SourceFrame").Value, out sourceFrameGuid)) &&
                    (appendNode.Attributes.GetNamedItem("AppendCellPosX") == null || double.TryParse(appendNode.Attributes.GetNamedItem("AppendCellPosX").Value, out appendCellPosX)) &&
                    (appendNode.Attributes.GetNamedItem("AppendCellPosY") == null || double.TryParse(appendNode.Attributes.GetNamedItem("AppendCellPosY").Value, out appendCellPosY)) &&
                    (appendNode.Attributes.GetNamedItem("AppendFrame") == null || Guid.TryParse(appendNode.Attributes.GetNamedItem("AppendFrame").Value, out appendFrameGuid)) &&

                    (appendNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(appendNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    // A missing frame GUID keeps Guid.Empty and a missing DateTime keeps
                    // DateTime.MinValue; either one skips the node without counting it as failed.
                    if (sourceCellPosX != double.NaN && sourceCellPosY != double.NaN && sourceFrameGuid != Guid.Empty &&
                       appendCellPosX != double.NaN && appendCellPosY != double.NaN && appendFrameGuid != Guid.Empty &&
                       dateTime != DateTime.MinValue)
                    {
                        Point sourceCellPos = new Point(sourceCellPosX, sourceCellPosY);
                        Point appendCellPos = new Point(appendCellPosX, appendCellPosY);
                        // Cells are found by their saved position inside the frame with that GUID,
                        // looked up in mTrackingAlgorithm; that lookup is why LoadFromXML points
                        // the field at the algorithm being loaded.
                        ModelFrame sourceFrame = TrackingAnalysisHelper.GetModelFrame(sourceFrameGuid, mTrackingAlgorithm);
                        ModelCell sourceCell = TrackingAnalysisHelper.GetModelCell(sourceCellPos, sourceFrame, mTrackingAlgorithm);
                        ModelFrame appendFrame = TrackingAnalysisHelper.GetModelFrame(appendFrameGuid, mTrackingAlgorithm);
                        ModelCell appendCell = TrackingAnalysisHelper.GetModelCell(appendCellPos, appendFrame, mTrackingAlgorithm);
                        // All four lookups must succeed; for example if the append frame was
                        // removed because it had no segmentation, the correction is dropped and
                        // counted.
                        if (sourceFrame != null && sourceCell != null && appendFrame != null && appendCell != null)
                        {
                            mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new Append(sourceFrame, appendFrame, sourceCell, appendCell, dateTime));
                        }
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual append corrections");
            }
        }

        /// <summary>
        /// Loads Die corrections: one cell at a saved position in one frame, using the same parse,
        /// resolve and count pattern as LoadAppend.
        /// </summary>
        private void LoadDie(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList dieNodes = correctionsNode.SelectNodes("Die");
            foreach (XmlNode dieNode in dieNodes)
            {
                double cellPosX = double.NaN;
                double cellPosY = double.NaN;
                Guid frameGuid = Guid.Empty;

                DateTime dateTime = DateTime.MinValue;

                if ((dieNode.Attributes.GetNamedItem("CellPosX") == null || double.TryParse(dieNode.Attributes.GetNamedItem("CellPosX").Value, out cellPosX)) &&
                    (dieNode.Attributes.GetNamedItem("CellPosY") == null || double.TryParse(dieNode.Attributes.GetNamedItem("CellPosY").Value, out cellPosY)) &&
                    (dieNode.Attributes.GetNamedItem("Frame") == null || Guid.TryParse(dieNode.Attributes.GetNamedItem("Frame").Value, out frameGuid)) &&
                    (dieNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(dieNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    if (cellPosX != double.NaN && cellPosY != double.NaN && frameGuid != Guid.Empty && dateTime != DateTime.MinValue)
                    {
                        ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(frameGuid, mTrackingAlgorithm);
                        ModelCell cell = TrackingAnalysisHelper.GetModelCell(new Point(cellPosX, cellPosY), frame, mTrackingAlgorithm);
                        if (frame != null && cell != null) mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new Die(frame, cell, dateTime));
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual die corrections");
            }
        }

        /// <summary>
        /// Loads Disappear corrections with the same single-cell, single-frame pattern as LoadDie.
        /// </summary>
        private void LoadDisappear(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList disappearNodes = correctionsNode.SelectNodes("Disappear");
            foreach (XmlNode disappearNode in disappearNodes)
            {
                double cellPosX = double.NaN;
                double cellPosY = double.NaN;
                Guid frameGuid = Guid.Empty;

                DateTime dateTime = DateTime.MinValue;

                if ((disappearNode.Attributes.GetNamedItem("CellPosX") == null || double.TryParse(disappearNode.Attributes.GetNamedItem("CellPosX").Value, out cellPosX)) &&
                    (disappearNode.Attributes.GetNamedItem("CellPosY") == null || double.TryParse(disappearNode.Attributes.GetNamedItem("CellPosY").Value, out cellPosY)) &&
                    (disappearNode.Attributes.GetNamedItem("Frame") == null || Guid.TryParse(disappearNode.Attributes.GetNamedItem("Frame").Value, out frameGuid)) &&
                    (disappearNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(disappearNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    if (cellPosX != double.NaN && cellPosY != double.NaN && frameGuid != Guid.Empty && dateTime != DateTime.MinValue)
                    {
                        ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(frameGuid, mTrackingAlgorithm);
                        ModelCell cell = TrackingAnalysisHelper.GetModelCell(new Point(cellPosX, cellPosY), frame, mTrackingAlgorithm);
                        if (frame != null && cell != null) mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new Disappear(frame, cell, dateTime));
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual disappear corrections");
            }
        }

        /// <summary>
        /// Loads Divide corrections: a parent cell in the parent frame and a list of child
        /// positions, each resolved in the child frame.
        /// </summary>
        private void LoadDivide(XmlNode correctionsNode)
        {
            XmlNodeList divideNodes = correctionsNode.SelectNodes("Divide");
            int failedCounter = 0;
            foreach (XmlNode divideNode in divideNodes)
            {
                Guid parentFrameGuid = Guid.Empty;
                Guid childFrameGuid = Guid.Empty;
                double parentCellPosX = double.NaN;
                double parentCellPosY = double.NaN;
                DateTime dateTime = DateTime.MinValue;

                if ((divideNode.Attributes.GetNamedItem("ParentCellPosX") == null || double.TryParse(divideNode.Attributes.GetNamedItem("ParentCellPosX").Value, out parentCellPosX)) &&
                    (divideNode.Attributes.GetNamedItem("ParentCellPosY") == null || double.TryParse(divideNode.Attributes.GetNamedItem("ParentCellPosY").Value, out parentCellPosY)) &&
                    (divideNode.Attributes.GetNamedItem("ParentFrame") == null || Guid.TryParse(divideNode.Attributes.GetNamedItem("ParentFrame").Value, out parentFrameGuid)) &&
                    (divideNode.Attributes.GetNamedItem("ChildFrame") == null || Guid.TryParse(divideNode.Attributes.GetNamedItem("ChildFrame").Value, out childFrameGuid)) &&
                    (divideNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(divideNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    // Child positions come from Child elements under a Children element of the
                    // Divide node.
                    XmlNodeList childNodes = divideNode.SelectSingleNode("Children").SelectNodes("Child");
                    List<Point> childPositions = new List<Point>();
                    bool childCellPositionParsed = true;
                    foreach (XmlNode childNode in childNodes)
                    {
                        double posX = double.NaN;
                        double posY = double.NaN;
                        if ((childNode.Attributes.GetNamedItem("PosX") == null || double.TryParse(childNode.Attributes.GetNamedItem("PosX").Value, out posX)) &&
                            (childNode.Attributes.GetNamedItem("PosY") == null || double.TryParse(childNode.Attributes.GetNamedItem("PosY").Value, out posY)))
                        {
                            if (posX != double.NaN && posY != double.NaN)
                            {
                                childPositions.Add(new Point(posX, posY));
                            }
                            else
                            {
                                childCellPositionParsed = false;
                                break;
                            }
                        }
                    }
                    if (parentFrameGuid != Guid.Empty && childFrameGuid != Guid.Empty &&
                        parentCellPosX != double.NaN && parentCellPosY != double.NaN &&
                        childCellPositionParsed && dateTime != DateTime.MinValue)
                    {
                        ModelFrame parentFrame = TrackingAnalysisHelper.GetModelFrame(parentFrameGuid, mTrackingAlgorithm);
                        ModelCell parentCell = TrackingAnalysisHelper.GetModelCell(new Point(parentCellPosX, parentCellPosY), parentFrame, mTrackingAlgorithm);
                        ModelFrame childFrame = TrackingAnalysisHelper.GetModelFrame(childFrameGuid, mTrackingAlgorithm);
                        List<ModelCell> childCells = new List<ModelCell>();
                        bool childCellsParsed = true;
                        // One child position that resolves to no cell fails the whole correction
                        // and counts it; a division is not loaded with a partial set of children.
                        foreach (Point pos in childPositions)
                        {
                            ModelCell childCell = TrackingAnalysisHelper.GetModelCell(pos, childFrame, mTrackingAlgorithm);
                            if (childCell != null) childCells.Add(childCell);
                            else
                            {
                                childCellsParsed = false;
                                break;
                            }
                        }
                        if (parentCell != null && childCellsParsed)
                        {
                            mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new Divide(parentFrame,
                                                                                         childFrame,
                                                                                         parentCell,
                                                                                         childCells,
                                                                                         dateTime));
                        }
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual division corrections");
            }
        }

        /// <summary>
        /// Loads AddToTrack corrections: a base cell in a base frame plus TrackPoint children, each
        /// naming a frame and a cell position.
        /// </summary>
        private void LoadAddToTrack(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList addToTrackNodes = correctionsNode.SelectNodes("AddToTrack");
            foreach (XmlNode addToTrackNode in addToTrackNodes)
            {
                DateTime dateTime = DateTime.MinValue;

                Guid baseFrameGuid = Guid.Empty;
                double baseCellPosX = double.NaN;
                double baseCellPosY = double.NaN;

                if ((addToTrackNode.Attributes.GetNamedItem("BaseCellPosX") == null || double.TryParse(addToTrackNode.Attributes.GetNamedItem("BaseCellPosX").Value, out baseCellPosX)) &&
                    (addToTrackNode.Attributes.GetNamedItem("BaseCellPosY") == null || double.TryParse(addToTrackNode.Attributes.GetNamedItem("BaseCellPosY").Value, out baseCellPosY)) &&
                    (addToTrackNode.Attributes.GetNamedItem("BaseFrame") == null || Guid.TryParse(addToTrackNode.Attributes.GetNamedItem("BaseFrame").Value, out baseFrameGuid)) &&
                    (addToTrackNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(addToTrackNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    if (baseCellPosX != double.NaN && baseCellPosY != double.NaN && baseFrameGuid != Guid.Empty && dateTime != DateTime.MinValue)
                    {
                        XmlNodeList trackPointNodes = addToTrackNode.SelectNodes("TrackPoint");
                        List<TrackPoint> trackPoints = new List<TrackPoint>();
                        bool trackPointsParsed = true;
                        foreach (XmlNode trackPointNode in trackPointNodes)
                        {
                            Guid frameGuid = Guid.Empty;
                            double cellPosX = double.NaN;
                            double cellPosY = double.NaN;
                            if ((trackPointNode.Attributes.GetNamedItem("CellPosX") == null || double.TryParse(trackPointNode.Attributes.GetNamedItem("CellPosX").Value, out cellPosX)) &&
                                (trackPointNode.Attributes.GetNamedItem("CellPosY") == null || double.TryParse(trackPointNode.Attributes.GetNamedItem("CellPosY").Value, out cellPosY)) &&
                                (trackPointNode.Attributes.GetNamedItem("Frame") == null || Guid.TryParse(trackPointNode.Attributes.GetNamedItem("Frame").Value, out frameGuid)))
                            {
                                // A point with no Frame GUID is skipped individually, while a
                                // point whose frame or cell cannot be resolved stops the loop and
                                // fails the whole correction.
                                if (frameGuid != Guid.Empty && cellPosX != double.NaN && cellPosY != double.NaN)
                                {
                                    ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(frameGuid, mTrackingAlgorithm);
                                    ModelCell cell = TrackingAnalysisHelper.GetModelCell(new Point(cellPosX, cellPosY), frame, mTrackingAlgorithm);
                                    if (cell != null && frame != null)
                                    {
                                        trackPoints.Add(new TrackPoint(frame, cell));
                                    }
                                    else
                                    {
                                        trackPointsParsed = false;
                                        break;
                                    }
                                }
                            }
                        }
                        // Base frame and cell are resolved only after all points resolved.
                        if (trackPointsParsed)
                        {
                            ModelFrame baseFrame = TrackingAnalysisHelper.GetModelFrame(baseFrameGuid, mTrackingAlgorithm);
                            ModelCell baseCell = TrackingAnalysisHelper.GetModelCell(new Point(baseCellPosX, baseCellPosY), baseFrame, mTrackingAlgorithm);
                            if (baseFrame != null && baseCell != null)
                            {
                                mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new AddToTrack(baseFrame,
                                                                                        baseCell,
                                                                                        trackPoints,
                                                                                        dateTime));
                            }
                        }
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual add track corrections");
            }
        }

        /// <summary>
        /// Loads AddTrack corrections; only DateTime is read from the node itself, and the track
        /// comes entirely from its TrackPoint children.
        /// </summary>
        private void LoadAddTrack(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList addTrackNodes = correctionsNode.SelectNodes("AddTrack");
            foreach (XmlNode addTrackNode in addTrackNodes)
            {
                DateTime dateTime = DateTime.MinValue;

                if (addTrackNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(addTrackNode.Attributes.GetNamedItem("DateTime").Value, out dateTime))
                {
                    if (dateTime != DateTime.MinValue)
                    {
                        XmlNodeList trackPointNodes = addTrackNode.SelectNodes("TrackPoint");
                        List<TrackPoint> trackPoints = new List<TrackPoint>();
                        bool trackPointsParsed = true;
                        foreach (XmlNode trackPointNode in trackPointNodes)
                        {
                            Guid frameGuid = Guid.Empty;
                            double cellPosX = double.NaN;
                            double cellPosY = double.NaN;
                            if ((trackPointNode.Attributes.GetNamedItem("CellPosX") == null || double.TryParse(trackPointNode.Attributes.GetNamedItem("CellPosX").Value, out cellPosX)) &&
                                (trackPointNode.Attributes.GetNamedItem("CellPosY") == null || double.TryParse(trackPointNode.Attributes.GetNamedItem("CellPosY").Value, out cellPosY)) &&
                                (trackPointNode.Attributes.GetNamedItem("Frame") == null || Guid.TryParse(trackPointNode.Attributes.GetNamedItem("Frame").Value, out frameGuid)))
                            {
                                if (frameGuid != Guid.Empty && cellPosX != double.NaN && cellPosY != double.NaN)
                                {
                                    ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(frameGuid, mTrackingAlgorithm);
                                    ModelCell cell = TrackingAnalysisHelper.GetModelCell(new Point(cellPosX, cellPosY), frame, mTrackingAlgorithm);
                                    if (cell != null && frame != null)
                                    {
                                        trackPoints.Add(new TrackPoint(frame, cell));
                                    }
                                    else
                                    {
                                        trackPointsParsed = false;
                                        break;
                                    }
                                }
                            }
                        }
                        // A node with no TrackPoint children still yields an AddTrack with an
                        // empty point list.
                        if (trackPointsParsed)
                        {
                            mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new AddTrack(trackPoints,
                                                                                       dateTime));
                        }
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual add track corrections");
            }
        }

        /// <summary>
        /// Loads Flip corrections: two target cells in the target frame are required, and two
        /// source cells in the source frame are looked up as well.
        /// </summary>
        private void LoadFlip(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList flipNodes = correctionsNode.SelectNodes("Flip");
            foreach (XmlNode flipNode in flipNodes)
            {
                Guid sourceFrameGuid = Guid.Empty;
                Guid targetFrameGuid = Guid.Empty;
                double sourceCell1PosX = double.NaN;
                double sourceCell1PosY = double.NaN;
                double sourceCell2PosX = double.NaN;
                double sourceCell2PosY = double.NaN;
                double targetCell1PosX = double.NaN;
                double targetCell1PosY = double.NaN;
                double targetCell2PosX = double.NaN;
                double targetCell2PosY = double.NaN;
                DateTime dateTime = DateTime.MinValue;

                if ((flipNode.Attributes.GetNamedItem("SourceFrame") == null || Guid.TryParse(flipNode.Attributes.GetNamedItem("SourceFrame").Value, out sourceFrameGuid)) &&
                    (flipNode.Attributes.GetNamedItem("TargetFrame") == null || Guid.TryParse(flipNode.Attributes.GetNamedItem("TargetFrame").Value, out targetFrameGuid)) &&
                    (flipNode.Attributes.GetNamedItem("SourceCell1PosX") == null || double.TryParse(flipNode.Attributes.GetNamedItem("SourceCell1PosX").Value, out sourceCell1PosX)) &&
                    (flipNode.Attributes.GetNamedItem("SourceCell1PosY") == null || double.TryParse(flipNode.Attributes.GetNamedItem("SourceCell1PosY").Value, out sourceCell1PosY)) &&
                    (flipNode.Attributes.GetNamedItem("SourceCell2PosX") == null || double.TryParse(flipNode.Attributes.GetNamedItem("SourceCell2PosX").Value, out sourceCell2PosX)) &&
                    (flipNode.Attributes.GetNamedItem("SourceCell2PosY") == null || double.TryParse(flipNode.Attributes.GetNamedItem("SourceCell2PosY").Value, out sourceCell2PosY)) &&
                    (flipNode.Attributes.GetNamedItem("TargetCell1PosX") == null || double.TryParse(flipNode.Attributes.GetNamedItem("TargetCell1PosX").Value, out targetCell1PosX)) &&
                    (flipNode.Attributes.GetNamedItem("TargetCell1PosY") == null || double.TryParse(flipNode.Attributes.GetNamedItem("TargetCell1PosY").Value, out targetCell1PosY)) &&
                    (flipNode.Attributes.GetNamedItem("TargetCell2PosX") == null || double.TryParse(flipNode.Attributes.GetNamedItem("TargetCell2PosX").Value, out targetCell2PosX)) &&
                    (flipNode.Attributes.GetNamedItem("TargetCell2PosY") == null || double.TryParse(flipNode.Attributes.GetNamedItem("TargetCell2PosY").Value, out targetCell2PosY)) &&
                    (flipNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(flipNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    if (sourceFrameGuid != Guid.Empty && targetFrameGuid != Guid.Empty &&
                        targetCell1PosX != double.NaN && targetCell1PosY != double.NaN &&
                        targetCell2PosX != double.NaN && targetCell2PosY != double.NaN &&
                        dateTime != DateTime.MinValue)
                    {
                        ModelFrame sourceFrame = TrackingAnalysisHelper.GetModelFrame(sourceFrameGuid, mTrackingAlgorithm);
                        ModelFrame targetFrame = TrackingAnalysisHelper.GetModelFrame(targetFrameGuid, mTrackingAlgorithm);
                        Point sourceCell1Pos = new Point(sourceCell1PosX, sourceCell1PosY);
                        Point sourceCell2Pos = new Point(sourceCell2PosX, sourceCell2PosY);
                        Point targetCell1Pos = new Point(targetCell1PosX, targetCell1PosY);
                        Point targetCell2Pos = new Point(targetCell2PosX, targetCell2PosY);
                        ModelCell sourceCell1 = (sourceCell1PosX != double.NaN && sourceCell1PosY != double.NaN) ? TrackingAnalysisHelper.GetModelCell(sourceCell1Pos, sourceFrame, mTrackingAlgorithm) : null; 
                        ModelCell sourceCell2 = (sourceCell2PosX != double.NaN && sourceCell2PosY != double.NaN) ? TrackingAnalysisHelper.GetModelCell(sourceCell2Pos, sourceFrame, mTrackingAlgorithm) : null;
                        ModelCell targetCell1 = TrackingAnalysisHelper.GetModelCell(targetCell1Pos, targetFrame, mTrackingAlgorithm);
                        ModelCell targetCell2 = TrackingAnalysisHelper.GetModelCell(targetCell2Pos, targetFrame, mTrackingAlgorithm);
                        // The acceptance check covers only the two frames and the two target
                        // cells; a source cell that resolved to null is passed to Flip as it is.
                        if (sourceFrame != null && targetFrame != null && targetCell1 != null && targetCell2 != null)
                        {
                            mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new Flip( sourceFrame,
                                                                                    targetFrame,
                                                                                    sourceCell1,
                                                                                    targetCell1,
                                                                                    sourceCell2,
                                                                                    targetCell2,
                                                                                    dateTime));
                        }
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual flip corrections");
            }
        }

        /// <summary>
        /// Loads Move corrections: the cell at PreviousCellPos in PreviousFrame and the cell to
        /// position on in FrameToMoveIn.
        /// </summary>
        private void LoadMove(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList moveNodes = correctionsNode.SelectNodes("Move");
            foreach (XmlNode moveNode in moveNodes)
            {
                Guid previousFrameGuid = Guid.Empty;
                Guid frameToMoveInGuid = Guid.Empty;
                double previousCellX = double.NaN;
                double previousCellY = double.NaN;
                double cellToMoveToPosX = double.NaN;
                double cellToMoveToPosY = double.NaN;
                // FirstCellMove defaults to false when the attribute is missing; an unparsable
                // value skips the node.
                bool firstMove = false;
                DateTime dateTime = DateTime.MinValue;

                if ((moveNode.Attributes.GetNamedItem("PreviousFrame") == null || Guid.TryParse(moveNode.Attributes.GetNamedItem("PreviousFrame").Value, out previousFrameGuid)) &&
                    (moveNode.Attributes.GetNamedItem("FrameToMoveIn") == null || Guid.TryParse(moveNode.Attributes.GetNamedItem("FrameToMoveIn").Value, out frameToMoveInGuid)) &&
                    (moveNode.Attributes.GetNamedItem("PreviousCellPosX") == null || double.TryParse(moveNode.Attributes.GetNamedItem("PreviousCellPosX").Value, out previousCellX)) &&
                    (moveNode.Attributes.GetNamedItem("PreviousCellPosY") == null || double.TryParse(moveNode.Attributes.GetNamedItem("PreviousCellPosY").Value, out previousCellY)) &&
                    (moveNode.Attributes.GetNamedItem("CellToMoveToPosX") == null || double.TryParse(moveNode.Attributes.GetNamedItem("CellToMoveToPosX").Value, out cellToMoveToPosX)) &&
                    (moveNode.Attributes.GetNamedItem("CellToMoveToPosY") == null || double.TryParse(moveNode.Attributes.GetNamedItem("CellToMoveToPosY").Value, out cellToMoveToPosY)) &&
                    (moveNode.Attributes.GetNamedItem("FirstCellMove") == null || bool.TryParse(moveNode.Attributes.GetNamedItem("FirstCellMove").Value, out firstMove)) &&
                    (moveNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(moveNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    if (previousFrameGuid != Guid.Empty && frameToMoveInGuid != Guid.Empty &&
                        previousCellX != double.NaN && previousCellY != double.NaN &&
                           cellToMoveToPosX != double.NaN && cellToMoveToPosY != double.NaN &&
                           dateTime != DateTime.MinValue)
                    {
                        ModelFrame previousFrame = TrackingAnalysisHelper.GetModelFrame(previousFrameGuid, mTrackingAlgorithm);
                        ModelFrame frameToMoveIn = TrackingAnalysisHelper.GetModelFrame(frameToMoveInGuid, mTrackingAlgorithm);
                        ModelCell cellToMove = TrackingAnalysisHelper.GetModelCell(new Point(previousCellX, previousCellY), previousFrame, mTrackingAlgorithm);
                        ModelCell cellToPositionOn = TrackingAnalysisHelper.GetModelCell(new Point(cellToMoveToPosX, cellToMoveToPosY), frameToMoveIn, mTrackingAlgorithm);
                        if (previousFrame != null && frameToMoveIn != null && cellToMove != null && cellToPositionOn != null)
                        {
                            mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new Move( previousFrame,
                                                                                  frameToMoveIn,
                                                                                  cellToMove,
                                                                                  cellToPositionOn,
                                                                                  dateTime,
                                                                                  firstMove));
                        }
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual move corrections");
            }
        }

        /// <summary>
        /// Loads NoDivide corrections with the same single-cell, single-frame pattern as LoadDie.
        /// </summary>
        private void LoadNoDivide(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList noDivideNodes = correctionsNode.SelectNodes("NoDivide");
            foreach (XmlNode noDivideNode in noDivideNodes)
            {
                double cellPosX = double.NaN;
                double cellPosY = double.NaN;
                Guid frameGuid = Guid.Empty;

                DateTime dateTime = DateTime.MinValue;

                if ((noDivideNode.Attributes.GetNamedItem("CellPosX") == null || double.TryParse(noDivideNode.Attributes.GetNamedItem("CellPosX").Value, out cellPosX)) &&
                    (noDivideNode.Attributes.GetNamedItem("CellPosY") == null || double.TryParse(noDivideNode.Attributes.GetNamedItem("CellPosY").Value, out cellPosY)) &&
                    (noDivideNode.Attributes.GetNamedItem("Frame") == null || Guid.TryParse(noDivideNode.Attributes.GetNamedItem("Frame").Value, out frameGuid)) &&
                    (noDivideNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(noDivideNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    if (cellPosX != double.NaN && cellPosY != double.NaN && frameGuid != Guid.Empty && dateTime != DateTime.MinValue)
                    {
                        ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(frameGuid, mTrackingAlgorithm);
                        ModelCell cell = TrackingAnalysisHelper.GetModelCell(new Point(cellPosX, cellPosY), frame, mTrackingAlgorithm);
                        if (frame != null && cell != null) mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new NoDivide(frame, cell, dateTime));
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual no-division corrections");
            }
        }

        /// <summary>
        /// Loads Remove corrections from CellPosX, CellPosY and Frame with the same single-cell
        /// pattern as LoadDie.
        /// </summary>
        private void LoadRemove(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList removeNodes = correctionsNode.SelectNodes("Remove");
            foreach (XmlNode removeNode in removeNodes)
            {
                double cellPosX = double.NaN;
                double cellPosY = double.NaN;
                Guid frameGuid = Guid.Empty;

                DateTime dateTime = DateTime.MinValue;
                if ((removeNode.Attributes.GetNamedItem("CellPosX") == null || double.TryParse(removeNode.Attributes.GetNamedItem("CellPosX").Value, out cellPosX)) &&
                    (removeNode.Attributes.GetNamedItem("CellPosY") == null || double.TryParse(removeNode.Attributes.GetNamedItem("CellPosY").Value, out cellPosY)) &&
                    (removeNode.Attributes.GetNamedItem("Frame") == null || Guid.TryParse(removeNode.Attributes.GetNamedItem("Frame").Value, out frameGuid)) &&
                    (removeNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(removeNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    if (cellPosX != double.NaN && cellPosY != double.NaN && frameGuid != Guid.Empty && dateTime != DateTime.MinValue)
                    {
                        ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(frameGuid, mTrackingAlgorithm);
                        ModelCell cell = TrackingAnalysisHelper.GetModelCell(new Point(cellPosX, cellPosY), frame, mTrackingAlgorithm);
                        if (frame != null && cell != null) mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new Remove(frame, cell, dateTime));
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual remove track corrections");
            }
        }

        /// <summary>
        /// Loads RemoveFamily corrections, resolving one cell in one frame like LoadRemove.
        /// </summary>
        private void LoadRemoveFamily(XmlNode correctionsNode)
        {
            int failedCounter = 0;
            XmlNodeList removeNodes = correctionsNode.SelectNodes("RemoveFamily");
            foreach (XmlNode removeNode in removeNodes)
            {
                double cellPosX = double.NaN;
                double cellPosY = double.NaN;
                Guid frameGuid = Guid.Empty;

                DateTime dateTime = DateTime.MinValue;
                // Unlike LoadRemove, the position and frame are read from SourceCellPosX/Y and
                // SourceFrame, the names RemoveFamily writes.
                if ((removeNode.Attributes.GetNamedItem("SourceCellPosX") == null || double.TryParse(removeNode.Attributes.GetNamedItem("SourceCellPosX").Value, out cellPosX)) &&
                    (removeNode.Attributes.GetNamedItem("SourceCellPosY") == null || double.TryParse(removeNode.Attributes.GetNamedItem("SourceCellPosY").Value, out cellPosY)) &&
                    (removeNode.Attributes.GetNamedItem("SourceFrame") == null || Guid.TryParse(removeNode.Attributes.GetNamedItem("SourceFrame").Value, out frameGuid)) &&
                    (removeNode.Attributes.GetNamedItem("DateTime") == null || DateTime.TryParse(removeNode.Attributes.GetNamedItem("DateTime").Value, out dateTime)))
                {
                    if (cellPosX != double.NaN && cellPosY != double.NaN && frameGuid != Guid.Empty && dateTime != DateTime.MinValue)
                    {
                        ModelFrame frame = TrackingAnalysisHelper.GetModelFrame(frameGuid, mTrackingAlgorithm);
                        ModelCell cell = TrackingAnalysisHelper.GetModelCell(new Point(cellPosX, cellPosY), frame, mTrackingAlgorithm);
                        if (frame != null && cell != null) mTrackingAlgorithm.TrackCorrections.AddTrackCorrection(new RemoveFamily(frame, cell, dateTime));
                        else failedCounter++;
                    }
                }
            }
            if (failedCounter > 0)
            {
                System.Console.WriteLine("Tracking - Failed to load " + failedCounter.ToString() + " manual remove track families corrections");
            }
        }
        #endregion
        #endregion

        #region data bridging
        /// <summary>
        /// Returns the current algorithm; after Revert this is a different object, so callers
        /// should not keep the old reference.
        /// </summary>
        public TrackingAlgorithm TrackingAlgorithm
        {
            get { return mTrackingAlgorithm; }
        }

        public RENRIVAN.ImageDatabase.ImageDB Database
        {
            get { return mDatabase; }
        }

        public ModelDatabaseLister DatabaseLister
        {
            get { return mDatabaseLister; }
        }

        /// <summary>
        /// TrackedFrames, TrackedCells and TrackedModelCells return the algorithm's own lists, not
        /// copies, so changes made through them affect the algorithm directly, and a list obtained
        /// before Revert belongs to the replaced algorithm.
        /// </summary>
        public List<ModelFrame> TrackedFrames
        {
            get { return mTrackingAlgorithm.Frames; }
        }

        public List<TrackedCell> TrackedCells
        {
            get { return mTrackingAlgorithm.TrackedCells; }
        }

        public List<ModelCell> TrackedModelCells
        {
            get { return mTrackingAlgorithm.TrackedModelCells; }
        }

        /// <summary>
        /// Setting a different value marks UpdateRequired but, unlike IssueSensitivity, does not
        /// set the algorithm's HasChanges.
        /// </summary>
        public double MotilityThresholdUm
        {
            get
            {
                return mTrackingAlgorithm.MotilityThresholdUm;
            }
            set
            {
                if (mTrackingAlgorithm.MotilityThresholdUm != value)
                {
                    mTrackingAlgorithm.MotilityThresholdUm = value;
                    UpdateRequired = true;
                }
            }
        }

        /// <summary>
        /// Set true by the correction methods and Undo, cleared when Update retracks, and saved and
        /// loaded with the analysis.
        /// </summary>
        public bool CanRetrack { get; set; }

        /// <summary>
        /// A changed value also sets HasChanges, which HandleTrackingHasChangesChanged mirrors into
        /// HasUnsavedChanges when the algorithm raises HasChangesChanged.
        /// </summary>
        public double IssueSensitivity
        {
            get
            {
                return mTrackingAlgorithm.IssueSensitivity;
            }
            set
            {
                if (mTrackingAlgorithm.IssueSensitivity != value)
                {
                    mTrackingAlgorithm.IssueSensitivity = value;
                    UpdateRequired = true;
                    mTrackingAlgorithm.HasChanges = true;
                }
            }
        }
        #endregion

        #region update state
        public bool TrackingLoaded { get; set; } // True if we loaded tracking and didn't needed update TrackCellList
        /// <summary>
        /// Set by LoadTrackedCellInfo once the stored cell info has been parsed.
        /// </summary>
        public bool TrackCellInfoLoaded { get; set; }
        public bool IncludeEdgeCells { get; set; }

        /// <summary>
        /// Set by frame additions and removals, by Retrack and by loads whose saved tracks cannot
        /// be reused; Update clears it after a successful retrack.
        /// </summary>
        public bool RetrackingRequired { get; set; }
        public bool CorrectionAdded { get; set; } // True is correction was added since last update

        /// <summary>
        /// Correction methods call Commit(this) before changing the algorithm, and Undo hands this
        /// analysis back to the manager.
        /// </summary>
        public UndoManager UndoManager { get; private set; }
        #endregion

        #region events
        /// <summary>
        /// Raised directly on the calling thread by the RemoveTrackedCell methods, and through
        /// Callback by NotifyTrackedCellListChanged after Revert.
        /// </summary>
        public event Action TrackedCellListChanged;

        /// <summary>
        /// Read by SaveToXML for each cell's Included attribute; StoreTrackedCellInfo replaces the
        /// whole dictionary.
        /// </summary>
        public Dictionary<TrackedCell,bool> TrackedCellInclude { get; set; } = new Dictionary<TrackedCell, bool>();
        #endregion

        /// <summary>
        /// Creates the algorithm with a back reference to this analysis and subscribes to its
        /// HasChangesChanged; any code that replaces mTrackingAlgorithm must move this
        /// subscription, as Revert does.
        /// </summary>
        public TrackingAnalysis(ImageDB database, SegmentationStore segmentationStore, SynchronizationContext context)
            : base(database, segmentationStore, context)
        {
            mTrackingAlgorithm = new TrackingAlgorithm() { Analysis = this };
            mTrackingAlgorithm.HasChangesChanged += HandleTrackingHasChangesChanged;

            RetrackingRequired = false;
            TrackingLoaded = false;
            CanRetrack = false;
            IncludeEdgeCells = true;
            UndoManager = new UndoManager();
        }

        /// <summary>
        /// Disposes the base first, then the algorithm this analysis owns.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            mTrackingAlgorithm.Dispose();
        }

        #region algorithm steps

        /// <summary>
        /// When RetrackingRequired is set, it re-segments all frames (0–30%), runs
        /// PostSegmentation, then runs tracking (30–98%), and the result counts as new. Otherwise
        /// it only refreshes the existing result. UpdateResult then receives that newResult flag,
        /// CorrectionAdded and TrackingLoaded. On success UpdateRequired and CorrectionAdded are
        /// cleared and the algorithm's Result is returned.
        /// </summary>
        public TrackingResult Update(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            ProgressGenerator progressGen = new ProgressGenerator(progress);

            TrackingAlgorithm tracking = mTrackingAlgorithm;
            bool newResult = false;

            try
            {
                if (RetrackingRequired)
                {
                    cancel.ThrowIfCancellationRequested();
                    progressGen.Report(0, "Analyzing images");
                    DoSegmentations(tracking, cancel, progressGen.ObserveTo(30).NewIntProgress());
                    tracking.PostSegmentation();
                    cancel.ThrowIfCancellationRequested();
                    progressGen.Report(30, "Tracking cells");
                    // A failed Perform throws before RetrackingRequired is cleared, so the next
                    // Update tries the full retrack again.
                    if (!tracking.Perform(cancel, progressGen.ObserveTo(98).NewIntProgress()))
                    {
                        throw new Exception("Failed to perform tracking");
                    }
                    RetrackingRequired = false;
                    CanRetrack = false;
                    newResult = true;
                }
                else if (TrackingLoaded)
                {
                    newResult = false;
                }

                progressGen.Report(98);
                // TrackingLoaded is passed but not cleared here, so it stays true after a load
                // until something else resets it.
                if (!tracking.UpdateResult(newResult, CorrectionAdded, TrackingLoaded))
                {
                    throw new Exception("Update failed");
                }
                progressGen.Report(100);

                // Flags are cleared only after UpdateResult succeeded; on any exception they stay
                // set and the next Update repeats the work.
                UpdateRequired = false;
                CorrectionAdded = false;
                newResult = false;

                return tracking.Result;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Tracking update error. " + e.Message);
                // The error is logged and rethrown unchanged, and the finally block still reports
                // 100% progress.
                throw;
            }
            finally
            {
                progressGen.Report(100);
            }
        }

        public void SetUpdateRequired(bool isUpdateRequired)
        {
            UpdateRequired = isUpdateRequired;
        }

        /// <summary>
        /// Commits to the UndoManager like the correction methods, then only flags the work; the
        /// actual re-segmentation and tracking happen in the next Update.
        /// </summary>
        public void Retrack()
        {
            UndoManager.Commit(this);
            RetrackingRequired = true;
            UpdateRequired = true;
        }
        #endregion

        #region source frames

        // Add frames, will trigger retrack
        public override void AddFrames(IEnumerable<ModelFrame> frames)
        {
            // If frames start timestamp is older than the currently tracked framed'Timestamp we reset 
            // This is to avoid exceptions thrown when adding frames with a timestamp preceding the one of the current frames
            if (mTrackingAlgorithm.Frames.Count() > 0 && frames.Count() > 0)
            {
                // Example: tracked frames created at minutes 0, 10 and 20, and a new batch whose
                // earliest frame is at minute 15; since 15 is before 20 the algorithm is reset
                // before the frames are added.
                if (frames.OrderBy(f => f.CreateDateTime).First().CreateDateTime < mTrackingAlgorithm.Frames.OrderBy(f => f.CreateDateTime).Last().CreateDateTime)
                {
                    mTrackingAlgorithm.Reset();
                }
            }

            // Listeners are notified and a retrack is flagged only when the algorithm reports that
            // its frame list changed, for example not when every frame was already present.
            if (mTrackingAlgorithm.AddFrames(frames))
            {
                NotifySourceFramesListChanged(false);
                RetrackingRequired = true;
                UpdateRequired = true;
            }
        }

        // Remove frame, will trigger retrack
        public override void RemoveFrame(ModelFrame frame)
        {
            // As with AddFrames, the retrack is flagged only when the algorithm reports an actual
            // removal.
            if (mTrackingAlgorithm.RemoveFrame(frame))
            {
                NotifySourceFramesListChanged(true);
                RetrackingRequired = true;
                UpdateRequired = true;
            }
        }

        // Remove frames, will trigger retrack
        public override void RemoveFrames(IEnumerable<ModelFrame> frames)
        {
            if (mTrackingAlgorithm.RemoveFrames(frames))
            {
                NotifySourceFramesListChanged(true);
                RetrackingRequired = true;
                UpdateRequired = true;
            }
        }

        // Remove all frames, will trigger retrack
        public override void RemoveAllFrames()
        {
            if (mTrackingAlgorithm.RemoveAllFrames())
            {
                NotifySourceFramesListChanged(true);
                RetrackingRequired = true;
                UpdateRequired = true;
            }
        }

        // Return all frames in the tracking algorithm frame list
        public override IEnumerable<ModelFrame> GetAllFrames()
        {
            // Returns the algorithm's live frame list.
            return mTrackingAlgorithm.Frames;
        }
        #endregion

        #region manual correction

        // Remove an existing track
        public void RemoveTrackedCell(TrackedCell tracked)
        {
            // These removal methods change the algorithm and the parent's Children list directly,
            // with no undo commit and no CorrectionAdded, and raise TrackedCellListChanged
            // synchronously.
            mTrackingAlgorithm.RemoveTrackedCell(tracked);
            if (tracked.Parent != null)
            {
                tracked.Parent.Children.Remove(tracked);
            }
            if (TrackedCellListChanged != null)
            {
                TrackedCellListChanged();
            }
            UpdateRequired = true;
        }

        // Remove an existing tracks
        public void RemoveTrackedCells(IEnumerable<TrackedCell> tracked)
        {
            // Every cell is detached from its parent's Children before the algorithm removes the
            // whole set.
            foreach (TrackedCell trackedCell in tracked)
            {
                if (trackedCell.Parent != null)
                {
                    trackedCell.Parent.Children.Remove(trackedCell);
                }
            }
            mTrackingAlgorithm.RemoveTrackedCells(tracked);
            if (TrackedCellListChanged != null)
            {
                TrackedCellListChanged();
            }
            UpdateRequired = true;
        }

        // Remove all tracks
        public void RemoveAllTrackedCells()
        {
            mTrackingAlgorithm.RemoveAllTrackedCells();
            if (TrackedCellListChanged != null)
            {
                TrackedCellListChanged();
            }
            UpdateRequired = true;
        }

        // Set a tracks parent
        public void SetTrackedCellParent(TrackedCell tracked, TrackedCell parent)
        {
            // Keeps Parent and the parents' Children lists consistent: the cell leaves its old
            // parent's Children and joins the new one's. Example: moving a cell from parent A to B
            // removes it from A.Children and adds it to B.Children, while a null parent only
            // detaches it. Nothing happens when the parent is unchanged or the cell is null.
            if (tracked != null && tracked.Parent != parent)
            {
                if (tracked.Parent != null)
                {
                    tracked.Parent.Children.Remove(tracked);
                }
                tracked.Parent = parent;
                if (tracked.Parent != null)
                {
                    tracked.Parent.Children.Add(tracked);
                }
            }
        }

        // Store cell tracks info
        public void StoreTrackedCellInfo(Dictionary<TrackedCell, bool> trackedCellInclude)
        {
            // Keeps the caller's dictionary itself (for SaveToXML) and also hands it to the
            // algorithm.
            TrackedCellInclude = trackedCellInclude;
            TrackingAlgorithm.StoreCellTracksInfo(trackedCellInclude);
        }

        // Move a track
        public void MoveTrack(TrackedCell trackedCellToMove, ModelFrame frame, ModelCell cellToMoveTo)
        {
            // Each correction method follows the same order. It first commits an undo snapshot,
            // then applies the change to the algorithm. Finally it sets CorrectionAdded,
            // CanRetrack and UpdateRequired so the next Update passes the correction to
            // UpdateResult.
            UndoManager.Commit(this);
            mTrackingAlgorithm.MoveTrack(trackedCellToMove, frame, cellToMoveTo);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }


        // Append a track
        public void AppendTrack(ModelFrame baseFrame, ModelFrame appendFrame, TrackedCell baseTrackedCell, ModelCell appendCell)
        {
            UndoManager.Commit(this);
            mTrackingAlgorithm.AppendTrack(baseFrame, appendFrame, baseTrackedCell, appendCell);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }

        // Divide a track
        public void DivideTrack(ModelFrame parentFrame, ModelFrame childFrame, TrackedCell parentTrackedCell, List<ModelCell> children)
        {
            UndoManager.Commit(this);
            mTrackingAlgorithm.DivideTrack(parentFrame, childFrame, parentTrackedCell, children);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }

        // Add a track
        public void AddTrack(Dictionary<ModelFrame, ModelCell> track)
        {
            UndoManager.Commit(this);
            mTrackingAlgorithm.AddTrack(track);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }

        // Add a track to another track
        //! TrackedCell is the track to add to, other track to be added has to point to tracked cell simulating
        //! the add to is the cell to add to, the Append position
        public void AddToTrack(ModelFrame frame, ModelCell cell, Dictionary<ModelFrame, ModelCell> track)
        {
            UndoManager.Commit(this);
            mTrackingAlgorithm.AddToTrack(frame, cell, track);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }

        // Change path of two flipping tracks
        public bool FlipTrack(TrackedCell firstTrackedCell, ModelFrame frame, TrackedCell secondTrackedCell)
        {
            // The undo commit happens before the flip is attempted, but the flags are set only
            // when the algorithm reports the flip succeeded.
            UndoManager.Commit(this);
            bool result = mTrackingAlgorithm.FlipTrack(firstTrackedCell, frame, secondTrackedCell);
            if (result)
            {
                CorrectionAdded = true;
                CanRetrack = true;
                UpdateRequired = true;
            }
            return result;
        }

        // Flip two tracks in same frame
        public void FlipTrackInFrame(TrackedCell tracked, ModelFrame frame, ModelCell cell)
        {
            // Unlike the other corrections, this one does not set CanRetrack.
            UndoManager.Commit(this);
            mTrackingAlgorithm.FlipTrackInFrame(tracked, frame, cell);
            CorrectionAdded = true;
            UpdateRequired = true;
        }

        // No divide operation
        public void NoDivideTrack(TrackedCell tracked, ModelFrame frame)
        {
            UndoManager.Commit(this);
            mTrackingAlgorithm.NoDivideTrack(tracked, frame);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }


        // Die operation
        public void DiscontinueTrack(TrackedCell tracked, ModelFrame frame)
        {
            UndoManager.Commit(this);
            mTrackingAlgorithm.DiscontinueTrack(tracked, frame);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }

        // Delete track
        public void DeleteTrack(TrackedCell tracked, ModelFrame frame)
        {
            UndoManager.Commit(this);
            mTrackingAlgorithm.DeleteTrack(tracked, frame);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }

        // Delete track family
        public void DeleteTrackFamily(TrackedCell tracked, ModelFrame frame)
        {
            UndoManager.Commit(this);
            mTrackingAlgorithm.DeleteTrackFamily(tracked, frame);
            CorrectionAdded = true;
            CanRetrack = true;
            UpdateRequired = true;
        }

        // Undo
        public void Undo(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // After undoing, CanRetrack and UpdateRequired are set but CorrectionAdded is not.
            var p = new ProgressGenerator(progress);
            p.Report("Undo last changes...");
            UndoManager.Undo(this, cancel, p.ObserveTo(100).NewTokenProgress());
            CanRetrack = true;
            UpdateRequired = true;
        }

        // Clear tracked cell
        public void ClearTrackedCellInFrame(TrackedCell tracked, ModelFrame frame)
        {
            // The clear and ignore-status methods do not commit to the UndoManager; the clear
            // methods only mark UpdateRequired, and SetIssueIgnoreStatus sets no flag.
            mTrackingAlgorithm.ClearTrackedCellInFrame(tracked, frame);
            UpdateRequired = true;
        }

        // Clear the tracked cell
        public void ClearTrackedCell(TrackedCell tracked, bool keepFirst)
        {
            mTrackingAlgorithm.ClearTrackedCell(tracked, keepFirst);
            UpdateRequired = true;
        }


        // Set issue ignore status
        public void SetIssueIgnoreStatus(TrackedCell tracked, ModelFrame frame, TrackingIssue issue, bool ignored)
        {
            mTrackingAlgorithm.SetIssueIgnoreStatus(tracked, frame, issue, ignored);
        }
        #endregion

        #region chemotaxis

        /// <summary>
        /// The migration of the whole cell population over the tracked frames, per frame.
        /// </summary>
        public List<Chemotaxis.ChemotaxisData> GetChemotaxisData()
        {
            // A new calculator runs on each call over the current tracked frames and the shared
            // segmentation store.
            return new Chemotaxis.ChemotaxisCalculator().GetChemotaxisData(TrackedFrames, mSegmentationStore);
        }
        #endregion

        #region overridden methods

        // Save
        public override void Save(string filePath)
        {
            // HasChanges is cleared only after SaveToXML returns; if writing throws, the algorithm
            // still reports unsaved changes.
            SaveToXML(filePath);
            mTrackingAlgorithm.HasChanges = false;
        }

        // Revert
        public override void Revert(string filePath, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Loads into a new algorithm first, so if loading throws, the current algorithm and
            // its event subscription stay in place.
            var p = new ProgressGenerator(progress);
            TrackingAlgorithm newTracking = new TrackingAlgorithm() { Analysis = this };

            LoadFromXML(filePath, newTracking, cancel, p.ObserveTo(100).NewTokenProgress());
            // Cleared before the handler is subscribed, so this reset does not reach
            // HasUnsavedChanges; that flag is set explicitly below.
            newTracking.HasChanges = false;

            if (mTrackingAlgorithm != null)
            {
                // The handler moves from the old algorithm to the new one, so only the current
                // algorithm can update HasUnsavedChanges.
                mTrackingAlgorithm.HasChangesChanged -= HandleTrackingHasChangesChanged;
            }

            mTrackingAlgorithm = newTracking;
            mTrackingAlgorithm.HasChangesChanged += HandleTrackingHasChangesChanged;

            NotifySourceFramesListChanged(false);
            // Raised through Callback because the tracked-cell list was replaced along with the
            // algorithm.
            NotifyTrackedCellListChanged();

            HasUnsavedChanges = false;
            UpdateRequired = true;
        }

        // Load from file
        public static TrackingAnalysis LoadFromFile(string filePath, SegmentationStore segmentationStore, SynchronizationContext context, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Reads the file twice: this first pass only finds the database from the root element
            // and builds the analysis, and LoadFromXML then parses the whole file again. A missing
            // root throws NotSupportedException, and a database that cannot be found or brought
            // online throws before any analysis exists.
            var p = new ProgressGenerator(progress);
            TrackingAnalysis newAnalysis = null;
            using (XmlTextReader reader = new XmlTextReader(filePath))
            {
                reader.XmlResolver = null;

                XmlDocument doc = new XmlDocument();
                doc.Load(reader);

                XmlNode analysisNode = doc.SelectSingleNode("TrackingAnalysis");
                if (analysisNode == null) throw new NotSupportedException();

                // Get database based on guid in loaded xml file
                ImageDB db = GetDatabaseFromXmlNodeAttribute(analysisNode);
                if (db == null) throw new Exception("Cannot locate the database");

                // Open the database
                var lockId = db.Open(true);
                // The database is closed with the lock id from Open even when it failed to come
                // online, before the error is thrown.
                if (!db.IsOnline)
                {
                    db.Close(lockId);
                    throw new Exception("The database could not be opened");
                }

                // The analysis is built while the database is open; the database is closed again
                // right after construction.
                newAnalysis = new TrackingAnalysis(db, segmentationStore, context);

                // Close the database
                db.Close(lockId);

                reader.Close();
            }

            // Loading fills the analysis's own algorithm, so the field swap inside LoadFromXML has
            // no visible effect here.
            newAnalysis.LoadFromXML(filePath, newAnalysis.mTrackingAlgorithm, cancel, p.ObserveTo(95).NewTokenProgress());
            newAnalysis.OpenCloseExperiments();

            // Both the analysis and its algorithm start with no unsaved changes; UpdateRequired
            // asks the caller to run Update before showing results.
            newAnalysis.HasUnsavedChanges = newAnalysis.mTrackingAlgorithm.HasChanges = false;
            newAnalysis.UpdateRequired = true;

            return newAnalysis;
        }

        // Perform segmentations for a list of frames
        public void DoSegmentations(TrackingAlgorithm tracking, CancellationToken cancel, IProgress<int> progress)
        {
            // Fetches a segmentation for every frame from the store with that frame's own settings
            // and stores it in the frame's data. Frames that get no result are collected and
            // removed after the loop, because tracking.Frames is the list being enumerated and a
            // List cannot be changed during foreach.
            List<ModelFrame> frames = tracking.Frames;
            List<ModelFrame> framesToRemove = new List<ModelFrame>();

            ProgressGenerator progressGen = new ProgressGenerator(progress);
            // Progress is split into one tick per frame across 0–100; for 4 frames each tick
            // advances 25.
            progressGen.PrepareTicks(frames.Count, 100);

            foreach (ModelFrame frame in frames)
            {
                cancel.ThrowIfCancellationRequested();
                SegmentationResult result = mSegmentationStore.GetSegmentation(frame, frame.SegmentationSettings);
                if (result != null) tracking.FramesData[frame].Segmentation = result;
                else framesToRemove.Add(frame);
                progressGen.Tick();
            }

            // Listeners are notified only when the algorithm reports a frame was actually removed.
            if (tracking.RemoveFrames(framesToRemove)) NotifySourceFramesListChanged(true);
        }

        #endregion


        #region private helpers
        protected override void OnFramesDeleted(List<Guid> guids)
        {
            // Matches deleted GUIDs against the algorithm's frames and removes them through
            // RemoveFrames, so a retrack is flagged. ToList takes a snapshot first, so FramesData
            // is not enumerated while it is being changed.
            RemoveFrames(mTrackingAlgorithm.FramesData.Keys.Where(f => guids.Contains(f.GUID)).ToList());
        }

        private void HandleTrackingHasChangesChanged(bool changed)
        {
            // Ignores the event argument and reads HasChanges from whichever algorithm is current.
            HasUnsavedChanges = mTrackingAlgorithm.HasChanges;
        }

        private void NotifyTrackedCellListChanged()
        {
            // Hands the invocation to the base class's Callback; the subscriber check happens
            // inside the delegate, when it actually runs.
            Callback(() =>
            {
                if (TrackedCellListChanged != null)
                {
                    TrackedCellListChanged();
                }
            });
        }
        #endregion
    }
}

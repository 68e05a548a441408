/*
 * Stores an experiment and hands out reference-counted handles to its database. Open and Close
 * count handles under one lock: the first Open opens the database and the last Close closes it.
 * Save writes the setup, the captured positions and the frame list as XML. Load reads them back
 * and then LoadFrames resolves the listed frame GUIDs against the database. During a capture,
 * AddFrame extends the frame list and the experiment data and announces the frame. DeleteStorage,
 * CopyStorageTo and SaveCaptureLog work on the same frame list and experiment folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using RENRIVAN.Common;
using RENRIVAN.Common.Log;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageDatabase;
using Cad = RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// Keeps an experiment in its database: the setup and frame list as experiment.xml in the
    /// database's Experiments\&lt;GUID&gt; folder, the images as frames of the experiment's
    /// project (frame Take = experiment GUID). Users take a handle with Open and give it back with
    /// Close; the database stays open while any handle is held.
    /// </summary>
    public class ExperimentStorage
    {
        /// <summary>
        /// One Frame element of the file. It links a database frame GUID to its timepoint and to
        /// the ID of a captured position; LoadFrames uses these to rebuild the experiment's frames.
        /// </summary>
        public class FrameEntry
        {
            public Guid GUID { get; set; }
            public int TimeIndex { get; set; }
            public int PositionID { get; set; }
        }

        public const string FileName = "experiment.xml";
        public const string CaptureLogFileName = "capturelog.txt";
        /// <summary>
        /// Written into each file. ReadExperiment refuses a file with a higher revision and treats
        /// a missing one as this revision.
        /// </summary>
        private const int Revision = 1;

        private readonly Experiment mExperiment;
        /// <summary>
        /// Guards the handle list, the database handle, the handle counter and FrameList.
        /// </summary>
        private readonly object mLock = new object();
        private readonly List<int> mHandles = new List<int>();
        /// <summary>
        /// AddFrame pushes each frame here on the calling thread.
        /// </summary>
        private readonly Subject<ExperimentFrame> mNewFrames = new Subject<ExperimentFrame>();
        private ImageDB mDatabase;
        /// <summary>
        /// The one database handle shared by all storage handles; -1 while none is held.
        /// </summary>
        private int mDatabaseHandle = -1;
        /// <summary>
        /// Handles are numbered from 1 upward, so an issued handle is never -1.
        /// </summary>
        private int mLastHandle;

        public ImageDB Database { get { return mDatabase; } }

        public bool IsOpen { get { lock (mLock) { return mHandles.Count > 0; } } }

        public List<FrameEntry> FrameList { get; } = new List<FrameEntry>();

        /// <summary>
        /// Frames as they are added during a capture.
        /// </summary>
        public IObservable<ExperimentFrame> NewFrames { get { return mNewFrames; } }

        public string DirectoryPath
        {
            // Needs a database set by SetDatabase; with none, reading RootPath throws.
            get { return Path.Combine(mDatabase.RootPath, ImageDB.ExperimentsFolderName, mExperiment.GUID.ToString()); }
        }

        public string FilePath { get { return Path.Combine(DirectoryPath, FileName); } }

        public ExperimentStorage(Experiment experiment)
        {
            mExperiment = experiment;
        }

        /// <summary>
        /// The database can only be changed while no handle is open.
        /// </summary>
        public void SetDatabase(ImageDB database)
        {
            lock (mLock)
            {
                // Changing the database while a handle is held would leave the held database
                // handle belonging to a different database.
                if (mHandles.Count > 0)
                {
                    throw new InvalidOperationException("Storage is open");
                }
                mDatabase = database;
            }
        }

        /// <summary>
        /// Returns a handle, or -1 when there is no database or it cannot be brought online.
        /// </summary>
        public int Open()
        {
            lock (mLock)
            {
                if (mDatabase == null)
                {
                    return -1;
                }
                // Only the first handle opens the database; later handles share the database
                // handle already held.
                if (mHandles.Count == 0)
                {
                    mDatabaseHandle = mDatabase.Open(true);
                    // A failed or offline open is closed again at once, so a failure leaves no
                    // database handle held.
                    if (mDatabaseHandle < 0 || !mDatabase.IsOnline)
                    {
                        mDatabase.Close(mDatabaseHandle);
                        mDatabaseHandle = -1;
                        return -1;
                    }
                }
                // The number is recorded so that Close can recognise it later.
                int handle = ++mLastHandle;
                mHandles.Add(handle);
                return handle;
            }
        }

        /// <summary>
        /// An unknown handle, such as -1, is ignored.
        /// </summary>
        public void Close(int handle)
        {
            lock (mLock)
            {
                // Remove returns false for a handle that is unknown or already closed, so such a
                // call changes nothing. The database closes only when the last handle goes.
                if (mHandles.Remove(handle) && mHandles.Count == 0)
                {
                    mDatabase.Close(mDatabaseHandle);
                    mDatabaseHandle = -1;
                }
            }
        }

        #region Frames

        /// <summary>
        /// Adds a newly captured frame to the frame list and the experiment data and announces it
        /// on NewFrames.
        /// </summary>
        public ExperimentFrame AddFrame(ModelFrame frame, int timeIndex, FramePosition position)
        {
            // The database frame's GUID doubles as the storage ID that is written to the file.
            var experimentFrame = new ExperimentFrame(frame, frame.GUID, timeIndex, position);
            lock (mLock)
            {
                // FrameList holds what Save writes; Data.AllFrames holds the object used at run
                // time. Both change under the lock.
                FrameList.Add(new FrameEntry { GUID = frame.GUID, TimeIndex = timeIndex, PositionID = position.ID });
                mExperiment.Data.AllFrames.Add(experimentFrame);
            }
            // Raised after the lock is released, so handlers run without holding it.
            mNewFrames.OnNext(experimentFrame);
            return experimentFrame;
        }

        /// <summary>
        /// Rebuilds the experiment's frames from the frame list; entries whose frame or position is
        /// missing are left out. Needs the database online.
        /// </summary>
        public void LoadFrames()
        {
            // Cleared first, so with no online database or an empty list the experiment ends with
            // no frames.
            mExperiment.Data.AllFrames.Clear();
            if (mDatabase == null || !mDatabase.IsOnline || !FrameList.Any())
            {
                return;
            }
            // Frames the database no longer has come back as null and are dropped.
            var frames = ModelDatabaseLister.ListerForDatabase(mDatabase)
                .GetFrames(FrameList.Select(f => f.GUID), CancellationToken.None, null)
                .Where(f => f != null).ToDictionary(f => f.GUID);
            // Position IDs must be unique; a duplicate ID makes ToDictionary throw.
            var positions = mExperiment.Data.Positions.ToDictionary(p => p.ID);
            // Frames are added in frame-list order. An entry whose frame or position is missing is
            // skipped rather than throwing.
            foreach (var entry in FrameList)
            {
                if (frames.TryGetValue(entry.GUID, out ModelFrame frame) && positions.TryGetValue(entry.PositionID, out FramePosition position))
                {
                    mExperiment.Data.AllFrames.Add(new ExperimentFrame(frame, entry.GUID, entry.TimeIndex, position));
                }
            }
        }

        #endregion

        #region Load and save

        public void Save()
        {
            // The folder may not exist yet, for example on the first save of a capture.
            Directory.CreateDirectory(DirectoryPath);
            string tempPath = FilePath + ".tmp";
            // The writer is disposed before the move, so the temporary file is complete and closed
            // when it replaces the old one.
            using (var writer = XmlWriter.Create(tempPath, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartDocument();
                WriteExperiment(writer);
                writer.WriteEndDocument();
            }
            // Written beside the old file first, so a failed save leaves the old file intact.
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
            // File.Move throws if the destination exists, which is why the old file is deleted
            // first.
            File.Move(tempPath, FilePath);
        }

        /// <summary>
        /// Reads the setup and frame list into the experiment; the frames are looked up when the
        /// database is online.
        /// </summary>
        public void Load()
        {
            var document = new XmlDocument();
            using (var reader = XmlReader.Create(FilePath))
            {
                document.Load(reader);
            }
            // The root element must be Experiment; any other document throws InvalidDataException
            // before the experiment is changed.
            ReadExperiment(document.SelectSingleNode("Experiment") ?? throw new InvalidDataException("Not an experiment file"));
            // Comes after ReadExperiment, because it needs the frame list and the positions that
            // were just read.
            LoadFrames();
        }

        private void WriteExperiment(XmlWriter writer)
        {
            var e = mExperiment;
            writer.WriteStartElement("Experiment");
            writer.WriteAttribute("GUID", e.GUID);
            writer.WriteAttribute("Revision", Revision);
            writer.WriteAttribute("Title", e.Title);
            writer.WriteAttribute("Description", e.Description);
            writer.WriteAttribute("CellType", e.CellType);
            // Dates are written with the "o" format, the same format ReadExperiment passes when
            // reading them.
            writer.WriteAttribute("Date", e.Date, "o");
            writer.WriteAttribute("AssayType", e.AssayType);
            writer.WriteAttribute("HardwareInfo", e.HardwareInfo);
            writer.WriteAttribute("SoftwareInfo", e.SoftwareInfo);
            writer.WriteAttribute("Vessel", e.VesselGUID);

            var cs = e.CaptureSummary;
            writer.WriteStartElement("CaptureSummary");
            writer.WriteAttribute("LastCaptureStatus", cs.LastCaptureStatus);
            // Written as a double and cast back to uint when read.
            writer.WriteAttribute("StorageSizeKb", (double)cs.StorageSizeKb);
            writer.WriteAttribute("FirstFrameCapturedAt", cs.FirstFrameCapturedAt, "o");
            writer.WriteAttribute("LastFrameCapturedAt", cs.LastFrameCapturedAt, "o");
            writer.WriteAttribute("NumberOfCapturedBatches", cs.NumberOfCapturedBatches);
            writer.WriteEndElement();

            // Only a pattern take setup is written. A file without the element loads with
            // TakeSetup set to null.
            if (e.TakeSetup is PatternTakeSetup ts)
            {
                writer.WriteStartElement("PatternTakeSetup");
                writer.WriteAttribute("Duration", ts.Duration);
                writer.WriteAttribute("Interval", ts.Interval);
                writer.WriteAttribute("InstantCapture", ts.InstantCapture);
                writer.WriteAttribute("FlsAFrequency", ts.FlsAFrequency);
                writer.WriteAttribute("FlsBFrequency", ts.FlsBFrequency);
                writer.WriteAttribute("FlsAutoFocus", ts.FlsAutoFocus);
                writer.WriteAttribute("HolographicCapture", ts.HolographicCapture);
                writer.WriteAttribute("NumCapturePositionsPerWell", ts.NumCapturePositionsPerWell);
                // The planned pattern is nested in the take setup. The Positions element below
                // holds the experiment's captured positions in the same form.
                ts.Pattern.ForEach(p => WritePosition(writer, p));
                writer.WriteEndElement();
            }

            writer.WriteStartElement("Positions");
            e.Data.Positions.ForEach(p => WritePosition(writer, p));
            writer.WriteEndElement();

            if (e.ConditionsAndDoses != null)
            {
                writer.WriteStartElement("ConditionsAndDoses");
                foreach (var control in e.ConditionsAndDoses.Controls)
                {
                    writer.WriteStartElement("Control");
                    writer.WriteAttribute("Name", control.Name);
                    WriteWells(writer, control);
                    writer.WriteEndElement();
                }
                foreach (var condition in e.ConditionsAndDoses.Conditions)
                {
                    writer.WriteStartElement("Condition");
                    writer.WriteAttribute("Title", condition.Title);
                    // A null unit is left out rather than written.
                    if (condition.Unit != null)
                    {
                        writer.WriteAttribute("Unit", condition.Unit);
                    }
                    writer.WriteAttribute("Hue", condition.Hue);
                    // The control is stored as its index in Controls, -1 for a null control or one
                    // not in the list. On reading, an index out of range gives a null control.
                    writer.WriteAttribute("Control", e.ConditionsAndDoses.Controls.IndexOf(condition.Control));
                    foreach (var dose in condition.Doses)
                    {
                        writer.WriteStartElement("Dose");
                        writer.WriteAttribute("Value", dose.DoseValue);
                        WriteWells(writer, dose);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            if (e.TreatmentList != null)
            {
                writer.WriteStartElement("Treatments");
                foreach (var treatment in e.TreatmentList.Treatments)
                {
                    writer.WriteStartElement("Treatment");
                    writer.WriteAttribute("Title", treatment.Title);
                    WriteWells(writer, treatment);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            writer.WriteStartElement("Frames");
            // The frame list is written under the lock, so a concurrent AddFrame cannot change the
            // list while it is enumerated.
            lock (mLock)
            {
                foreach (var frame in FrameList)
                {
                    writer.WriteStartElement("Frame");
                    writer.WriteAttribute("GUID", frame.GUID);
                    writer.WriteAttribute("TimeIndex", frame.TimeIndex);
                    writer.WriteAttribute("Position", frame.PositionID);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        private void ReadExperiment(XmlNode node)
        {
            var e = mExperiment;
            // For example, a file with Revision 2 throws NotSupportedException, while one without
            // the attribute is read as revision 1.
            if ((node.GetAttributeInt("Revision") ?? Revision) > Revision)
            {
                throw new NotSupportedException("Unknown experiment revision");
            }
            e.Title = node.GetAttributeString("Title") ?? string.Empty;
            e.Description = node.GetAttributeString("Description") ?? string.Empty;
            e.CellType = node.GetAttributeString("CellType") ?? string.Empty;
            e.Date = node.GetAttributeDateTimeOrDefault("Date", "o");
            e.AssayType = node.GetAttributeEnum<Assay.AssayType>("AssayType") ?? Assay.AssayType.Unknown;
            e.HardwareInfo = node.GetAttributeString("HardwareInfo") ?? string.Empty;
            e.SoftwareInfo = node.GetAttributeString("SoftwareInfo") ?? string.Empty;
            e.VesselGUID = node.GetAttributeGuidOrDefault("Vessel");

            // A fresh summary is built, so a missing CaptureSummary element leaves the status at
            // NotStarted and the counts and dates at their defaults.
            var cs = new Experiment.CaptureStats();
            var csNode = node.SelectSingleNode("CaptureSummary");
            if (csNode != null)
            {
                cs.LastCaptureStatus = csNode.GetAttributeEnumOrDefault<Experiment.CaptureStatuses>("LastCaptureStatus");
                cs.StorageSizeKb = (uint)csNode.GetAttributeDoubleOrDefault("StorageSizeKb");
                cs.FirstFrameCapturedAt = csNode.GetAttributeDateTimeOrDefault("FirstFrameCapturedAt", "o");
                cs.LastFrameCapturedAt = csNode.GetAttributeDateTimeOrDefault("LastFrameCapturedAt", "o");
                cs.NumberOfCapturedBatches = csNode.GetAttributeIntOrDefault("NumberOfCapturedBatches");
            }
            e.CaptureSummary = cs;

            var tsNode = node.SelectSingleNode("PatternTakeSetup");
            if (tsNode != null)
            {
                var ts = new PatternTakeSetup
                {
                    Duration = tsNode.GetAttributeTimeSpanOrDefault("Duration"),
                    Interval = tsNode.GetAttributeTimeSpanOrDefault("Interval"),
                    InstantCapture = tsNode.GetAttributeBoolOrDefault("InstantCapture"),
                    FlsAFrequency = tsNode.GetAttributeIntOrDefault("FlsAFrequency"),
                    FlsBFrequency = tsNode.GetAttributeIntOrDefault("FlsBFrequency"),
                    FlsAutoFocus = tsNode.GetAttributeBoolOrDefault("FlsAutoFocus"),
                    HolographicCapture = tsNode.GetAttributeBool("HolographicCapture") ?? true,
                    NumCapturePositionsPerWell = tsNode.GetAttributeIntOrDefault("NumCapturePositionsPerWell"),
                };
                ts.Pattern.AddRange(ReadPositions(tsNode));
                e.TakeSetup = ts;
            }
            else
            {
                e.TakeSetup = null;
            }

            // Positions are fixed once captured, so those already known keep their instances;
            // frames of a running capture then still refer to the listed positions.
            var known = e.Data.Positions.ToDictionary(p => p.ID);
            e.Data.Positions.Clear();
            var positionsNode = node.SelectSingleNode("Positions");
            if (positionsNode != null)
            {
                foreach (var read in ReadPositions(positionsNode))
                {
                    var position = known.TryGetValue(read.ID, out FramePosition existing) ? existing : read;
                    // Both reused and newly read positions get this experiment assigned.
                    position.Experiment = e;
                    e.Data.Positions.Add(position);
                }
            }

            var cadNode = node.SelectSingleNode("ConditionsAndDoses");
            if (cadNode != null)
            {
                var cad = new Cad.ConditionsAndDoses();
                foreach (XmlNode controlNode in cadNode.SelectNodes("Control"))
                {
                    var control = new Cad.Control { Name = controlNode.GetAttributeString("Name") };
                    ReadWells(controlNode, control);
                    cad.Controls.Add(control);
                }
                foreach (XmlNode conditionNode in cadNode.SelectNodes("Condition"))
                {
                    // A missing index becomes -1, which gives a null control; Validate on the
                    // conditions would then throw.
                    int controlIndex = conditionNode.GetAttributeInt("Control") ?? -1;
                    var condition = new Cad.Condition
                    {
                        Title = conditionNode.GetAttributeString("Title"),
                        Unit = conditionNode.GetAttributeString("Unit"),
                        Hue = conditionNode.GetAttributeDoubleOrDefault("Hue"),
                        Control = controlIndex >= 0 && controlIndex < cad.Controls.Count ? cad.Controls[controlIndex] : null
                    };
                    foreach (XmlNode doseNode in conditionNode.SelectNodes("Dose"))
                    {
                        var dose = new Cad.Dose { DoseValue = doseNode.GetAttributeDoubleOrDefault("Value") };
                        ReadWells(doseNode, dose);
                        // AddDose also sets the dose's Condition, which the dose's colour depends
                        // on.
                        condition.AddDose(dose);
                    }
                    cad.Conditions.Add(condition);
                }
                // The property setter calls AttachTo, which links the controls and doses to this
                // experiment.
                e.ConditionsAndDoses = cad;
            }
            else
            {
                e.ConditionsAndDoses = null;
            }

            var treatmentsNode = node.SelectSingleNode("Treatments");
            if (treatmentsNode != null)
            {
                // Only titles and wells are read; treatment hues are neither written nor read
                // here.
                var treatments = new TreatmentList(e);
                foreach (XmlNode treatmentNode in treatmentsNode.SelectNodes("Treatment"))
                {
                    var treatment = new Treatment { Title = treatmentNode.GetAttributeString("Title") };
                    ReadWells(treatmentNode, treatment);
                    treatments.AddTreatment(treatment);
                }
                e.TreatmentList = treatments;
            }
            else
            {
                e.TreatmentList = null;
            }

            lock (mLock)
            {
                // The whole list is replaced under the lock. Missing attributes become default
                // GUIDs, indices and IDs; LoadFrames then drops entries that do not resolve.
                FrameList.Clear();
                var framesNode = node.SelectSingleNode("Frames");
                if (framesNode != null)
                {
                    foreach (XmlNode frameNode in framesNode.SelectNodes("Frame"))
                    {
                        FrameList.Add(new FrameEntry
                        {
                            GUID = frameNode.GetAttributeGuidOrDefault("GUID"),
                            TimeIndex = frameNode.GetAttributeIntOrDefault("TimeIndex"),
                            PositionID = frameNode.GetAttributeIntOrDefault("Position")
                        });
                    }
                }
            }
        }

        private static void WritePosition(XmlWriter writer, FramePosition position)
        {
            writer.WriteStartElement("Position");
            writer.WriteAttribute("ID", position.ID);
            writer.WriteAttribute("Well", position.WellID);
            writer.WriteAttribute("NumberInWell", position.NumberInWell);
            writer.WriteAttribute("X", position.OffsetX);
            writer.WriteAttribute("Y", position.OffsetY);
            writer.WriteAttribute("Z", position.OffsetZ);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Evaluated lazily; each Position element gives one new FramePosition, with defaults for
        /// missing attributes.
        /// </summary>
        private static IEnumerable<FramePosition> ReadPositions(XmlNode node)
        {
            foreach (XmlNode p in node.SelectNodes("Position"))
            {
                yield return new FramePosition(p.GetAttributeIntOrDefault("ID"), p.GetAttributeIntOrDefault("Well"), p.GetAttributeIntOrDefault("NumberInWell"),
                    p.GetAttributeDoubleOrDefault("X"), p.GetAttributeDoubleOrDefault("Y"), p.GetAttributeDoubleOrDefault("Z"));
            }
        }

        private static void WriteWells(XmlWriter writer, Cad.WellListBase wells)
        {
            writer.WriteAttribute("Hue", wells.Hue);
            // Written as comma-separated invariant-culture integers. For example, wells 3, 7 and
            // 12 give "3,7,12", and an empty list gives "".
            writer.WriteAttribute("Wells", string.Join(",", wells.WellIDs.Select(id => id.ToString(CultureInfo.InvariantCulture))));
        }

        private static void ReadWells(XmlNode node, Cad.WellListBase wells)
        {
            wells.Hue = node.GetAttributeDoubleOrDefault("Hue");
            string ids = node.GetAttributeString("Wells") ?? string.Empty;
            // Empty entries are dropped, so "" gives no wells. A non-integer entry makes int.Parse
            // throw. IDs are appended to the well list, which is freshly created on every read
            // path here.
            wells.WellIDs.AddRange(ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture)));
        }

        #endregion

        #region Capture log, delete and copy

        /// <summary>
        /// Appends what the log holds now to the capture log file; reading stops once no line
        /// arrives for half a second.
        /// </summary>
        public void SaveCaptureLog(ILogReader log)
        {
            Directory.CreateDirectory(DirectoryPath);
            // The log file is appended to, so repeated saves accumulate in one file.
            using (var writer = File.AppendText(Path.Combine(DirectoryPath, CaptureLogFileName)))
            {
                while (true)
                {
                    string line;
                    // A new half-second timeout for each line, so lines arriving every 100 ms keep
                    // the loop going until the log falls quiet.
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
                    {
                        try
                        {
                            // Blocks the calling thread until a line arrives or the timeout
                            // cancels.
                            line = log.WaitAndReadLineAsync(timeout.Token).GetAwaiter().GetResult();
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                    // A null line from the reader also ends the copy.
                    if (line == null)
                    {
                        break;
                    }
                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Deletes the experiment's frames from the database and its folder. Needs the storage
        /// open.
        /// </summary>
        public void DeleteStorage(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var pg = new ProgressGenerator(progress);
            var lister = ModelDatabaseLister.ListerForDatabase(mDatabase);
            List<FrameEntry> frames;
            lock (mLock)
            {
                // A snapshot under the lock, so the slow database deletions run without holding
                // it.
                frames = FrameList.ToList();
            }
            // With no frames, one tick is still prepared, so the tick count is never zero.
            pg.PrepareTicks(Math.Max(frames.Count, 1), 90);
            foreach (var entry in frames)
            {
                cancel.ThrowIfCancellationRequested();
                var frame = lister.GetFrame(entry.GUID);
                // A frame that is already gone from the database is skipped rather than treated as
                // an error.
                if (frame != null)
                {
                    lister.DeleteFrame(frame);
                }
                pg.Tick();
            }
            lock (mLock)
            {
                FrameList.Clear();
            }
            mExperiment.Data.AllFrames.Clear();
            if (Directory.Exists(DirectoryPath))
            {
                // Deleted recursively, which also removes experiment.xml and the capture log.
                Directory.Delete(DirectoryPath, true);
            }
            pg.Report(100);
        }

        /// <summary>
        /// Copies the frames into a new project of the target's database and fills the target's
        /// frame list and positions. frameMapping maps the source frame GUIDs to the copies. Both
        /// storages must be open.
        /// </summary>
        public void CopyStorageTo(ExperimentStorage target, CancellationToken cancel, IProgress<ProgressToken> progress, out IDictionary<Guid, Guid> frameMapping)
        {
            var pg = new ProgressGenerator(progress);
            var mapping = new Dictionary<Guid, Guid>();
            // The caller gets the same dictionary that is filled below; it stays empty when no
            // listed frame is found.
            frameMapping = mapping;

            var sourceLister = ModelDatabaseLister.ListerForDatabase(mDatabase);
            var targetLister = ModelDatabaseLister.ListerForDatabase(target.mDatabase);
            List<FrameEntry> entries;
            lock (mLock)
            {
                entries = FrameList.ToList();
            }

            target.mExperiment.Data.Positions.Clear();
            foreach (var p in mExperiment.Data.Positions)
            {
                // The target gets its own position objects with the same IDs, so copied frame
                // entries can keep their position IDs.
                target.mExperiment.Data.Positions.Add(new FramePosition(p.ID, p.WellID, p.NumberInWell, p.OffsetX, p.OffsetY, p.OffsetZ) { Experiment = target.mExperiment });
            }

            var frames = entries.Select(f => sourceLister.GetFrame(f.GUID)).ToList();
            // Frames missing from the source database are left out of the copy.
            var frameIDs = frames.Where(f => f != null).Select(f => f.ID).ToList();
            if (frameIDs.Any())
            {
                // All copies go into one group named "Frames" in the target experiment's project,
                // which is created if needed.
                var group = ExperimentProject.GetGroup(target.mExperiment, targetLister, "Frames");
                var framesToGroups = frameIDs.ToDictionary(id => id, id => group.ID);
                // The same database copies its content; a different database imports from the
                // source.
                var operation = target.mDatabase == mDatabase
                    ? mDatabase.CreateCopyContentOperation(null, null, frameIDs, null, framesToGroups)
                    : target.mDatabase.CreateImportOperation(mDatabase, null, null, frameIDs, null, framesToGroups, false);
                operation.Perform(cancel, pg.ObserveTo(95).NewTokenProgress());
                targetLister.NotifyAdded(null, null, operation.NewFrames);

                int i = 0;
                foreach (var frame in frames.Where(f => f != null))
                {
                    // Pairs the found source frames with the new frames by index, so the mapping
                    // holds as long as NewFrames follows the order of frameIDs.
                    mapping[frame.GUID] = operation.NewFrames[i++].FrameGuid;
                }
            }

            lock (target.mLock)
            {
                target.FrameList.Clear();
                // Entries whose frame was not copied get no mapping and are left out of the
                // target's frame list.
                foreach (var entry in entries.Where(e => mapping.ContainsKey(e.GUID)))
                {
                    target.FrameList.Add(new FrameEntry { GUID = mapping[entry.GUID], TimeIndex = entry.TimeIndex, PositionID = entry.PositionID });
                }
            }
            // Rebuilds the target's frames from the new list; this needs the target database
            // online.
            target.LoadFrames();
            pg.Report(100);
        }

        #endregion
    }
}

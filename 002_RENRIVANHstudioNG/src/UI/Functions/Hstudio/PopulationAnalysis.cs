/*
 * Builds a cell-population analysis over the frames of an image database. Update gathers cells
 * from the segmentation of each included frame and drops edge cells when the filter is on. It then
 * lets each enabled label populate its regions and maps each filtered cell to a display color.
 * Label and frame changes only set UpdateRequired and HasUnsavedChanges, so Update must run again
 * to refresh cells and colors. Frames, the filter flag and labels that are not copies are written
 * to an XML file and read back from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Xml;

using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	public class PopulationAnalysis : DataAnalysis
	{
		#region Events

		public event Action LabelsListChanged;

		#endregion

		public IEnumerable<Label> Labels { get { return mLabels; } }
		/// <summary>
		/// Filters and copies on each access; DoLabels reads it again inside its loop for the
		/// count, so every call re-scans mLabels.
		/// </summary>
		public List<Label> EnabledLabels { get { return mLabels.Where(l => l.Enabled).ToList(); } }
		public List<ModelCell> FilteredCells { get { return mFilteredCells; } }
		public Dictionary<ModelCell, System.Windows.Media.Color> CellColors { get { return mCellColors; } }

		/// <summary>
		/// Every cell from the segmentations of included frames, rebuilt by DoAllCells;
		/// mFilteredCells starts as a copy of it.
		/// </summary>
		private List<ModelCell> mAllCells = new List<ModelCell>();
		private List<ModelCell> mFilteredCells = new List<ModelCell>();
		/// <summary>
		/// Replaced by a new dictionary on each Update, so a reference a caller got earlier from
		/// CellColors keeps the old colors; FilteredCells behaves the same way.
		/// </summary>
		private Dictionary<ModelCell, System.Windows.Media.Color> mCellColors = new Dictionary<ModelCell, System.Windows.Media.Color>();
		private List<Label> mLabels = new List<Label>();

		/// <summary>
		/// Defaults to on; LoadFromXML writes this field directly, so loading neither marks the
		/// analysis unsaved nor needing update.
		/// </summary>
		private bool mFilterEdgeCellsEnabled = true;
		public bool FilterEdgeCellsEnabled
		{
			get { return mFilterEdgeCellsEnabled; }
			// Only a real change marks the analysis dirty and stale; setting the same value does
			// nothing.
			set
			{
				if (mFilterEdgeCellsEnabled != value)
				{
					mFilterEdgeCellsEnabled = value;
					HasUnsavedChanges = true;
					UpdateRequired = true;
				}
			}
		}

		public Color DefaultFrameColor { get; set; }
		/// <summary>
		/// Concatenation of the region entries reported by each enabled label during DoLabels;
		/// cleared at the start of every label pass.
		/// </summary>
		List<CellInFrameRegion> mCellInFrameRegionList = new List<CellInFrameRegion>();
		public List<CellInFrameRegion> CellInFrameRegionList
		{
			get { return mCellInFrameRegionList; }
		}

		/// <summary>
		/// New frames take DefaultFrameColor in OnFramesAdded, so they start blue unless a caller
		/// changes it.
		/// </summary>
		public PopulationAnalysis(ImageDB database, SegmentationStore segmentationStore, SynchronizationContext context)
			: base(database, segmentationStore, context)
		{
			DefaultFrameColor = Colors.Blue;
		}

		#region Methods

		public override void Dispose()
		{
			base.Dispose();
		}

		/// <summary>
		/// Runs four passes in a fixed order, because each reads the previous pass's output: cells,
		/// filter, labels, colors. Cancellation is checked between passes and throws
		/// OperationCanceledException. The finally reports 100 even when a pass throws.
		/// </summary>
		public void Update(CancellationToken cancel, IProgress<ProgressToken> progress)
		{
			var generator = new ProgressGenerator(progress);
			try
			{
				cancel.ThrowIfCancellationRequested();

				generator.Report("Analyzing images");
				// Hands the cell pass its own integer progress tied to the 80 mark, ahead of the
				// fixed 85, 90 and 95 reports.
				DoAllCells(cancel, generator.ObserveTo(80).NewIntProgress());

				cancel.ThrowIfCancellationRequested();

				generator.Report(85, "Updating filters");
				DoFilter();

				cancel.ThrowIfCancellationRequested();

				generator.Report(90, "Updating labels");
				DoLabels();

				cancel.ThrowIfCancellationRequested();

				generator.Report(95, "Updating colors");
				DoColor();

				// Reached only when every pass finishes; a cancel or exception leaves
				// UpdateRequired set, so the next caller reruns.
				UpdateRequired = false;
			}
			catch
			{
				throw;
			}
			finally
			{
				generator.Report(100);
			}
		}

		/// <summary>
		/// Adding a label that is already present does nothing. Only labels that are not copies
		/// (CopyOf null) mark the analysis unsaved, matching SaveToXML, which writes only those.
		/// </summary>
		public void AddLabel(Label label)
		{
			if (!mLabels.Contains(label))
			{
				label.PropertyChanged += HandleLabelPropertyChanged;
				label.BelongingTo = this;

				mLabels.Add(label);

				if (label.CopyOf == null)
				{
					HasUnsavedChanges = true;
				}
				this.NotifyLabelsListChanged();
				UpdateRequired = true;
			}
		}
		/// <summary>
		/// Proceeds only if at least one label is new, and skips present ones without subscribing
		/// again. The unsaved check looks at every label passed, so an original already in the list
		/// still marks the analysis dirty when a new copy arrives with it.
		/// </summary>
		public void AddLabels(IEnumerable<Label> labels)
		{
			if (labels.Any(l => !mLabels.Contains(l)))
			{
				foreach (var label in labels)
				{
					if (mLabels.Contains(label)) continue;
					label.PropertyChanged += HandleLabelPropertyChanged;
					label.BelongingTo = this;
					mLabels.Add(label);
				}
				if (labels.Any(l => l.CopyOf == null))
				{
					HasUnsavedChanges = true;
				}
				this.NotifyLabelsListChanged();
				UpdateRequired = true;
			}
		}

		/// <summary>
		/// Unsubscribes only when the label was actually in the list; BelongingTo is left as it
		/// was.
		/// </summary>
		public void RemoveLabel(Label label)
		{
			if (mLabels.Remove(label))
			{
				label.PropertyChanged -= HandleLabelPropertyChanged;
				if (label.CopyOf == null)
				{
					HasUnsavedChanges = true;
				}
				this.NotifyLabelsListChanged();
				UpdateRequired = true;
			}
		}

		/// <summary>
		/// If any given label is present, every given label is unsubscribed and removed, including
		/// ones not in the list, for which Remove just returns false.
		/// </summary>
		public void RemoveLabels(IEnumerable<Label> labels)
		{
			if (labels.Any(l => mLabels.Contains(l)))
			{
				labels.ForEach(l => l.PropertyChanged -= HandleLabelPropertyChanged);
				labels.ForEach(l => mLabels.Remove(l));
				if (labels.Any(l => l.CopyOf == null))
				{
					HasUnsavedChanges = true;
				}
				this.NotifyLabelsListChanged();
				UpdateRequired = true;
			}
		}

		public void RemoveAllLabels()
		{
			if (mLabels.Any())
			{
				// Computed before Clear, since afterwards there is nothing left to inspect.
				bool hasOriginalLabels = mLabels.Any(l => l.CopyOf == null);
				mLabels.ForEach(l => l.PropertyChanged -= HandleLabelPropertyChanged);
				mLabels.Clear();
				if (hasOriginalLabels)
				{
					HasUnsavedChanges = true;
				}
				this.NotifyLabelsListChanged();
				UpdateRequired = true;
			}
		}

		#endregion

		#region PopulationAnalysis methods

		/// <summary>
		/// The unsaved flag clears only after the write returns; if SaveToXML throws, the analysis
		/// stays dirty.
		/// </summary>
		public override void Save(string filePath)
		{
			SaveToXML(filePath);
			HasUnsavedChanges = false;
		}

		/// <summary>
		/// Passes the current frames to OnFramesRemoved before clearing them. It then reloads
		/// frames, the filter flag and labels from the file and marks the result clean but stale,
		/// because cells and colors are not rebuilt here.
		/// </summary>
		public override void Revert(string filePath, CancellationToken cancel, IProgress<ProgressToken> progress)
		{
			OnFramesRemoved(mFrames);
			mFrames.Clear();
			mLabels.Clear();

			LoadFromXML(filePath);
			HasUnsavedChanges = false;
			
			this.NotifySourceFramesListChanged(false);
			this.NotifyLabelsListChanged();
			UpdateRequired = true;
		}

		/// <summary>
		/// Reads the file twice. The first read takes only the root's database reference, opens
		/// that database, checks it is online and constructs the analysis. LoadFromXML then parses
		/// the whole file into the new instance. A missing PopulationAnalysis root throws
		/// NotSupportedException, and an unresolvable or offline database throws Exception. The
		/// result is clean but has no cells until Update runs.
		/// </summary>
		public static PopulationAnalysis LoadFromFile(string filePath, SegmentationStore segmentationStore, SynchronizationContext context, CancellationToken cancel, IProgress<ProgressToken> progress)
		{
			PopulationAnalysis pop = null;
			var generator = new ProgressGenerator(progress);
			using (var reader = new XmlTextReader(filePath))
			{
				// With a null XmlResolver the reader does not fetch external entities or DTDs that
				// the file refers to.
				reader.XmlResolver = null;
				var doc = new XmlDocument();
				doc.Load(reader);
				var node = doc.SelectSingleNode("PopulationAnalysis");
				if (node == null)
				{
					throw new NotSupportedException();
				}
				var database = GetDatabaseFromXmlNodeAttribute(node);
				if (database == null)
				{
					throw new Exception("Cannot locate the database");
				}
				// The handle returned by Open is passed back to Close, on the failure path as well
				// as after construction.
				int databaseHandle = database.Open(true);
				if (!database.IsOnline)
				{
					database.Close(databaseHandle);
					throw new Exception("The database could not be opened");
				}

				pop = new PopulationAnalysis(database, segmentationStore, context);

				database.Close(databaseHandle);
				reader.Close();
			}

			pop.LoadFromXML(filePath);

			cancel.ThrowIfCancellationRequested();

			generator.ObserveTo(10);

			pop.OpenCloseExperiments();

			generator.ObserveTo(10);

			pop.HasUnsavedChanges = false;
			pop.UpdateRequired = true;

			return pop;
		}

		#endregion

		#region PopulationAnalysis overrides

		/// <summary>
		/// The base implementation is not called; each newly added frame simply starts with
		/// DefaultFrameColor.
		/// </summary>
		protected override void OnFramesAdded(IEnumerable<DataAnalysisFrame> frames)
		{
			foreach (var frame in frames)
			{
				frame.Color = DefaultFrameColor;
			}
		}

		/// <summary>
		/// Inclusion and color are written by SaveToXML, so they mark the analysis unsaved;
		/// segmentation is not saved here, so it only makes the cells stale.
		/// </summary>
		protected override void OnFramePropertyChanged(DataAnalysisFrame frame, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Included")
			{
				HasUnsavedChanges = true;
				UpdateRequired = true;
			}
			else if (e.PropertyName == "Color")
			{
				HasUnsavedChanges = true;
				UpdateRequired = true;
			}
			else if (e.PropertyName == "Segmentation")
			{
				UpdateRequired = true;
			}
		}

		#endregion

		#region Helper methods

		/// <summary>
		/// Looks up each included frame's stored segmentation using that frame's own settings. A
		/// frame with no result adds no cells but still ticks progress.
		/// </summary>
		private void DoAllCells(CancellationToken cancel, IProgress<int> progress)
		{
			var generator = new ProgressGenerator(progress);

			mAllCells = new List<ModelCell>();
			generator.PrepareTicks(IncludedModelFrames.Count(), 100);
			foreach (var modelFrame in IncludedModelFrames)
			{
				cancel.ThrowIfCancellationRequested();

				var segmentationResult = mSegmentationStore.GetSegmentation(modelFrame, modelFrame.SegmentationSettings);
				if (segmentationResult != null)
				{
					mAllCells.AddRange(segmentationResult.Cells);
				}

				generator.Tick(1);
			}
		}
		/// <summary>
		/// Copies mAllCells so that removing edge cells never alters the unfiltered list; with
		/// filtering off, both lists hold the same cells.
		/// </summary>
		private void DoFilter()
		{
			mFilteredCells = mAllCells.ToList();
			if (FilterEdgeCellsEnabled)
			{
				mFilteredCells.RemoveAll(c => c.OnEdge);
			}
		}

		/// <summary>
		/// Each enabled label fills its PopulationInLabel from the filtered cells and returns its
		/// region entries through the out list, which are appended here. Each label also receives
		/// the enabled-label count, its RegionNr and its Name.
		/// </summary>
		private void DoLabels()
		{
			mCellInFrameRegionList.Clear();
			List<CellInFrameRegion> cellInFrameRegionList = new List<CellInFrameRegion>();
			foreach (var label in EnabledLabels)
			{
				label.Populate(mFilteredCells, out cellInFrameRegionList,EnabledLabels.Count, label.RegionNr, label.Name);
				mCellInFrameRegionList.AddRange(cellInFrameRegionList);

			}
		}

		/// <summary>
		/// Each cell first takes its frame's color. Enabled labels are then applied in list order,
		/// so a cell in two labels ends with the later label's color. Must run after DoLabels,
		/// which fills PopulationInLabel.
		/// </summary>
		private void DoColor()
		{
			mCellColors = new Dictionary<ModelCell, System.Windows.Media.Color>();
			foreach (var cell in mFilteredCells)
			{
				Color color = mFrames.FirstOrDefault(f => f.Frame == cell.Frame).Color;
				mCellColors[cell] = color;
			}
			foreach (var label in EnabledLabels)
			{
				foreach (var cell in label.PopulationInLabel)
				{
					mCellColors[cell] = label.Color;
				}
			}
		}

		/// <summary>
		/// Enabled and Color changes affect labeling and coloring, so they need an Update; Name
		/// only affects what is saved. The |= keeps an existing unsaved state, and copies never set
		/// it because they are not written out.
		/// </summary>
		private void HandleLabelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var label = sender as Label;
			if (e.PropertyName == "Enabled")
			{
				UpdateRequired = true;
				HasUnsavedChanges |= label.CopyOf == null;
			}
			else if (e.PropertyName == "Color")
			{
				UpdateRequired = true;
				HasUnsavedChanges |= label.CopyOf == null;
			}
			else if (e.PropertyName == "Name")
			{
				HasUnsavedChanges |= label.CopyOf == null;
			}
		}

		#region Load / Save

		/// <summary>
		/// Writes the root with the name and database GUID, then each frame's GUID, inclusion and
		/// color, the filter flag, and each label that is not a copy. This is the layout
		/// LoadFromXML and LoadFromFile read back. Colors use ColorConverter's string form so that
		/// ConvertFromString can restore them.
		/// </summary>
		private void SaveToXML(string file)
		{
			using (var writer = new XmlTextWriter(file, null))
			{
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();
				writer.WriteStartElement("PopulationAnalysis");
				writer.WriteAttributeString("Name", this.Name);
				writer.WriteAttributeString("Database", mDatabase.GUID.ToString());

				writer.WriteStartElement("Frames");
				foreach (var frame in mFrames)
				{
					writer.WriteStartElement("Frame");
					writer.WriteAttributeString("GUID", frame.Frame.GUID.ToString());
					writer.WriteAttributeString("Included", frame.Included.ToString());
					writer.WriteAttributeString("Color", new ColorConverter().ConvertToString(frame.Color));
					writer.WriteEndElement();
				}
				writer.WriteEndElement();

				writer.WriteStartElement("Filter");
				writer.WriteAttributeString("FilterEdgeCellsEnabled", FilterEdgeCellsEnabled.ToString());
				writer.WriteEndElement();

				writer.WriteStartElement("Labels");
				foreach (var label in mLabels.Where(l => l.CopyOf == null))
				{
					writer.WriteStartElement("Label");
					writer.WriteAttributeString("Name", label.Name);
					writer.WriteAttributeString("Color", new ColorConverter().ConvertToString(label.Color));
					writer.WriteAttributeString("Enabled", label.Enabled.ToString());
					// Labels other than FeatureRegionLabel are written as Unknown with no region,
					// and LoadFromXML skips such entries on load.
					writer.WriteAttributeString("Type", label is FeatureRegionLabel ? "FeatureRegion" : "Unknown");
					
					if (label is FeatureRegionLabel)
					{
						WriteFeatureRegionXml(writer, (label as FeatureRegionLabel).Region);
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();

				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Close();
			}
		}

		/// <summary>
		/// Adds frames and labels to the current instance without clearing, so Revert clears first.
		/// A frame whose GUID the lister cannot find is skipped and adds one shared warning; a
		/// missing or unparsable GUID is skipped without a warning. Labels are attached without
		/// NotifyLabelsListChanged or dirty marking, leaving both to the caller.
		/// </summary>
		private void LoadFromXML(string file)
		{
			LoadWarningMessages.Clear();
			bool hasUnknownFrames = false;

			using (var reader = new XmlTextReader(file))
			{
				reader.XmlResolver = null;
				var doc = new XmlDocument();
				doc.Load(reader);

				var analysisNode = doc.SelectSingleNode("PopulationAnalysis");
				if (analysisNode == null)
				{
					throw new Exception("Supported analysis not found");
				}

				if (analysisNode.Attributes.GetNamedItem("Name") != null)
				{
					this.Name = analysisNode.Attributes.GetNamedItem("Name").Value;
				}

				var frameNode = analysisNode.SelectSingleNode("Frames");
				if (frameNode != null)
				{
					var frameNodeList = frameNode.SelectNodes("Frame");
					if (frameNodeList != null && frameNodeList.Count > 0)
					{
						foreach (XmlNode node in frameNodeList)
						{
							ModelFrame frame = null;

							Guid frameGuid;
							if (node.Attributes.GetNamedItem("GUID") != null && Guid.TryParse(node.Attributes.GetNamedItem("GUID").Value, out frameGuid))
							{
								frame = mDatabaseLister.GetFrame(frameGuid);
								if (frame == null) hasUnknownFrames = true;
							}

							if (frame != null)
							{
								DataAnalysisFrame dataAnalysisFrame = AddFrameInternal(frame);
								if (dataAnalysisFrame != null)
								{
									// Defaults apply when an attribute is absent. An Included
									// value that is present but unparsable becomes false, because
									// bool.TryParse writes false on failure. An unparsable Color
									// throws from ConvertFromString.
									bool included = true;
									Color color = Colors.Blue;
									if (node.Attributes.GetNamedItem("Included") != null)
									{
										bool.TryParse(node.Attributes.GetNamedItem("Included").Value, out included);
									}

									if (node.Attributes.GetNamedItem("Color") != null)
									{
										color = (Color)ColorConverter.ConvertFromString(node.Attributes.GetNamedItem("Color").Value);
									}
									dataAnalysisFrame.Included = included;
									dataAnalysisFrame.Color = color;
								}
							}
						}
					}
				}

				var filterNode = analysisNode.SelectSingleNode("Filter");
				if (filterNode != null)
				{
					if (filterNode.Attributes.GetNamedItem("FilterEdgeCellsEnabled") != null)
					{
						bool.TryParse(filterNode.Attributes.GetNamedItem("FilterEdgeCellsEnabled").Value, out mFilterEdgeCellsEnabled);
					}
				}

				var labelNode = analysisNode.SelectSingleNode("Labels");
				if (labelNode != null)
				{
					var labelNodeList = labelNode.SelectNodes("Label");
					if (labelNodeList != null && labelNodeList.Count > 0)
					{
						foreach (XmlNode node in labelNodeList)
						{
							string labelName = "";
							var labelColor = Colors.Blue;
							bool labelEnabled = true;

							if (node.Attributes.GetNamedItem("Name") != null)
							{
								labelName = node.Attributes.GetNamedItem("Name").Value;
							}
							if (node.Attributes.GetNamedItem("Color") != null)
							{
								labelColor = (Color)ColorConverter.ConvertFromString(node.Attributes.GetNamedItem("Color").Value);
							}
							if (node.Attributes.GetNamedItem("Enabled") != null)
							{
								bool.TryParse(node.Attributes.GetNamedItem("Enabled").Value, out labelEnabled);
							}

							// A missing Type counts as FeatureRegion; any other value skips the
							// node.
							if (node.Attributes.GetNamedItem("Type") != null && node.Attributes.GetNamedItem("Type").Value != "FeatureRegion")
							{
								continue;
							}

							var region = ParseFeatureRegionXml(node);
							// A label whose region fails to parse is dropped without a warning.
							if (region != null)
							{
								Label label = new FeatureRegionLabel(region)
								{
									BelongingTo = this,
									Name = labelName,
									Color = labelColor,
									Enabled = labelEnabled
								};

								label.PropertyChanged += HandleLabelPropertyChanged;
								mLabels.Add(label);
							}
						}
					}
				}

				reader.Close();
			}

			if (hasUnknownFrames)
			{
				LoadWarningMessages.Add("One or more frames could not be loaded.");
			}
		}

		/// <summary>
		/// Emits a FeatureRegion element holding both feature names and one Point per polygon
		/// vertex, the shape ParseFeatureRegionXml expects.
		/// </summary>
		private void WriteFeatureRegionXml(XmlTextWriter writer, FeatureRegion region)
		{
			writer.WriteStartElement("FeatureRegion");
			writer.WriteAttributeString("XFeature", region.XFeature.ToString());
			writer.WriteAttributeString("YFeature", region.YFeature.ToString());

			foreach (var point in region.Points)
			{
				writer.WriteStartElement("Point");
				writer.WriteAttributeString("X", point.X.ToString());
				writer.WriteAttributeString("Y", point.Y.ToString());
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Returns null unless both feature names parse as CellFeature and more than two points
		/// survive. A point with a missing or unparsable coordinate is dropped on its own, so four
		/// points with one bad X yield a three-point region.
		/// </summary>
		private FeatureRegion ParseFeatureRegionXml(XmlNode outerNode)
		{
			var regionNode = outerNode.SelectSingleNode("FeatureRegion");
			if (regionNode != null)
			{
				CellFeature xFeature = CellFeature.AREAPXL;
				CellFeature yFeature = CellFeature.AREAPXL;
				var points = new List<System.Windows.Point>();

				if (regionNode.Attributes.GetNamedItem("XFeature") != null
					&& Enum.TryParse(regionNode.Attributes.GetNamedItem("XFeature").Value, out xFeature)
					&& regionNode.Attributes.GetNamedItem("YFeature") != null
					&& Enum.TryParse(regionNode.Attributes.GetNamedItem("YFeature").Value, out yFeature))
				{
					var polyNode = regionNode.SelectNodes("Point");
					if (polyNode != null && polyNode.Count > 0)
					{
						foreach (XmlNode node in polyNode)
						{
							double x, y;
							if (node.Attributes.GetNamedItem("X") != null
								&& ValueParser.parse(node.Attributes.GetNamedItem("X").Value, out x)
								&& node.Attributes.GetNamedItem("Y") != null
								&& ValueParser.parse(node.Attributes.GetNamedItem("Y").Value, out y))
							{
								points.Add(new System.Windows.Point(x, y));
							}
						}
					}

					if (points.Count > 2)
					{
						var region = new FeatureRegion()
						{
							XFeature = xFeature,
							YFeature = yFeature
						};
						region.Points.AddRange(points);
						return region;
					}
				}
			}
			return null;
		}
		#endregion

		#region Callbacks

		/// <summary>
		/// The event is read inside the delegate, so the handlers called are those subscribed when
		/// Callback runs it.
		/// </summary>
		void NotifyLabelsListChanged()
		{
			Callback(() =>
			{
				if (LabelsListChanged != null) { LabelsListChanged(); }
			});
		}

		#endregion
		#endregion
	}
}

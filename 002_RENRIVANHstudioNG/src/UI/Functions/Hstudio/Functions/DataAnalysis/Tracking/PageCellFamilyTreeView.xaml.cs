/*
 * Builds a chart of cell lineages from tracked cells: columns on the X axis are tree positions,
 * and the Y axis is time since the earliest frame, in ticks. Update runs the pipeline in a fixed
 * order: CreateTreeCells makes one tree cell per tracked cell (optionally dropping short isolated
 * tracks), CreateTreeHierarchy links parents and children, CalculateCellIndices assigns a column
 * to each cell, and AddDataseries turns each cell into a line plus optional event markers.
 * Changing HideCellTracks or HideNbrFrames reruns Update. The static helpers can also be called
 * through GetTreeCells to get positioned cells without hiding anything or building chart series.
 */
using RENRIVAN.HstudioNG.UI.Functions.Hstudio.Functions.DataAnalysis.Tracking;
using RENRIVAN.HstudioNG.Utilities;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LiveCharts.Wpf;
using LiveCharts.Defaults;
using LiveCharts;
using ListView = System.Windows.Controls.ListView;
using RENRIVAN.HstudioNG.Models.Legacy;
using Point = System.Windows.Point;
using LineSeries = LiveCharts.Wpf.LineSeries;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using RENRIVAN.UIBase;
using System;
using System.Windows.Documents;
using System.Windows.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio.Functions.DataAnalysis.Tracking
{
    /// <summary>
    /// Interaction logic for PageCellFamilyTreeView.xaml: the family tree chart of a
    /// VMCellFamilyTreeView.
    /// </summary>
    public partial class PageCellFamilyTreeView : UserControl
    {
        public PageCellFamilyTreeView()
        {
            InitializeComponent();
        }
    }

    public class VMCellFamilyTree : VMBase
    {
        public List<CellFamilyTreeCell> CellFamilyTree { get; set; }
        /// <summary>
        /// Sum of the widths of the top-level cells only; each Width already includes its
        /// descendants.
        /// </summary>
        public int TotalWidth
        {
            get
            {
                int totalWidth = 0;
                foreach (CellFamilyTreeCell cell in CellFamilyTree)
                {
                    totalWidth += cell.Width;
                };
                return totalWidth;
            }
        }

        public VMCellFamilyTree()
        {
            CellFamilyTree = new List<CellFamilyTreeCell>();
        }
    }

    public class CellFamilyTreeCell
    {
        private int mWidth;
        public VMTrackedCell TrackedCell { get; set; }
        public CellFamilyTreeCell Parent { get; set; }
        public List<CellFamilyTreeCell> Children { get; set; }
        public int Position { get; set; }
        public long StartFrameAgeTicks { get; set; }
        public long EndFrameAgeTicks { get; set; }
        public TrackedCellBeginning CellBeginning { get; set; }
        public TrackedCellEnding CellEnding { get; set; }
        public bool InCellFamilyTree { get; set; }
        public int Index { get; set; }
        public int Width
        {
            get
            {
                // Recomputed recursively on every read: a leaf is 1, and a parent is 1 plus its
                // children's widths plus the child count, e.g. two leaf children give 1 + 2 + 2 =
                // 5.
                if (Children.Count > 0)
                {
                    int childWidths = 1;
                    foreach (CellFamilyTreeCell child in Children)
                    { childWidths += child.Width; };
                    mWidth = childWidths + Children.Count;
                }
                else
                {
                    mWidth = 1;
                }
                return mWidth;
            }
        }

        public CellFamilyTreeCell()
        {
            Children = new List<CellFamilyTreeCell>();
        }
    }

    public class VMCellFamilyTreeView : VMBase
    {
        #region Members
        private SeriesCollection mDataseries;
        private int mXAxisMax;
        private VMTrackFrame mSelectedFrame;
        private bool mHideCellTracks;
        private int mHideNbrFrames;
        private bool mShowSimpleFamilyLegend;
        #endregion

        #region Properties
        public TrackingResult TrackingResult { get; set; }
        public List<VMTrackedCell> TrackedCells { get; set; }
        public List<VMTrackFrame> Frames { get; set; }
        public DateTime ReferenceDateTime
        {
            get
            {
                // Throws on an empty Frames list, so callers that read it need at least one frame.
                return Frames.OrderBy(f => f.Model.CreateDateTime).First().Model.CreateDateTime;
            }
        }
        public double MaxAgeTicks
        {
            get
            {
                var maxAgeTicks = 1L;
                if (Frames != null && Frames.Any())
                {
                    TimeSpan maxAgeTS = Frames.OrderBy(f => f.Model.CreateDateTime).Last().Model.CreateDateTime - ReferenceDateTime;

                    maxAgeTicks = maxAgeTS.Ticks;
                    // Nudges a span whose seconds part is 59 up to the next whole second, e.g.
                    // 1:59.250 gains 750 ms; a span whose seconds part is 0 loses its
                    // milliseconds. Without frames the result is 1 tick, so the axis never gets
                    // zero range.
                    if (maxAgeTS.Seconds == 59 && maxAgeTS.Milliseconds > 0)
                    {
                        maxAgeTicks += TimeSpan.TicksPerSecond - maxAgeTS.Milliseconds * TimeSpan.TicksPerMillisecond;
                    }
                    else if (maxAgeTS.Seconds == 0 && maxAgeTS.Milliseconds > 0)
                    {
                        maxAgeTicks -= maxAgeTS.Milliseconds * TimeSpan.TicksPerMillisecond;
                    }
                }
                return maxAgeTicks;
            }
        }
        public double? YAxisTickSteps { get { return GetYAxisTickSteps(); } }
        public SeriesCollection Dataseries
        {
            get { return mDataseries; }
            private set
            {
                SetProperty(ref mDataseries, value);
            }
        }
        public List<CellFamilyTreeCell> CellFamilyTreeCells { get; private set; }
        public VMCellFamilyTree CellFamilyTree { get; private set; }
        public int XAxisMax
        {
            get { return mXAxisMax; }
            private set { SetProperty(ref mXAxisMax, value); }
        }
        public VMTrackFrame SelectedFrame
        {
            get { return mSelectedFrame; }
            set
            {
                SetProperty(ref mSelectedFrame, value);
                // TimelineTickPosition depends on SelectedFrame, so its change is raised here.
                NotifyPropertyChanged("TimelineTickPosition");
            }
        }
        public double TimelineTickPosition
        {
            get
            {
                double pos = 0;
                if(SelectedFrame!=null)
                {
                    // Same time base as the tree cells: ticks since the earliest frame.
                    pos = (SelectedFrame.Model.CreateDateTime - ReferenceDateTime).Ticks;
                }
              return pos;
            }
        }
        public Func<double, string> YAxisLabelFormatter { get; set; }
        public bool HideCellTracks
        {
            get { return mHideCellTracks; }
            set
            {
                // Only a real change of the value rebuilds the tree and the series.
                if (SetProperty(ref mHideCellTracks, value))
                {
                    Update();
                }
            }
        }
        public int HideNbrFrames
        {
            get { return mHideNbrFrames; }
            set
            {
                if (SetProperty(ref mHideNbrFrames, value))
                {
                    Update();
                }
            }
        }
        public bool ShowSimpleFamilyLegend
        {
            get { return mShowSimpleFamilyLegend; }
            set { SetProperty(ref mShowSimpleFamilyLegend, value); }
        }
        #endregion

        public VMCellFamilyTreeView()
        {
            Dataseries = new SeriesCollection();
            TrackedCells = new List<VMTrackedCell>();
            // These setters may run Update before Frames is set; CreateTreeCells then returns an
            // empty list, so TrackedCells must already be non-null here.
            HideCellTracks = false;
            HideNbrFrames = 10;
            YAxisLabelFormatter = value => GetYAxisLabel(value);
        }

        public void Update()
        {
            // Rebuilds CellFamilyTreeCells, CellFamilyTree and XAxisMax from the current inputs
            // before any series is made.
            CreateCellFamilyTree(TrackedCells, Frames, TrackingResult, HideCellTracks, HideNbrFrames);

            SeriesCollection dataseries = new SeriesCollection();
            foreach (CellFamilyTreeCell cell in CellFamilyTree.CellFamilyTree)
            {
                AddDataseries(dataseries, cell);
            };
            Dataseries = dataseries;
            // MaxAgeTicks and YAxisTickSteps are computed on read, so bindings are told to read
            // them again after the data changed.
            NotifyPropertyChanged("MaxAgeTicks");
            NotifyPropertyChanged("YAxisTickSteps");
        }

        #region Create cell family tree
        private void CreateCellFamilyTree(List<VMTrackedCell> trackedCells, List<VMTrackFrame> frames, TrackingResult trackingResult, bool hideCellTracks, int hideNoFrames)
        {
            #region Create a list of tree cells with all nessesary properties
            CellFamilyTreeCells = CreateTreeCells(trackedCells, frames, trackingResult, hideCellTracks, hideNoFrames);
            #endregion

            #region Create hierarchy
            CreateTreeHierarchy(CellFamilyTreeCells, trackedCells);
            #endregion 

            #region Calculate indices
            CellFamilyTree = new VMCellFamilyTree();
            // Roots are cells whose Parent stayed null, including cells whose parent was hidden or
            // lacks a tree cell.
            var parentCells = CellFamilyTreeCells.Where(c => c.Parent == null).ToList();
            parentCells.ForEach(tc =>
            {
                CellFamilyTree.CellFamilyTree.Add(tc);
            });
            
            // Columns are laid out in FamilyNumber order; the returned position is the column
            // after the last cell, and one more gives the axis room.
            XAxisMax = CalculateCellIndices(CellFamilyTree.CellFamilyTree.OrderBy(c => c.TrackedCell.FamilyNumber).ToList(), true, 0) + 1;
            #endregion
        }
        public static List<CellFamilyTreeCell> GetTreeCells(List<VMTrackedCell> trackedCells, List<VMTrackFrame> frames, TrackingResult trackingResult)
        {
            // hideCellTracks false with -1 means every tracked cell that has frame points gets a
            // tree cell.
            List<CellFamilyTreeCell> cellFamilyTreeCells = CreateTreeCells(trackedCells, frames, trackingResult, false, -1);
            CreateTreeHierarchy(cellFamilyTreeCells, trackedCells);
            var parentCells = cellFamilyTreeCells.Where(c => c.Parent == null).OrderBy(c => c.TrackedCell.FamilyNumber).ToList();
            CalculateCellIndices(parentCells, true, 0);
            return cellFamilyTreeCells;
        }
        public static List<CellFamilyTreeCell> CreateTreeCells(List<VMTrackedCell> trackedCells, List<VMTrackFrame> frames, TrackingResult trackingResult, bool hideCellTracks, int hideNoFrames)
        {
            List<CellFamilyTreeCell> cellFamilyTreeCells = new List<CellFamilyTreeCell>();
            // Without frames or tracked cells the result is an empty list.
            if (frames != null && frames.Any() && trackedCells.Any())
            {
                DateTime firstFrameDateTime = frames.OrderBy(f => f.Model.CreateDateTime).First().Model.CreateDateTime;
                foreach (VMTrackedCell cell in trackedCells)
                {
                    if (cell.AllFramePoints.Any())
                    {
                        // Start and end are the first and last points with CellIsSet, in
                        // AllFramePoints order.
                        VMTrackFrame startFrame = cell.AllFramePoints.Where(c => c.CellIsSet).First().Frame;
                        VMTrackFrame endFrame = cell.AllFramePoints.Where(c => c.CellIsSet).Last().Frame;
                        DateTime startDateTime = startFrame.Model.CreateDateTime;
                        DateTime endDateTime = endFrame.Model.CreateDateTime;
                        TimeSpan ageStartTS = startDateTime - firstFrameDateTime;
                        TimeSpan ageEndTS = endDateTime - firstFrameDateTime;
                        // Counted as the distance between positions in the frames list, so a cell
                        // set in frames 3 to 7 has frameCount 4.
                        int frameCount = frames.IndexOf(endFrame) - frames.IndexOf(startFrame);
                        TrackedCellEnding cellEnding = trackingResult.Data[cell.Model].CellEnding;
                        TrackedCellBeginning cellBeginning = trackingResult.Data[cell.Model].CellBeginning;
                        // A short track is dropped only when neither its parent nor any of its
                        // children is among trackedCells, e.g. with HideNbrFrames 10 a lone cell
                        // spanning 4 frames is hidden, but one with a tracked child is kept.
                        if (hideCellTracks && frameCount <= hideNoFrames)
                        {
                            if (hideCellTracks && frameCount <= hideNoFrames)
                            {
                                if (!trackedCells.Contains(cell.Parent) && !cell.Children.Any(c => trackedCells.Contains(c)))
                                {
                                    continue;
                                }
                            }
                        }
                        cellFamilyTreeCells.Add(new CellFamilyTreeCell()
                        {
                            TrackedCell = cell,
                            StartFrameAgeTicks = ageStartTS.Ticks,
                            EndFrameAgeTicks = ageEndTS.Ticks,
                            CellEnding = cellEnding,
                            CellBeginning = cellBeginning
                        });
                    }
                }
            }
            return cellFamilyTreeCells;
        }

        public static void CreateTreeHierarchy(List<CellFamilyTreeCell> cellFamilyTreeCells, List<VMTrackedCell> trackedCells)
        {
            foreach (CellFamilyTreeCell cell in cellFamilyTreeCells)
            {
                var trackedCell = cell.TrackedCell;
                // Children are rebuilt from scratch, so calling this again does not duplicate
                // entries.
                cell.Children = new List<CellFamilyTreeCell>();
                // Children that are not tracked, or that were hidden and so have no tree cell, are
                // left out of the tree.
                foreach (VMTrackedCell child in trackedCell.Children.Where(c => trackedCells.Contains(c)))
                {
                    CellFamilyTreeCell childInTree = cellFamilyTreeCells.SingleOrDefault(c => c.TrackedCell == child);
                    if (childInTree != null)
                    {
                        cell.Children.Add(childInTree);
                    }
                }
                if (trackedCell.Parent != null && trackedCells.Contains(trackedCell.Parent))
                {
                    try
                    {
                        // A parent without a tree cell leaves Parent null, so the cell becomes a root.
                        // SingleOrDefault throws when the parent has more than one; the message is
                        // logged and the exception passed on.
                        cell.Parent = cellFamilyTreeCells.SingleOrDefault(c => c.TrackedCell == trackedCell.Parent);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Parent no longer exists when creating Cell family tree. " + ex.Message);
                        throw ex;
                    }
                }
            }
        }
        /// <summary>
        /// Assigns Position to each cell and its descendants and returns the position after the
        /// last one. Example: a root with two leaf children (width 5) at top level gets ajustVal 3,
        /// so the root sits at 3. The recursion starts at 3 - (1 + 2) = 0, places the first child
        /// at 1 and moves on to 3. The second child reaches 4, gets the even-count step to 5, and
        /// sits at 5. Back at the root, pos goes to 4, then 6, then 7, so XAxisMax becomes 8.
        /// </summary>
        public static int CalculateCellIndices(List<CellFamilyTreeCell> cells, bool topLevel, int startPosition)
        {
            bool evenCount = cells.Count % 2 == 0;
            int totalWidth = 0;
            int pos;
            foreach (CellFamilyTreeCell cell in cells)
            {
                totalWidth += cell.Width + 1;
            }
            if (topLevel)
            {
                evenCount = false;
                pos = 0;
            }
            else
            {
                // Starts left of the parent's column by the first child's width plus 2, so
                // children spread to both sides of the parent.
                pos = startPosition - (cells[0].Width + 2);
            }

            for (var index = 0; index < cells.Count; index++)
            {
                CellFamilyTreeCell cell = cells[index];
                // A parent is shifted right past its first child's subtree (that width plus 2),
                // and a leaf moves by 1.
                int ajustVal = cell.Children.Count > 0 ? cell.Children[0].Width + 2 : 1;

                pos += ajustVal;
                // With an even number of siblings, one extra column is skipped once the first half
                // is placed, leaving the parent's column free between the two halves.
                if (evenCount && (index + 1) > cells.Count / 2)
                {
                    pos++;
                    evenCount = false;
                }
                cell.Position = pos;
                if (cell.Children.Count > 0)
                {
                    CalculateCellIndices(cell.Children, false, pos);
                    pos++;
                }

                // After a cell, pos jumps past the rest of its subtree width; a leaf sibling
                // advances by its width plus one gap.
                if (topLevel)
                {
                    pos += cell.Width - ajustVal;
                    if (ajustVal == 3)
                    {
                        pos++;
                    }
                }
                else
                {
                    if (ajustVal > 1)
                    {
                        pos += cell.Width - ajustVal;
                    }
                    else
                    {
                        pos += cell.Width + 1;
                    }
                }

            }
            return pos;
        }
        #endregion
        #region Create dataseries
        private void AddDataseries(SeriesCollection dataseries, CellFamilyTreeCell cell)
        {
            // Adds the cell's line first, then its markers, then recurses depth first, so a
            // parent's series always comes before its children's.
            dataseries.Add(CreateTrackedCellSeries(cell));
            if (cell.CellEnding != TrackedCellEnding.DIVIDES)
            {
                dataseries.Add(CreateRareEndEventSeries(cell));
            }
            if (cell.CellBeginning != TrackedCellBeginning.BEGINNING_AFTER_DIVISION)
            {
                dataseries.Add(CreateRareBeginningEventSeries(cell));
            }
            foreach (var child in cell.Children)
            {
                AddDataseries(dataseries, child);
            }
        }

        private LineSeries CreateTrackedCellSeries(CellFamilyTreeCell cell)
        {
            LineSeries series = new LineSeries();
            series.Stroke = new SolidColorBrush(cell.TrackedCell.Color);
            series.Fill = System.Windows.Media.Brushes.Transparent;
            series.Title = cell.TrackedCell.Name;
            series.PointGeometry = null;
            series.LineSmoothness = 0;
            series.StrokeThickness = 2;
            ChartValues<ObservablePoint> data = new ChartValues<ObservablePoint>();
            // A child's line starts at its parent's end point, so the division shows as a diagonal
            // from the parent's column to the child's column, followed by a vertical segment from
            // start age to end age.
            if (cell.Parent != null)
            {
                data.Add(new ObservablePoint(cell.Parent.Position, cell.Parent.EndFrameAgeTicks));
            }
            data.Add(new ObservablePoint(cell.Position, cell.StartFrameAgeTicks));
            data.Add(new ObservablePoint(cell.Position, cell.EndFrameAgeTicks));
            series.Values = data;
            return series;
        }

        private ScatterSeries CreateRareBeginningEventSeries(CellFamilyTreeCell cell)
        {
            ScatterSeries series = new ScatterSeries()
            {
                Fill = new SolidColorBrush(System.Windows.Media.Colors.Black),
                Stroke = new SolidColorBrush(System.Windows.Media.Colors.Black)
            };
            // Only CUT_BEGINNING gets a title, sizes and path geometry; any other beginning keeps
            // the ScatterSeries defaults with a black fill.
            if (cell.CellBeginning == TrackedCellBeginning.CUT_BEGINNING)
            {
                series.MaxPointShapeDiameter = 15;
                series.MinPointShapeDiameter = 8;
                series.StrokeThickness = 1;
                series.Title = "Abnormal end " + cell.TrackedCell.Name;
                series.PointGeometry = System.Windows.Media.Geometry.Parse("F1 M 26.9166, 22.1667L 37.9999, 33.25L 49.0832, 22.1668L 53.8332, 26.9168L 42.7499, 38L 53.8332, 49.0834L 49.0833, 53.8334L 37.9999, 42.75L 26.9166, 53.8334L 22.1666, 49.0833L 33.25, 38L 22.1667, 26.9167L 26.9166, 22.1667 Z");
            }
            Panel.SetZIndex(series, 1);
            ChartValues<ObservablePoint> dataBeginning = new ChartValues<ObservablePoint>();
            dataBeginning.Add(new ObservablePoint(cell.Position, cell.StartFrameAgeTicks));
            series.Values = dataBeginning;
            return series;
        }

        /// <summary>
        /// Creates one black marker at the cell's end age, and its title and shape follow the
        /// ending type: VANISHES and CUT_END share one path geometry, and MIGRATES_OUT_OF_FRAME
        /// gets a horizontal bar.
        /// </summary>
        private ScatterSeries CreateRareEndEventSeries(CellFamilyTreeCell cell)
        {
            ScatterSeries series = new ScatterSeries()
            {
                Fill = new SolidColorBrush(System.Windows.Media.Colors.Black),
                Stroke = new SolidColorBrush(System.Windows.Media.Colors.Black)
            };

            if (cell.CellEnding == TrackedCellEnding.DIVIDES)
            {
                series.Title = "Mitosis " + cell.TrackedCell.Name;
                series.MaxPointShapeDiameter = 10;
                series.MinPointShapeDiameter = 5;
            }
            else if (cell.CellEnding == TrackedCellEnding.VANISHES)
            {
                series.Title = "Vanishes " + cell.TrackedCell.Name;
                series.MaxPointShapeDiameter = 15;
                series.MinPointShapeDiameter = 8;
                series.StrokeThickness = 1;
                series.PointGeometry = System.Windows.Media.Geometry.Parse("F1 M 26.9166, 22.1667L 37.9999, 33.25L 49.0832, 22.1668L 53.8332, 26.9168L 42.7499, 38L 53.8332, 49.0834L 49.0833, 53.8334L 37.9999, 42.75L 26.9166, 53.8334L 22.1666, 49.0833L 33.25, 38L 22.1667, 26.9167L 26.9166, 22.1667 Z");

            }
            else if (cell.CellEnding == TrackedCellEnding.MIGRATES_OUT_OF_FRAME)
            {
                series.Title = "Out of frame " + cell.TrackedCell.Name;
                series.MaxPointShapeDiameter = 20;
                series.MinPointShapeDiameter = 10;
                series.StrokeThickness = 3;
                series.PointGeometry = new System.Windows.Media.LineGeometry(new Point(-10, 0), new Point(10, 0));
            }
            else if (cell.CellEnding == TrackedCellEnding.CUT_END)
            {
                series.MaxPointShapeDiameter = 15;
                series.MinPointShapeDiameter = 8;
                series.StrokeThickness = 1;
                series.Title = "Abnormal end " + cell.TrackedCell.Name;
                series.PointGeometry = System.Windows.Media.Geometry.Parse("F1 M 26.9166, 22.1667L 37.9999, 33.25L 49.0832, 22.1668L 53.8332, 26.9168L 42.7499, 38L 53.8332, 49.0834L 49.0833, 53.8334L 37.9999, 42.75L 26.9166, 53.8334L 22.1666, 49.0833L 33.25, 38L 22.1667, 26.9167L 26.9166, 22.1667 Z");
            }
            Panel.SetZIndex(series, 1);
            ChartValues<ObservablePoint> data = new ChartValues<ObservablePoint>();
            data.Add(new ObservablePoint(cell.Position, cell.EndFrameAgeTicks));
            series.Values = data;
            return series;
        }
        private int GetNoLeaves(TrackedCell cell)
        {
            int noLeaves = 0;
            if (cell.Children.Count > 0)
            {
                foreach (TrackedCell child in cell.Children)
                {
                    noLeaves += GetNoLeaves(child);
                }
            }
            else
            {
                noLeaves = 1;
            }
            return noLeaves;
        }
        #endregion

        #region Aux
        private string GetYAxisLabel(double ticks)
        {
            // The axis value is a tick count since the earliest frame, turned back into a TimeSpan
            // for formatting.
            return Utils.PassedTimeStringHrsMin(new TimeSpan((long)ticks));
        }
        private double? GetYAxisTickSteps()
        {
            double? tickSteps = null;
            // Aims at about 20 steps and rounds up to a readable size: 40 h gives 2 h steps, 25 h
            // gives 1.25 h rounded up to 2 h, 10 h gives 30 min, and anything under 20 min gives 1
            // min.
            var stepTicks = (long)MaxAgeTicks / 20;
            var stepTS = new TimeSpan(stepTicks);
            if (stepTS.TotalHours > 1)
            {
                tickSteps = TimeSpan.FromHours(Math.Ceiling(stepTS.TotalHours)).Ticks;
            }
            else if (stepTS.TotalMinutes > 30)
            {
                tickSteps = TimeSpan.FromMinutes(30).Ticks;
            }
            else if (stepTS.TotalMinutes < 1)
            {
                tickSteps = TimeSpan.FromMinutes(1).Ticks;
            }
            else
            {
                tickSteps = TimeSpan.FromMinutes(Math.Ceiling(stepTS.TotalMinutes)).Ticks;
            }
            return tickSteps;
        }
        #endregion
    }
}

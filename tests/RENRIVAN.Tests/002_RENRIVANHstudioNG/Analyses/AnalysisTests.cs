/*
 * Exercises the assay datasets and the analysis factory without a UI or database. Small nested
 * subclasses open each dataset's protected point list, so a test can fill in frame data by hand,
 * call Calculate, and read the means, counts and rates back from the same point objects. The
 * motility and clustering helpers are static and are called directly with coordinate lists. Each
 * test instance gets its own temporary folder, made in the constructor and deleted with all its
 * contents by Dispose.
 */
using System;
using System.IO;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.DoseResponse;
using RENRIVAN.HstudioNG.Models.Analysis.ImmuneCellActivation;
using RENRIVAN.HstudioNG.Models.Analysis.Motility;
using RENRIVAN.HstudioNG.Models.Analysis.Proliferation;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.Analyses
{
    /// <summary>
    /// The guided assay analyses as far as they run without WPF and a database: the calculations
    /// of the datasets from frame data a test puts in, the availability rules of the factory, and
    /// renaming and deleting a stored result.
    /// </summary>
    public class AnalysisTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a folder with its own GUID
        /// name.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "analyses-" + Guid.NewGuid().ToString("N"));
        private static readonly DateTime Start = new DateTime(2020, 1, 1, 8, 0, 0);

        public AnalysisTests()
        {
            Directory.CreateDirectory(mRoot);
        }

        public void Dispose()
        {
            Directory.Delete(mRoot, true);
        }

        /// <summary>
        /// Passes null for both base constructor arguments. Add writes straight into the protected
        /// mDataPoints, which is how a test fills a dataset before Calculate; the two classes below
        /// do the same.
        /// </summary>
        private class Proliferation : ProliferationDataset
        {
            public Proliferation() : base(null, null) { }
            public void Add(IDataset.DataPoint dataPoint) => mDataPoints.Add(dataPoint);
        }

        private class DoseResponse : DoseResponseDataset
        {
            public DoseResponse() : base(null, null) { }
            public void Add(IDataset.DataPoint dataPoint) => mDataPoints.Add(dataPoint);
        }

        private class Motility : MotilityDataset
        {
            public Motility() : base(null, null) { }
            public void Add(IDataset.DataPoint dataPoint) => mDataPoints.Add(dataPoint);
        }

        /// <summary>
        /// Builds an empty point of type T whose Timepoint has the given index and lies the given
        /// number of hours after Start. The new() constraint lets one helper serve every point
        /// type.
        /// </summary>
        private static T Point<T>(int index, double hours) where T : IDataset.DataPoint, new()
        {
            return new T { Time = new Timepoint { Index = index, Time = Start.AddHours(hours) } };
        }

        private static FramePosition Position(int id, int wellID) => new FramePosition(id, wellID, 0, 0, 0);

        /// <summary>
        /// Position 2 counts at the first point because its Included keeps its default value. That
        /// gives means of (100+300)/2 = 200 cells and (10+30)/2 = 20 confluence. The first point
        /// has no earlier point, so its rate is NaN. The rate at 24 h is 100·ln(400/200)/24 ≈
        /// 2.888, checked to six places.
        /// </summary>
        [Fact]
        public void Proliferation_MeansIncludedPositionsAndGrowsLogarithmically()
        {
            var dataset = new Proliferation();
            var first = Point<ProliferationDataset.ProliferationDataPoint>(1, 0);
            first.FrameData[Position(1, 1)] = new ProliferationDataset.ProliferationFrameData { CellCount = 100, Confluence = 10 };
            first.FrameData[Position(2, 1)] = new ProliferationDataset.ProliferationFrameData { CellCount = 300, Confluence = 30 };
            var second = Point<ProliferationDataset.ProliferationDataPoint>(2, 24);
            second.FrameData[Position(1, 1)] = new ProliferationDataset.ProliferationFrameData { CellCount = 400, Confluence = 40 };
            second.FrameData[Position(2, 1)] = new ProliferationDataset.ProliferationFrameData { CellCount = 5000, Included = false };
            dataset.Add(first);
            dataset.Add(second);

            dataset.Calculate();

            Assert.Equal(200, first.CellCount.Mean);
            Assert.Equal(20, first.Confluence.Mean);
            Assert.True(double.IsNaN(first.GrowthRate));
            // The excluded position does not count: 400 cells, doubled from 200 in 24 h.
            Assert.Equal(400, second.CellCount.Mean);
            Assert.Equal(1, second.CellCount.N);
            Assert.Equal(100 * Math.Log(2) / 24, second.GrowthRate, 6);
        }

        /// <summary>
        /// Control is on well 1, the low dose on well 2 and the high dose on wells 3 and 4, but
        /// only wells 1, 3 and 4 get frames. Frames are grouped by the well of their position, so
        /// the high dose mean is (200+400)/2 = 300 from two frames.
        /// </summary>
        [Fact]
        public void DoseResponse_GroupsFramesByControlAndDoseWells()
        {
            var experiment = new Experiment(Guid.NewGuid(), null);
            var control = new Control { Name = "Vehicle" };
            control.WellIDs.Add(1);
            var condition = new Condition { Title = "Drug", Control = control };
            var low = new Dose { DoseValue = 1 };
            low.WellIDs.Add(2);
            var high = new Dose { DoseValue = 10 };
            high.WellIDs.AddRange(new[] { 3, 4 });
            condition.Doses.Add(low);
            condition.Doses.Add(high);
            var dataset = new DoseResponse { ExperimentalCondition = new ExperimentalCondition(condition, experiment) };

            var dataPoint = Point<DoseResponseDataset.DoseResponseDataPoint>(1, 0);
            // Gives each well one position whose id equals the well id. Confluence is only the
            // count divided by 100 and is never checked.
            void Frame(int wellID, double count)
            {
                var position = Position(wellID, wellID);
                dataPoint.FrameData[position] = new DoseResponseDataset.DoseResponseFrameData
                {
                    Frame = new ExperimentFrame(null, Guid.NewGuid(), 1, position),
                    CountPerCm2 = count,
                    Confluence = count / 100
                };
            }
            Frame(1, 1000);
            Frame(3, 200);
            Frame(4, 400);
            dataset.Add(dataPoint);

            dataset.Calculate();

            Assert.Equal(1000, dataPoint.DoseResponseValues[control].CountPerCm2.Mean);
            Assert.Equal(300, dataPoint.DoseResponseValues[high].CountPerCm2.Mean);
            Assert.Equal(2, dataPoint.DoseResponseValues[high].CountPerCm2.N);
            // A dose without frames gets no entry.
            Assert.False(dataPoint.DoseResponseValues.ContainsKey(low));
        }

        [Fact]
        public void Motility_PairsNearestCellsAndAccumulatesTheMeanSteps()
        {
            // (0,0)→(3,4) is √(9+16) = 5 and (100,0)→(100,10) is 10, so the mean is (5+10)/2 = 7.5
            // over two pairs.
            var before = new[] { (0.0, 0.0), (100.0, 0.0) };
            var after = new[] { (3.0, 4.0), (100.0, 10.0), (500.0, 500.0) };
            // 5 µm and 10 µm steps; the third cell is too far from any cell to be paired.
            var step = MotilityDataset.MeanStep(before, after, MotilityDataset.MaxStepUm);
            Assert.Equal(7.5, step.Mean);
            Assert.Equal(2, step.Paired);

            var dataset = new Motility();
            var points = Enumerable.Range(1, 3).Select(i => Point<MotilityDataset.MotilityDataPoint>(i, i - 1)).ToList();
            points[1].FrameData[Position(1, 1)] = new MotilityDataset.MotilityFrameData { MeanStepUm = 6, Hours = 1 };
            points[2].FrameData[Position(1, 1)] = new MotilityDataset.MotilityFrameData { MeanStepUm = 4, Hours = 2 };
            points.ForEach(dataset.Add);

            dataset.Calculate();

            // Speed is step over hours: 6/1 = 6 and 4/2 = 2. Accumulated distance sums the steps,
            // from 0 at the first point to 6+4 = 10 at the third.
            Assert.Equal(0, points[0].AccumulatedDistance);
            Assert.Equal(6, points[1].Speed.Mean);
            Assert.Equal(2, points[2].Speed.Mean);
            Assert.Equal(10, points[2].AccumulatedDistance);
        }

        [Fact]
        public void ImmuneCellActivation_CountsCellsWithACloseNeighbourAsClustered()
        {
            // (0,0) and (10,0) are 10 apart, while (200,0) is 190 from its nearest cell and
            // (0,300) is 300. So 2 of 4 cells give 50 %, provided ClusterDistanceUm counts 10 as
            // close and 190 as not. An empty list is expected to give NaN, not 0.
            var cells = new[] { (0.0, 0.0), (10.0, 0.0), (200.0, 0.0), (0.0, 300.0) };
            Assert.Equal(50, ImmuneCellActivationDataset.ClusteredPercent(cells, ImmuneCellActivationDataset.ClusterDistanceUm));
            Assert.True(double.IsNaN(ImmuneCellActivationDataset.ClusteredPercent(new (double, double)[0], 15)));
        }

        /// <summary>
        /// A GeneralCapture experiment with a single frame and no treatments or conditions. The
        /// result is a flag set that must combine every unmet requirement, not stop at the first.
        /// Once a treatment covers well 1, CellCount is Available even with one frame.
        /// </summary>
        [Fact]
        public void Factory_ReportsEveryMissingRequirement()
        {
            var factory = new AnalysisFactory(null);
            var experiment = new Experiment(Guid.NewGuid(), null) { AssayType = RENRIVAN.HstudioNG.Models.Assay.AssayType.GeneralCapture };
            var position = Position(1, 1);
            experiment.Data.AllFrames.Add(new ExperimentFrame(null, Guid.NewGuid(), 1, position));

            Assert.Equal(AnalysisAvailablity.TooFewTimepoints | AnalysisAvailablity.NeedTreatments,
                factory.CheckAnalysisAvailablity(experiment, AnalysisType.Proliferation));
            Assert.Equal(AnalysisAvailablity.TooFewTimepoints | AnalysisAvailablity.NeedConditions,
                factory.CheckAnalysisAvailablity(experiment, AnalysisType.DoseResponse));

            experiment.TreatmentList = new TreatmentList(experiment);
            var treatment = new Treatment { Title = "A" };
            treatment.WellIDs.Add(1);
            experiment.TreatmentList.AddTreatment(treatment);
            Assert.Equal(AnalysisAvailablity.Available, factory.CheckAnalysisAvailablity(experiment, AnalysisType.CellCount));
            Assert.Equal(AnalysisAvailablity.NotSupported, factory.CheckAnalysisAvailablity(experiment, AnalysisType.Unknown));
            // A plain capture has no default analysis, so the assay analyses nothing.
            Assert.Equal(AnalysisType.Unknown, factory.GetDefaultAnalysisType(experiment));
        }

        /// <summary>
        /// Only names a folder. A nested class called Directory would hide System.IO.Directory,
        /// which this class's constructor and Dispose call.
        /// </summary>
        private class Directory_ : RENRIVAN.ImageDatabase.ImageDB.IDBDirectoryStorage
        {
            public string Path { get; set; }
        }

        /// <summary>
        /// The second storage, with the same folder and guid, reads the description back from disk,
        /// so the new name only shows if Rename saved it. After DeleteStorage the folder must be
        /// gone and Storage null.
        /// </summary>
        [Fact]
        public void Document_RenameIsStoredAndDeleteRemovesTheResult()
        {
            var experiment = new Experiment(Guid.NewGuid(), null);
            var path = Path.Combine(mRoot, "result");
            Directory.CreateDirectory(path);
            var storage = new AnalysisStorage(new Directory_ { Path = path }, Guid.NewGuid());
            storage.Description.Type = AnalysisType.Proliferation;
            storage.Description.Name = "Proliferation";
            storage.SaveDescription();
            var document = new AnalysisDocument(new AnalysisStorages(experiment), storage, experiment, new AnalysisFactory(null));

            document.Rename("Day 2");

            var stored = new AnalysisStorage(new Directory_ { Path = path }, storage.StorageGuid);
            stored.LoadDescription();
            Assert.Equal("Day 2", stored.Description.Name);
            Assert.Equal(AnalysisType.Proliferation, stored.Description.Type);

            document.DeleteStorage();
            Assert.False(Directory.Exists(path));
            Assert.Null(document.Storage);
        }
    }
}

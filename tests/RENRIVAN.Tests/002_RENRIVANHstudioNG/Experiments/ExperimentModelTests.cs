/*
 * Round-trips an experiment through its storage: a fresh Experiment with the same guid loads from
 * the same ImageDB folder, and the fields, take plan, positions, conditions, treatments and frame
 * list must all come back. The other tests check the model rules directly: conditions and doses
 * turn into treatments and validate, a time plan yields batches and fluorescence timepoints, and
 * seeded random sampling places non-overlapping positions inside each well's region.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.HstudioNG.Models.Experiments.Sampling;
using RENRIVAN.ImageDatabase;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.Experiments
{
    /// <summary>
    /// The experiment model as far as it runs without WPF and a database: storing and reloading
    /// an experiment's file, conditions and doses with the treatments made from them, time plans
    /// and generated take positions.
    /// </summary>
    public class ExperimentModelTests : IDisposable
    {
        /// <summary>
        /// No constructor creates this folder, and only the save test hands it to an ImageDB. So
        /// Dispose checks that it exists before deleting it.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "experiments-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(mRoot))
            {
                Directory.Delete(mRoot, true);
            }
        }

        /// <summary>
        /// Control on wells 1 and 2; condition X with 10 mM on well 4 and 1 mM on well 3. The high
        /// dose is added first, which separates insertion order, kept after a reload, from dose
        /// order, used for treatments.
        /// </summary>
        private static ConditionsAndDoses DoseSetup()
        {
            var setup = new ConditionsAndDoses();
            var control = new Control { Name = "Control", Hue = 135 };
            control.WellIDs.AddRange(new[] { 1, 2 });
            setup.Controls.Add(control);
            var condition = new Condition { Title = "X", Unit = "mM", Hue = 20, Control = control };
            var high = new Dose { DoseValue = 10 };
            high.WellIDs.Add(4);
            var low = new Dose { DoseValue = 1 };
            low.WellIDs.Add(3);
            condition.AddDose(high);
            condition.AddDose(low);
            setup.Conditions.Add(condition);
            return setup;
        }

        [Fact]
        public void SavedExperimentLoadsBackWithItsSetupAndFrameList()
        {
            var guid = Guid.NewGuid();
            var experiment = new Experiment(guid, null)
            {
                Title = "Scan",
                Description = "two doses",
                CellType = "L929",
                AssayType = AssayType.DoseResponse,
                Date = new DateTime(2020, 1, 2, 3, 4, 5),
                VesselGUID = Guid.NewGuid(),
                ConditionsAndDoses = DoseSetup(),
            };
            experiment.CaptureSummary.LastCaptureStatus = Experiment.CaptureStatuses.CompletedWithAlterations;
            experiment.CaptureSummary.StorageSizeKb = 1234;
            var takeSetup = new PatternTakeSetup { Duration = TimeSpan.FromHours(48), Interval = TimeSpan.FromHours(1), FlsAFrequency = 2, NumCapturePositionsPerWell = 3 };
            takeSetup.AddPosition(4, 0.5, -0.25);
            experiment.TakeSetup = takeSetup;
            experiment.Data.Positions.Add(new FramePosition(7, 4, 0, 0.5, -0.25));
            experiment.TreatmentList = new TreatmentList(experiment);
            experiment.TreatmentList.AddTreatment(new Treatment { Title = "T", Hue = 60 });
            experiment.TreatmentList.Treatments[0].WellIDs.Add(5);
            var frameGuid = Guid.NewGuid();
            experiment.Storage.FrameList.Add(new ExperimentStorage.FrameEntry { GUID = frameGuid, TimeIndex = 3, PositionID = 7 });
            experiment.Storage.SetDatabase(new ImageDB(mRoot));
            experiment.Storage.Save();

            var loaded = new Experiment(guid, null);
            loaded.Storage.SetDatabase(new ImageDB(mRoot));
            loaded.Storage.Load();

            Assert.Equal(new[] { "Scan", "two doses", "L929" }, new[] { loaded.Title, loaded.Description, loaded.CellType });
            Assert.Equal(AssayType.DoseResponse, loaded.AssayType);
            Assert.Equal(experiment.Date, loaded.Date);
            Assert.Equal(experiment.VesselGUID, loaded.VesselGUID);
            Assert.Equal(Experiment.CaptureStatuses.CompletedWithAlterations, loaded.CaptureSummary.LastCaptureStatus);
            Assert.Equal(1234u, loaded.CaptureSummary.StorageSizeKb);
            var loadedTakeSetup = Assert.IsType<PatternTakeSetup>(loaded.TakeSetup);
            // 48 h at 1 h intervals gives 48 + 1 = 49 batches: one at the start and one after each
            // interval.
            Assert.Equal(49, loadedTakeSetup.NumberOfBatches);
            Assert.Equal(2, loadedTakeSetup.FlsAFrequency);
            Assert.Equal((4, 0.5, -0.25), (loadedTakeSetup.Pattern[0].WellID, loadedTakeSetup.Pattern[0].OffsetX, loadedTakeSetup.Pattern[0].OffsetY));
            Assert.Equal(7, loaded.Data.Positions.Single().ID);
            var condition = loaded.ConditionsAndDoses.Conditions.Single();
            // Same object, not an equal copy: on load, the condition's control must be relinked to
            // the entry in Controls.
            Assert.Same(loaded.ConditionsAndDoses.Controls.Single(), condition.Control);
            Assert.Equal(new[] { 10.0, 1.0 }, condition.Doses.Select(d => d.DoseValue));
            Assert.Equal(new[] { 4 }, condition.Doses[0].WellIDs);
            Assert.Equal(new[] { 5 }, loaded.TreatmentList.Treatments.Single().WellIDs);
            var frame = loaded.Storage.FrameList.Single();
            Assert.Equal((frameGuid, 3, 7), (frame.GUID, frame.TimeIndex, frame.PositionID));
        }

        [Fact]
        public void TreatmentsAreGeneratedPerControlAndPerDoseInDoseOrder()
        {
            // Expected order is the control first, then one treatment per dose in ascending value
            // here: 1 mM (well 3) before 10 mM. Titles join condition, value and unit, and dose
            // treatments take the condition's hue of 20.
            var treatments = DoseSetup().GenerateTreatments().ToList();

            Assert.Equal(new[] { "Control", "X 1 mM", "X 10 mM" }, treatments.Select(t => t.Title));
            Assert.Equal(new[] { 1, 2 }, treatments[0].WellIDs);
            Assert.Equal(new[] { 3 }, treatments[1].WellIDs);
            Assert.Equal(new[] { 135.0, 20.0, 20.0 }, treatments.Select(t => t.Hue));
        }

        [Fact]
        public void ValidationRejectsIncompleteConditionsAndSharedWells()
        {
            // A complete setup must not throw; an exception would fail the test.
            DoseSetup().Validate();

            var noControl = DoseSetup();
            noControl.Conditions[0].Control = null;
            Assert.Throws<InvalidOperationException>(() => noControl.Validate());

            var noDoses = DoseSetup();
            noDoses.Conditions[0].Doses.Clear();
            Assert.Throws<InvalidOperationException>(() => noDoses.Validate());

            var sharedWell = DoseSetup();
            // Well 1 already belongs to the control, so this puts one well in two groups.
            sharedWell.Conditions[0].Doses[0].WellIDs.Add(1);
            Assert.Throws<InvalidOperationException>(() => sharedWell.Validate());
        }

        [Fact]
        public void TimePlanGivesBatchesAndFluorescenceTimepoints()
        {
            // 2 h every 30 min gives 2/0.5 + 1 = 5 batches, at 0, 30, 60, 90 and 120 min, so batch
            // 3 starts at 3 × 30 = 90 min. A frequency of 2 takes FlsA on batches 0, 2 and 4, and
            // a frequency of 0 takes FlsB on none.
            var plan = new PatternTakeSetup { Duration = TimeSpan.FromHours(2), Interval = TimeSpan.FromMinutes(30), FlsAFrequency = 2, FlsBFrequency = 0 };

            Assert.Equal(5, plan.NumberOfBatches);
            Assert.Equal(TimeSpan.FromMinutes(90), plan.GetBatchStart(3));
            Assert.Equal(new[] { true, false, true, false, true }, Enumerable.Range(0, 5).Select(plan.CapturesFlsA));
            Assert.DoesNotContain(true, Enumerable.Range(0, 5).Select(plan.CapturesFlsB));

            // Instant capture overrides the duration and leaves a single batch at time zero.
            plan.InstantCapture = true;
            Assert.Equal(1, plan.NumberOfBatches);
            Assert.Equal(TimeSpan.Zero, plan.GetBatchStart(0));
        }

        [Fact]
        public void GeneratedPositionsLieInsideTheirWellsWithoutOverlap()
        {
            var plan = new PatternTakeSetup { NumCapturePositionsPerWell = 6 };
            // Seeded, so the sampled positions are the same in every run.
            var sampling = new RandomSampling(new Random(1));
            List<List<System.Windows.Point>> displayed = null;
            sampling.DisplayRequested += lists => displayed = lists;
            // A 6×6 round region and a 4×4 rectangular one, each taking 0.5×0.5 frames.
            var round = new CaptureRegionProperties { Shape = ActiveAreaShape.ACTIVESHAPE_ROUND, Width = 6, Height = 6, FrameWidth = 0.5, FrameHeight = 0.5 };
            var square = new CaptureRegionProperties { Shape = ActiveAreaShape.ACTIVESHAPE_RECTANGULAR, Width = 4, Height = 4, FrameWidth = 0.5, FrameHeight = 0.5 };

            plan.GeneratePattern(new[] { (1, round), (2, square) }, sampling);

            // IDs run on across wells, 1–6 then 7–12, while NumberInWell starts again at 0 in each
            // well.
            Assert.Equal(Enumerable.Range(1, 12), plan.Pattern.Select(p => p.ID));
            Assert.Equal(Enumerable.Range(0, 6).Concat(Enumerable.Range(0, 6)), plan.Pattern.Select(p => p.NumberInWell));
            foreach (var p in plan.Pattern)
            {
                Assert.True((p.WellID == 1 ? round : square).ContainsFrame(p.OffsetX, p.OffsetY));
                // Two 0.5 frames overlap when they are closer than 0.5 on both axes, and no pair
                // in one well may be.
                Assert.DoesNotContain(plan.Pattern, o => o != p && o.WellID == p.WellID && Math.Abs(o.OffsetX - p.OffsetX) < 0.5 && Math.Abs(o.OffsetY - p.OffsetY) < 0.5);
            }
            // DisplayRequested is raised with one point list per well.
            Assert.Equal(new[] { 6, 6 }, displayed.Select(l => l.Count));

            // A position added after generation continues both counts: ID 13 after 12, and number
            // 6 after 0–5 in well 2.
            var added = plan.AddPosition(2, 0, 0);
            Assert.Equal((13, 6), (added.ID, added.NumberInWell));
        }

        [Fact]
        public void RegionTooSmallForAFrameGetsNoPositions()
        {
            // A 0.2×0.2 region cannot hold a 0.5×0.5 frame, so none of the 3 requested positions
            // is returned.
            var tiny = new CaptureRegionProperties { Shape = ActiveAreaShape.ACTIVESHAPE_RECTANGULAR, Width = 0.2, Height = 0.2, FrameWidth = 0.5, FrameHeight = 0.5 };

            Assert.Empty(new RandomSampling(new Random(2)).GetSamplePositions(tiny, 3, SamplingMethod.SAMPLINGMETHOD_RANDOM));
        }
    }
}

using System;
using System.Reflection;
using System.Windows;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio.Chemotaxis;
using RENRIVAN.ImageDatabase;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.HstudioAnalyses
{
    /// <summary>
    /// The measures of the chemotaxis and wound healing analyses, on values with known answers.
    /// </summary>
    public class MeasuresTests
    {
        private static ModelFrame NewFrame(DateTime created)
        {
            var row = new PIFrame { FrameID = 1, FrameNumber = 1, GUID = Guid.NewGuid(), CreateDateTime = created };
            var dbFrame = (ImageDBFrame)Activator.CreateInstance(typeof(ImageDBFrame), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null, row }, null);
            return new ModelFrame(dbFrame);
        }

        [Fact]
        public void Chemotaxis_MeasuresThePopulationsPathAndSpeed()
        {
            var frame = NewFrame(new DateTime(2021, 3, 4, 10, 30, 0));

            // The population's center of mass is 50 µm from its start after 100 µm of path; the
            // last step of 10 µm took 30 minutes.
            var data = new ChemotaxisData(frame, new Point(6, 8), new Point(30, 40), new DateTime(2021, 3, 4, 10, 0, 0), 100, 250);

            Assert.Equal(0.5, data.Directness, 6);
            Assert.Equal(0.3, data.ForwardMigrationIndex.X, 6);
            Assert.Equal(0.4, data.ForwardMigrationIndex.Y, 6);
            Assert.Equal(20, data.MotilitySpeed, 6);

            // The first frame has no path yet.
            var first = new ChemotaxisData(frame, new Point(0, 0), new Point(0, 0));
            Assert.Equal(0, first.Directness);
            Assert.Equal(0, first.MotilitySpeed);
        }

        [Fact]
        public void WoundHealing_GapWidthIsTheGapAreaOverTheFrameWidth()
        {
            // 48,000 gap pixels of 0.5 µm are 12,000 µm² of a 400 µm x 300 µm frame.
            var result = new WoundHealingFrameResult(48000, 400 * 300, 400, 0.5);

            Assert.Equal(30, result.GapWidthUm);
            Assert.Equal(10, result.CellFreeAreaPerc);
            Assert.Equal(90, result.CellAreaPerc);
            Assert.Equal(108000, result.CellAreaUm2);
        }
    }
}

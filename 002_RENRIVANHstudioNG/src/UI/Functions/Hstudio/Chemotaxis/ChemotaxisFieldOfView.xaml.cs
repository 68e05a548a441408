/*
 * Plots the path of a population's center of mass across a list of per-frame chemotaxis records
 * and defines the record type that carries those values. Assigning the Data dependency property
 * runs UpdateChart, which turns each record's CenterOfMass into one point of a single
 * straight-segment line series on the XAML-defined chart. ChemotaxisData stores raw per-frame
 * values (motility, center of mass, accumulated distances, previous frame time). Its derived
 * metrics are computed on every read and return 0 where a divisor would be zero.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio.Chemotaxis;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio.Chemotaxis
{
    /// <summary>
    /// Interaction logic for ChemotaxisFieldOfView.xaml: the path of the population's center of
    /// mass over the frames of Data.
    /// </summary>
    public partial class ChemotaxisFieldOfView : UserControl
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(List<ChemotaxisData>), typeof(ChemotaxisFieldOfView),
                new PropertyMetadata(null, (d, e) => ((ChemotaxisFieldOfView)d).UpdateChart()));

        public List<ChemotaxisData> Data
        {
            get { return (List<ChemotaxisData>)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public ChemotaxisFieldOfView()
        {
            InitializeComponent();
        }

        private void UpdateChart()
        {
            var path = new ChartValues<ObservablePoint>();
            if (Data != null)
            {
                foreach (var data in Data)
                {
                    path.Add(new ObservablePoint(data.CenterOfMass.X, data.CenterOfMass.Y));
                }
            }
            // The whole series collection is replaced on each update, so a null Data leaves an
            // empty line series.
            chart.Series = new SeriesCollection { new LineSeries { Title = "Center of mass", Values = path, LineSmoothness = 0 } };
        }
    }

    public struct ChemotaxisData
    {
        public RENRIVAN.HstudioNG.Models.Legacy.ModelFrame Frame { get; private set; }
        public Point Motility { get; private set; }
        public double AccumulatedCellDistance { get; private set; }
        public double AccumulatedPopulationDistance { get; private set; }
        public Point CenterOfMass { get; private set; }
        public double MotilityMagnitude
        {
            // Euclidean length of Motility, e.g. (3, 4) gives 5.
            get { return Math.Sqrt(Math.Pow(Motility.X, 2) + Math.Pow(Motility.Y, 2)); }
        }
        public Point ForwardMigrationIndex
        {
            get
            {
                Point point =new Point() ;
                // Each axis of CenterOfMass is divided by the accumulated population distance,
                // e.g. (6, 8) over 20 gives (0.3, 0.4); a zero or negative distance returns (0,
                // 0).
                if ((AccumulatedPopulationDistance) > 0)
                {
                    point.X= (CenterOfMass.X / AccumulatedPopulationDistance);
                    point.Y = (CenterOfMass.Y / AccumulatedPopulationDistance);
                }
                return point;
            }
        }
        public DateTime PrevDateTime { get; private set; }
        public double Directness
        {
            get
            {
                double directness = 0;
                double comMagnitude = Math.Sqrt(Math.Pow(CenterOfMass.X, 2) +
                                        Math.Pow(CenterOfMass.Y, 2));
                if ((AccumulatedPopulationDistance) > 0)
                {
                    // Straight-line distance of the center of mass over the path length, e.g. |(6,
                    // 8)| = 10 over 20 gives 0.5.
                    directness = (comMagnitude / (AccumulatedPopulationDistance));
                }
                return directness;
            }
        }
        public double MotilitySpeed
        {
            get
            {
                double motilitySpeed = 0;
                // With equal times the interval would be zero, so speed stays 0; otherwise
                // magnitude 5 over a 30-minute gap (18,000,000,000 ticks = 0.5 h) gives 10 per
                // hour.
                if (!PrevDateTime.Equals(Frame.CreateDateTime))
                {
                    motilitySpeed = MotilityMagnitude /
                                   TicksToHours(Frame.CreateDateTime.Ticks - PrevDateTime.Ticks);
                }
                return motilitySpeed;
            }
        }
        public ChemotaxisData(RENRIVAN.HstudioNG.Models.Legacy.ModelFrame frame, Point motility, Point centerOfMass)
        {
            this.Frame = frame;
            this.Motility = motility;
            this.CenterOfMass = centerOfMass;
            // With the previous time set to the frame's own time, MotilitySpeed of a record built
            // here is always 0, and both accumulated distances start at 0.
            this.PrevDateTime = frame.CreateDateTime; 
            this.AccumulatedPopulationDistance = 0;
            this.AccumulatedCellDistance = 0;
        }
        public ChemotaxisData(RENRIVAN.HstudioNG.Models.Legacy.ModelFrame frame, Point motility, Point centerOfMass,
                                                DateTime prevDateTime, double accPopDistance, double accCellDistance)
        {
            this.Frame = frame;
            this.Motility = motility;
            this.CenterOfMass = centerOfMass;
            this.PrevDateTime = prevDateTime;
            this.AccumulatedPopulationDistance = accPopDistance;
            this.AccumulatedCellDistance = accCellDistance;
        }
        double TicksToHours(long ticks)
        {
            // There are 10,000,000 ticks in a second and 3600 seconds in an hour.
            return ((ticks / 10000000.0) / 3600.0);
        }
    }
}

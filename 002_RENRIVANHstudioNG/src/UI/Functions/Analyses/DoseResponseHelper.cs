/*
 * Computes axis ranges for a dose-response graph from per-timepoint data series, and builds a
 * timepoint list for display. SetupDoseResponseGraphAxes calls GetAxesLimits, turns the X limits
 * into base-10 logarithms, and rounds the Y maximum up with GetGraphResidual before adding a 5%
 * margin. GetTimeline stands apart and pairs each timepoint with the first one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
	public class DoseResponseHelper
	{
		/// <summary>
		/// Returns (minX, maxX, minY, maxY, graphMinX). As percent of control, each series is
		/// scaled so its dose-0 point becomes 100, and series with no nonzero dose-0 point are
		/// skipped. minY is always 0. graphMinX is a tenth of the smallest nonzero dose, e.g. doses
		/// 0, 0.5 and 5 give 0.05, or 0.1 when there is no nonzero dose.
		/// </summary>
		public static Tuple<double, double, double, double, double> GetAxesLimits(
			Dictionary<Timepoint, VMDataseries> dataseriesDictionary, bool showAsPercentageControl)
		{
			double minX = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			double minY = 0;
			double minDoseValue = double.MaxValue;
			double graphMinX = double.MaxValue;

			foreach (KeyValuePair<Timepoint, VMDataseries> dataseries in dataseriesDictionary)
			{
				VMDataseries dataSeries = dataseries.Value;
				double zeroControl = 1;
				VMDataseriesDataPoint control = dataSeries.Values.FirstOrDefault(v => v.XValue == 0);
				if (showAsPercentageControl && control != null && control.YValue != 0)
				{
					// Dividing by a hundredth of the control turns the control into 100, e.g.
					// control 200 and point 50 give 50 / 2 = 25.
					zeroControl = 0.01 * control.YValue;
				}
				if ((!showAsPercentageControl) || (showAsPercentageControl && control != null && control.YValue != 0))
				{
					foreach (VMDataseriesDataPoint dataPoint in dataSeries.Values)
					{
						maxY = (dataPoint.YValue / zeroControl) > maxY ? (dataPoint.YValue / zeroControl) : maxY;
						minX = dataPoint.XValue < minX ? dataPoint.XValue : minX;
						maxX = dataPoint.XValue > maxX ? dataPoint.XValue : maxX;
						if (dataPoint.XValue != 0)
						{
							minDoseValue = dataPoint.XValue < minDoseValue ? dataPoint.XValue : minDoseValue;
						}
					}
				}
			}

			graphMinX = minDoseValue != double.MaxValue ? 0.1 * minDoseValue : 0.1;

			return new Tuple<double, double, double, double, double>(minX, maxX, minY, maxY, graphMinX);
		}

		public static void SetupDoseResponseGraphAxes(VMDoseResponseGraph graph, DoseResponseDataseries dataseries)
		{
			Tuple<double, double, double, double, double> axesLimits = GetAxesLimits(dataseries.DoseResponseDataseriesDictionary,
				graph.ShowPercentageControl);

			graph.XAxisMin = Math.Round(Math.Log(axesLimits.Item5, 10), 5);
			// A largest dose of 0 would give an infinite logarithm, so the maximum falls back to
			// the same value as the minimum.
			graph.XAxisMax = axesLimits.Item2 == 0 ? Math.Round(Math.Log(axesLimits.Item5, 10), 5) : Math.Log(axesLimits.Item2, 10);
			graph.YAxisMin = axesLimits.Item3;
			graph.YAxisMax = GetGraphResidual(axesLimits.Item4);
			// The same position as XAxisMin, but not rounded.
			graph.ZeroControlApproximation = Math.Log(axesLimits.Item5, 10);
			graph.YAxisMax *= 1.05;
			graph.YAxisTitle = graph.ShowPercentageControl ? "No. of cells [% of control]" : "No. of cells [cells/cm²]";
		}

		/// <summary>
		/// Rounds value up to a multiple of the largest power of ten not above it. For example, 347
		/// stops at base10 100 and gives ceil(3.47) * 100 = 400; values below 10 round up to a
		/// whole number, e.g. 0.3 gives 1.
		/// </summary>
		public static double GetGraphResidual(double value)
		{
			bool found = false;
			int base10 = 1;

			while (!found)
			{
				if ((value) / (base10 * 10) < 1)
				{
					found = true;
				}
				else
				{
					base10 *= 10;
				}
			}
			return Math.Ceiling(value / (base10)) * (base10);
		}

		/// <summary>
		/// Needs at least one timepoint, because First() has no element to return on an empty list.
		/// </summary>
		public static ObservableCollection<VMTimepoint> GetTimeline(List<Timepoint> timepoints)
		{
			ObservableCollection<VMTimepoint> timeline = new ObservableCollection<VMTimepoint>();
			Timepoint firstTimepoint = timepoints.First();
			foreach (Timepoint timePoint in timepoints)
			{
				timeline.Add(new VMTimepoint(timePoint, firstTimepoint));
			}
			return timeline;
		}
	}
}

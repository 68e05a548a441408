namespace RENRIVAN.HstudioNG.Models.Experiments.Sampling {

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;

	/// <summary>
	/// Places frames at random inside the capture region, keeping them from overlapping where the
	/// region has room.
	/// </summary>
	public class RandomSampling : ISampling {
		private const int MaxTries = 1000;
		private readonly Random mRandom;

		/// <summary>
		/// Raised by DisplaySampling with the positions to show, one list per region.
		/// </summary>
		public event Action<List<List<Point>>> DisplayRequested;

		public RandomSampling(Random random = null) {
			mRandom = random ?? new Random();
		}

		/// <summary>
		/// The count is the fraction of the region's area divided by the frame area, rounded, and
		/// at least 1 for a positive fraction.
		/// </summary>
		public List<Point> GetSamplePositions(CaptureRegionProperties region, double samplingFraction, SamplingMethod method) {
			double area = region.Shape == ActiveAreaShape.ACTIVESHAPE_RECTANGULAR ? region.Width * region.Height : Math.PI * region.Width * region.Height / 4;
			int count = (int)Math.Round(samplingFraction * area / (region.FrameWidth * region.FrameHeight));
			return GetSamplePositions(region, samplingFraction > 0 ? Math.Max(count, 1) : 0, method);
		}

		/// <summary>
		/// Returns fewer positions only when the region cannot hold a frame at all.
		/// </summary>
		public List<Point> GetSamplePositions(CaptureRegionProperties region, int numSamples, SamplingMethod method) {
			var points = new List<Point>();
			for (int i = 0; i < numSamples; i++) {
				Point? point = FindFreePosition(region, points);
				if (point == null) {
					break;
				}
				points.Add(point.Value);
			}
			return points;
		}

		/// <summary>
		/// A position that overlaps one of the others is replaced by a free random one; when there
		/// is none, it stays where it is.
		/// </summary>
		public Point MoveSamplePosition(Point movePoint, List<Point> otherPoints, CaptureRegionProperties region) {
			if (!Overlaps(movePoint, otherPoints, region)) {
				return movePoint;
			}
			return FindFreePosition(region, otherPoints) ?? movePoint;
		}

		public void DisplaySampling(List<List<Point>> positionsLists) {
			DisplayRequested?.Invoke(positionsLists);
		}

		/// <summary>
		/// A free spot is preferred; after MaxTries the last spot inside the region is taken even
		/// if it overlaps.
		/// </summary>
		private Point? FindFreePosition(CaptureRegionProperties region, List<Point> others) {
			Point? inside = null;
			for (int i = 0; i < MaxTries; i++) {
				var p = new Point((mRandom.NextDouble() - 0.5) * region.Width, (mRandom.NextDouble() - 0.5) * region.Height);
				if (!region.ContainsFrame(p.X, p.Y)) {
					continue;
				}
				inside = p;
				if (!Overlaps(p, others, region)) {
					return p;
				}
			}
			return inside ?? (region.ContainsFrame(0, 0) ? new Point(0, 0) : (Point?)null);
		}

		private static bool Overlaps(Point p, List<Point> others, CaptureRegionProperties region) {
			return others.Any(o => Math.Abs(o.X - p.X) < region.FrameWidth && Math.Abs(o.Y - p.Y) < region.FrameHeight);
		}
	}
}

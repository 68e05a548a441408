/*
 * Declares a workspace that tracks the selected database, project, group and frame. It raises an
 * event when a project, group or frame is selected, and exposes lists of all, selected and checked
 * frames. A workspace can select a frame by GUID or an experiment asynchronously, and it is
 * disposable. The file also holds shared types: a float 3D point, track-dependence and cell
 * beginning and ending enums, reconstruction settings, and delegates that convert points between
 * real and visual coordinates.
 */
namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio {
	using System;
	using System.Collections.Generic;

	using RENRIVAN.HstudioNG.Models.Experiments;
	using RENRIVAN.HstudioNG.UI.Framework.Legacy;

	public interface IWorkspace : IDisposable {
		event Action<VMProject> ProjectSelected;
		event Action<VMGroup> GroupSelected;
		event Action<VMFrame> FrameSelected;

		VMImageDB Database { get; set; }
		VMProject SelectedProject { get; set; }
		VMGroup SelectedGroup { get; set; }
		VMFrame SelectedFrame { get; set; }
		bool HasSelectedFrame { get; }

		List<VMFrame> Frames { get; }
		bool HasFrames { get; }
		List<VMFrame> SelectedFrames { get; }
		List<VMFrame> CheckedFrames { get; }
		bool HasCheckedFrames { get; }

		void SelectFrameByFrameGUID (Guid guid);
		System.Threading.Tasks.Task SelectExperimentAsync (Experiment experiment);
	}

	public struct Point3D {
		public float X;
		public float Y;
		public float Z;
	}

	internal delegate System.Windows.Point RealToVisualDelegate (System.Windows.Point real);

	public enum TrackDependence {
		TrackToExist, Neutral, TrackNotToExist
	}

	public enum TrackedCellBeginning {
		NORMAL, CUT_BEGINNING, BEGINNING_AFTER_DIVISION
	}

	public enum TrackedCellEnding {
		STAYS_UNTIL_END, DIVIDES, VANISHES, MIGRATES_OUT_OF_FRAME, CUT_END
	}

	public struct UserCalculationSettings {
		public bool reconstructionAutoFocus;
		public double reconstructionFocalDistance;
		public double hologramImageMinSizeFocalDistance;
		public double hologramImageMaxSizeFocalDistance;
		public double hologramRelativeCenterX;
		public double hologramRelativeCenterY;
		/// <summary>
		/// As a bool?, this field can hold null as a third state besides true and false.
		/// </summary>
		public bool? useBackgroundHologram;
		public RENRIVAN.Common.ChannelOptions channelOption;
		public RENRIVAN.Common.Channels channel;
	}

	internal delegate System.Windows.Point VisualToRealDelegate (System.Windows.Point visual);
}

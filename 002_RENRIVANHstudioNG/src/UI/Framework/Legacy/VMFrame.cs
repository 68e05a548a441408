using System;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Framework.Legacy
{
	/// <summary>
	/// Frame view model
	/// </summary>
	/// <remarks>
	/// Added on top of ModelFrame for app user interaction
	/// </remarks>
	public class VMFrame : VMBase, IDisposable
	{
		public ModelFrame Model { get; private set; }


		// Created only on-demand, because often the group is already supplied in constructor by parent,
		// and if not it is not always used
		private VMGroup mGroup;
		/// <summary>
		/// Ownership flag: Dispose only disposes a group created here. A group passed in by the
		/// parent belongs to the parent.
		/// </summary>
		private bool mGroupCreated = false;
		public VMGroup Group
		{
			get
			{
				if (mGroup == null)
				{
					mGroup = new VMGroup(Model.Group);
					mGroupCreated = true;
				}
				return mGroup;
			}
		}


		public int ID { get { return Model.ID; } }
		public Guid GUID { get { return Model.GUID; } }
		public int Number { get { return Model.Number; } }
		public string CreateDateTime { get { return Model.CreateDateTime.ToString(); } }
		public bool Mark
		{
			get { return Model.Mark; }
			// No local copy is kept, and the getter always reads the model. The binding refreshes
			// only through the model's FrameChanged event.
			set { Model.SaveMark(value); }
		}
		public string Comment
		{
			get { return Model.Comment; }
			set { Model.SaveComment(value); }
		}
		public Guid Take { get { return Model.Take; } }
		public int TimePoint { get { return Model.TimePoint; } }
		public bool HasVesselInfo { get { return !string.IsNullOrEmpty(Model.VesselName); } }
		public string VesselInfo
		{
			get
			{
				string info = VesselName;
				if (!string.IsNullOrEmpty(VesselWellName))
					info += " (Well " + VesselWellName + ")";
				return info;
			}
		}
		public string VesselName { get { return Model.VesselName; } }
		public int VesselWellID { get { return Model.WellID; } }
		private string mVesselWellName;
		public string VesselWellName
		{
			get { return mVesselWellName; }
		}
		public bool HasHardwareInfo { get { return !string.IsNullOrEmpty(Model.Product); } }
		public string HardwareInfo
		{
			get
			{
				string info = Model.Product;
				// The serial is appended only when above 0, and the stage serial only inside it.
				// For example, "Imager" with serial 1234 and stage 56 gives "Imager (s/n 1234,
				// stage 56)". With serial 0 it gives just "Imager".
				if (Model.ProductSerial > 0)
				{
					info += " (s/n " + Model.ProductSerial;
					if (Model.ProductStageSerial > 0)
						info += ", stage " + Model.ProductStageSerial;
					info += ")";
				}
				return info;
			}
		}
		public string HardwareProduct { get { return Model.Product; } }
		public int HardwareSerial { get { return Model.ProductSerial; } }
		public int HardwareStageSerial { get { return Model.ProductStageSerial; } }
		public bool HasSoftwareInfo { get { return !string.IsNullOrEmpty(Model.ProductSoftware); } }
		public string SoftwareInfo { get { return Model.ProductSoftware; } }

		public VMFrame(ModelFrame frame)
		{
			Model = frame;
			Model.FrameChanged += mModel_FrameChanged;
		}

		public VMFrame(ModelFrame frame, VMGroup group)
		{
			Model = frame;
			mGroup = group;
			Model.FrameChanged += mModel_FrameChanged;
		}

		/// <summary>
		/// Unsubscribing matters because the model's event holds a reference to this view model.
		/// Without it, the view model stays alive and keeps raising notifications.
		/// </summary>
		public void Dispose()
		{
			if (mGroupCreated && mGroup != null)
				mGroup.Dispose();
			Model.FrameChanged -= mModel_FrameChanged;
		}

		private void mModel_FrameChanged(ModelFrame frame, ModelFrame.FrameChange change, object arg)
		{
			// Only BasicData (comment, mark, date) refreshes the bindings. Other change kinds are
			// ignored here.
			if (change == ModelFrame.FrameChange.BasicData)
				NotifyAllPropertiesChanged();
		}

		/// <summary>
		/// Alternative image to show if there is no thumbnail to display.
		/// Use in XAML bindings like this (replacing null thumb with alternative image):
		/// <c>&lt;Image Source="{Binding Thumb, FallbackValue={x:Static frames:CVWFrame.NoThumbImage}}"/></c>
		/// </summary>
		public static readonly BitmapImage NoThumbImage = new BitmapImage(new Uri("pack://application:,,,/HMAppSuite;component/Resources/Images/nothumb.png"));
	}




	/// <summary>
	/// Utility extension methods for collections of CVWFrame, or its base type ModelFrame.
	/// </summary>
	/// <remarks>
	/// This is intended to be helpful methods, but with these extension methods we maintain a clean API that avoids these auxilliary utilities in
	/// the view models and models.
	/// </remarks>
	public static class VMFrames
	{
		/// <summary>
		/// Check if a frame is found in (i.e. is among) a list of frames.
		/// </summary>
		public static bool ContainsFrame(this System.Collections.Generic.IEnumerable<VMFrame> frames, VMFrame frame)
		{
			// Matches by GUID, not by reference, so a different VMFrame wrapping the same frame
			// counts as contained. A null frame throws.
			return VMFrames.Find(frames, frame.Model.GUID) != null;
		}

		/// <summary>
		/// Check if a frame GUID is found in (i.e. the frame is among) a list of frames.
		/// </summary>
		public static bool ContainsFrame(this System.Collections.Generic.IEnumerable<VMFrame> frames, Guid guid)
		{
			return VMFrames.Find(frames, guid) != null;
		}

		/// <summary>
		/// Find a frame with given GUId in a list of frames.
		/// </summary>
		/// <returns>
		/// The found frame, or null if no frame in the list has the given GUID.
		/// </returns>
		public static VMFrame Find(this System.Collections.Generic.IEnumerable<VMFrame> frames, Guid guid)
		{
			// Returns the first match. Returns null when there is no match or the list is empty.
			return frames.FirstOrDefault(f => f.Model.GUID == guid);
		}

		/// <summary>
		/// Get the ModelFrame list form a VMFrame list
		/// </summary>
		public static System.Collections.Generic.IEnumerable<ModelFrame> Models(this System.Collections.Generic.IEnumerable<VMFrame> frames)
		{
			// Lazy projection, evaluated only when enumerated.
			return frames.Select(f => f.Model);
		}

		/// <summary>
		/// Dispose all CVWFrame in a collection
		/// </summary>
		public static void DisposeAll(this System.Collections.Generic.IEnumerable<VMFrame> frames)
		{
			// Each frame disposes only a group it created itself, not one shared from a parent.
			foreach (VMFrame f in frames)
				f.Dispose();
		}

		/// <summary>
		/// Time interval between another, previous frame and this one, in seconds, calculated
		/// as the difference between the frame time stamps.
		/// </summary>
		/// <returns>
		/// Positive time interval from the previous frame to this one.
		/// &lt;0 or NaN if something went wrong (e.g. one of the time stamps cannot be read).
		/// </returns>
		public static double TimeInSecondsSince(this VMFrame frame, VMFrame previousFrame)
		{
			// Returns a negative value or NaN on failure, so check the result before using it as a
			// duration.
			return frame.Model.TimeInSecondsSince(previousFrame.Model);
		}
	}


}

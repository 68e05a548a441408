using System;
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;
using System.Linq;

namespace RENRIVAN.HstudioNG.UI.Framework.Legacy
{

	public class VMGroup : VMBase
	{
		public ModelGroup Model { get; private set; }

		// Create on-demand, so we can avoid recursions in constructor and also don't create it unless needed
		private VMProject mProject;
		/// <summary>
		/// Same ownership rule as VMFrame.Group: only a project created here is disposed.
		/// </summary>
		private bool mProjectCreated = false;
		public VMProject Project
		{
			get
			{
				if (mProject == null)
				{
					mProject = new VMProject(Model.Project);
					mProjectCreated = true;
				}
				return mProject;
			}
		}


		public int ID { get { return Model.ID; } }

		public string Name
		{
			get { return Model.Name; }
			// Unchanged names skip the model call, so rebinding the same text does not rename.
			set { if (value != Model.Name) Model.Rename(value); }
		}



		public string DateTime { get { return Model.CreateDateTime.ToString("g"); } }

		/// <summary>
		/// Queries the model on every read, including every refresh after Model_Updated.
		/// </summary>
		public string FrameCountString { get { return Model.GetFrameCount().ToString(); } }

		public VMGroup(ModelGroup model)
		{
			Model = model;
			Model.Updated += Model_Updated;
		}
		public VMGroup(ModelGroup model, VMProject project)
		{
			Model = model;
			mProject = project;
			Model.Updated += Model_Updated;
		}

		public void Dispose()
		{
			if (mProjectCreated && mProject != null)
				mProject.Dispose();
			Model.Updated -= Model_Updated;
		}

		/// <summary>
		/// Get frames
		/// </summary>
		/// <returns>
		/// A list of frames, sorted with ascending time stamps. There is no absolute guarante that
		/// the frames can actually be found in the database (they might be missing, so opening
		/// them will result in an exception)
		/// </returns>
		public List<VMFrame> GetFrames()
		{
			List<VMFrame> frames = new List<VMFrame>();
			// Each frame gets this group as its parent. Disposing the frames therefore never
			// disposes this group.
			foreach (var frame in Model.GetFrames().OrderBy((g) => g.CreateDateTime)) // All frames are on one HD, be strict with ascending time stamps
				frames.Add(new VMFrame(frame, this));
			return frames;
		}
		private void Model_Updated()
		{
			// ID and Project are not refreshed.
			NotifyPropertyChanged("Name");
			NotifyPropertyChanged("DateTime");
			NotifyPropertyChanged("FrameCountString");
		}
	}

}

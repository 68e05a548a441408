using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework.Legacy
{
	/// <summary>
	/// ViewModel of one segmented cell of a frame. The outline visualizers bind to Color and
	/// IsHighlighted; Tag carries what a function attaches to the cell (tracking info etc.).
	/// </summary>
	public class VMCell : VMBase
	{
		private Color mColor = Colors.Yellow;
		private bool mIsHighlighted;
		private object mTag;

		public ModelCell Model { get; private set; }

		public Color Color
		{
			get { return mColor; }
			set { SetProperty(ref mColor, value); }
		}

		public bool IsHighlighted
		{
			get { return mIsHighlighted; }
			set { SetProperty(ref mIsHighlighted, value); }
		}

		public object Tag
		{
			get { return mTag; }
			set { SetProperty(ref mTag, value); }
		}

		public VMCell(ModelCell model)
		{
			Model = model;
		}
	}
}

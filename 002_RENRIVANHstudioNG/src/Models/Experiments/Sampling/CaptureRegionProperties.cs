namespace RENRIVAN.HstudioNG.Models.Experiments.Sampling {

	/// <summary>
	/// The area that capture positions are sampled in, centred on (0,0), and the size of one
	/// captured frame, all in mm.
	/// </summary>
	public class CaptureRegionProperties {
		public ActiveAreaShape Shape { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public double FrameWidth { get; set; }
		public double FrameHeight { get; set; }

		/// <summary>
		/// True when a frame centred at (x,y) lies wholly inside the region.
		/// </summary>
		public bool ContainsFrame(double x, double y) {
			double hw = (Width - FrameWidth) / 2;
			double hh = (Height - FrameHeight) / 2;
			if (hw < 0 || hh < 0) {
				return false;
			}
			if (Shape == ActiveAreaShape.ACTIVESHAPE_RECTANGULAR) {
				return System.Math.Abs(x) <= hw && System.Math.Abs(y) <= hh;
			}
			// Round: the frame corner farthest from the centre must stay inside the ellipse.
			double cx = System.Math.Abs(x) + FrameWidth / 2;
			double cy = System.Math.Abs(y) + FrameHeight / 2;
			return (cx * cx) / (Width * Width / 4) + (cy * cy) / (Height * Height / 4) <= 1;
		}
	}
}

/*
 * Pairs a geometry with the brush used to draw it; both are set in the constructor and stay
 * writable afterwards without change notification.
 */
using System.Windows.Media;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
	public class VMDoseWellGeometry : VMBase
	{
		public Geometry DoseWellGeometry { get; set; }
		public Brush Brush { get; set; }

		public VMDoseWellGeometry(Geometry doseWellGeometry, Brush brush)
		{
			DoseWellGeometry = doseWellGeometry;
			Brush = brush;
		}
	}
}

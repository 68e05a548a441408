/*
 * Overlay layer for the 3D frame viewer, with an image source, a tint colour and a Y position, and
 * change notification.
 */
namespace RENRIVAN.HstudioNG.UI.Framework.Legacy.FrameViewer3D {
	using System.ComponentModel;

	using RENRIVAN.Common;

	public interface IFrameViewer3DOverlayImage : INotifyPropertyChanged {
		IImageSource ImageSource { get; }
		System.Windows.Media.Color Tint { get; }
		float YPosition { get; }
	}
}

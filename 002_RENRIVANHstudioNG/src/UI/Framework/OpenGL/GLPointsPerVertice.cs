/*
 * Sequential layout fixes field order, so a Vertice packs as three floats and a VerticeColor as R,
 * G, B, A bytes.
 */
namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL {
	using System.Runtime.InteropServices;

	[StructLayout (LayoutKind.Sequential)]
	public struct Vertice {
		public float X;
		public float Y;
		public float Z;
	}

	[StructLayout (LayoutKind.Sequential)]
	public struct VerticeColor {
		public byte R;
		public byte G;
		public byte B;
		public byte A;
	}
}

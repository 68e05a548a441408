/*
 * Declares integer-backed option enums for output matrix kind, scaling, value kind and autofocus
 * method, and opaque fixed-size structs marked as native C++ classes. Each struct's byte length
 * comes only from its StructLayout Size; the single private field gives the layout its element
 * type but covers just the first bytes. Managed code cannot read or set the struct contents
 * through these declarations.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RENRIVAN.ImageReconstruct {
	/// <summary>
	/// Members carry explicit consecutive values from 0 to 0x0D, so casting an int in that range
	/// yields a named member.
	/// </summary>
	public enum OutputMatrixTypes : int {
		IMAGE = 0x00000000,
		FFT = 0x00000001,
		UNCUT = 0x00000002,
		CUT = 0x00000003,
		AFCUT = 0x00000004,
		AFUNCUT = 0x00000005,
		FFT2 = 0x00000006,
		PSF = 0x00000007,
		HOLOGRAM = 0x00000008,
		SPECTRAL = 0x00000009,
		PREPARED = 0x0000000A,
		PARAMETERFINDER = 0x0000000B,
		RECONSTRUCTIONRESULT = 0x0000000C,
		USERDEFINED = 0x0000000D,
	}
	public enum OutputScaleTypes : int {
		LIN = 0x00000000,
		LOG = 0x00000001,
	}

	public enum OutputValueTypes : int {
		PHASE = 0x00000000,
		AMPLITUDE = 0x00000001,
		DIC = 0x00000002,
		Alpha = 0x00000003,
		Beta = 0x00000004,
		Gamma = 0x00000005,
		Delta = 0x00000006,
		ROUGHNESS = 0x00000007,
		INTENSTIY = 0x00000008,
		REALPART = 0x00000009,
		IMAGINARYPART = 0x0000000A,
		NONE = 0x0000000B,
		MASONBRINKUPDATED = 0x0000000C,
	}

	/// <summary>
	/// Values start at 1, so default(AutoFocusTypes), which is 0, matches no named member.
	/// </summary>
	public enum AutoFocusTypes : int {
		AF1 = 0x00000001,
		AF2 = 0x00000002,
		ASM = 0x00000003,
		TENEMBAUM = 0x00000004,
		MINENTROPYLOW = 0x00000005,
		MBTMINENTROPYLOW = 0x00000006,
	}
}

// ====================== Types ======================

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct LMatrix {
	/// <summary>
	/// The struct occupies 16 bytes although the long field spans only 8.
	/// </summary>
	private long data;
}
[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
public struct LOutputMatrixSelection {
	private int data;
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public struct LFFTFilterParams {
	private long data;
}
[StructLayout(LayoutKind.Sequential, Size = 136)]
[NativeCppClass]
public struct LReconstructionBuildParams {
	private long data;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public struct LReconstructionResult {
	/// <summary>
	/// Sized at 16 bytes, twice the width of its double field.
	/// </summary>
	private double data;
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal struct LAutoFocusResult {
	private long data;
}

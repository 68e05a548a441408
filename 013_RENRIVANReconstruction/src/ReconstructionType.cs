namespace RENRIVAN.Reconstruction
{
    /// <summary>
    /// Fresnel halves the hologram size during preparation; ASM scales it by the magnification.
    /// FDIFFRACT (Fresnel diffraction) and RingBased are the names 002 uses: both reconstruct the
    /// curved (ring) wave of the M4 by Fresnel, with the min- and max-size calibration they carry.
    /// </summary>
    public enum ReconstructionType { FRESNEL, ASM, FDIFFRACT = FRESNEL, RingBased = FRESNEL }
}

namespace RENRIVAN.Reconstruction
{
    /// <summary>
    /// Fresnel halves the hologram size during preparation; ASM scales it by the magnification.
    /// FDIFFRACT (Fresnel diffraction) and RingBased are the names 002 uses for the two methods.
    /// </summary>
    public enum ReconstructionType { FRESNEL, ASM, FDIFFRACT = FRESNEL, RingBased = ASM }
}

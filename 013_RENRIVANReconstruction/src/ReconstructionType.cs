namespace RENRIVAN.Reconstruction
{
    /// <summary>
    /// Fresnel halves the hologram size during preparation; ASM scales it by the magnification.
    /// </summary>
    public enum ReconstructionType { FRESNEL, ASM }
}

namespace BelleNex
{
    /// <summary>
    /// The values follow declaration order, starting at 0. Inserting a member renumbers every
    /// member after it.
    /// </summary>
    public enum ChannelOptions
    {
        None,
        Phase,
        Amplitude,
        DIC,
        TESTA,
        TESTB,
        TESTC,
        TESTD,
        Roughness
    }

     public enum ProductCodes
    {
        NONE,
        NOHW,
        M2, 
        M3, 
        TREX, 
        M4, 
        M3_2
    }

    public enum Channels
    {
        None,
        HologramCut,
        HologramUncut,
        HologramFFT,
        HologramRaw,
        HologramFFT2,
        HologramPSF,
        PhaseContrast
    }

    public enum ImagingMethods
    {
        None,
        Holographic,
        PhaseContrast,
        Fluorescence
    }
}

/*
 * Declares the channel value options, product codes, channels and imaging methods as enumerations;
 * several members are aliases sharing another member's value, so they compare equal and
 * Enum.ToString may print either name.
 */
namespace RENRIVAN.Common
{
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
        Roughness,
        Average,
        IntegratedImage,
        Normal,
        Single,
        PhaseMagnitude,
        AmplitudeMagnitude,
        DICMagnitude,
        TestAMagnitude,
        Hologram_Intensity,
        /// <summary>
        /// Members without an initializer take the previous value plus one, so inserting a member
        /// shifts the integers of every later one.
        /// </summary>
        Undefined,
        RAW,
        UNSIGNED,
        RED,
        MAGENTA,
        YELLOW,
        GRAY,
        NONE = None,
        // The reconstruction's value selections under the names the feed sends.
        CYAN = Phase,
        GREEN = Amplitude,
        /// <summary>
        /// A member added after this one without an initializer would get IntegratedImage plus one,
        /// which is 11, the same value as Normal.
        /// </summary>
        BLUE = IntegratedImage
    }

     public enum ProductCodes
    {
        NONE,
        NOHW,
        M2, 
        M3, 
        TREX, 
        M4, 
        M3_2,
        Universal,
        SpectroLive,
        SpectroGo,
        C11866,
        ImagingSourceRolling,
        HoloMonitorM4 = M4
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
        PhaseContrast,
        Holographic,
        HolographicUncut,
        Camera,
        Axial,
        Fluorescence,
        Fluorescence2,
        Pattern,
        RED,
        SUM,
        PARAMETERFINDER,
        USERDEFINED,
        // The same channels under the names other parts use.
        GRAY = Holographic,
        RECONSTRUCTED = Camera,
        SPECTRAL = Axial,
        PREPARED = HolographicUncut,
        Holography = Holographic,
        Hologram = Holographic,
        FLS_A = Fluorescence,
        FLS_B = Fluorescence2,
        Red = RED
    }

    /// <summary>
    /// Holographic is 1 here but 8 in Channels, so converting between the two by integer does not
    /// keep names.
    /// </summary>
    public enum ImagingMethods
    {
        None,
        Holographic,
        PhaseContrast,
        Fluorescence
    }
}

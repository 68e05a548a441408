namespace RENRIVAN.ImageDatabase
{
    /// <summary>
    /// Specifies the format of a stored floating point matrix image.
    /// </summary>
    public enum ImageDBFloatMatrixStorageMethod
	{
        /// <summary>
        /// Png8 has no description, unlike the other members.
        /// </summary>
        Png8,
        /// <summary>
        /// A 16-bit two channel PNG. The channels contain a 16-bit representation of the floating point matrix (high word and low word).
        /// </summary>
        Png16,
        /// <summary>
        /// The matrix is stored as raw floating point values. It is not suitable to be stored with an SQL database and
        /// its intended use is for the Physiotherapy console application.
        /// </summary>
        Raw,
        /// <summary>
        /// The name callers use for Png8.
        /// </summary>
        Compact = Png8,
        /// <summary>
        /// The name callers use for Png16.
        /// </summary>
        Extended = Png16,
        /// <summary>
        /// The name callers use for Raw.
        /// </summary>
        Standard = Raw
    }


    /// <summary>
    /// Defines the format of an image to select when retrieving.
    /// </summary>
    public enum ImageDBImageObjectFormats
	{
        /// <summary>
        /// Retrieve a normal float map image.
        /// </summary>
        FloatMatrix,
        /// <summary>
        /// Retrieve the principal large float map image.
        /// </summary>
        LargeFloatMatrix,
        /// <summary>
        /// Retrieve a downscaled image specifically for viewing.
        /// </summary>
        BitmapSource
    }


    /// <summary>
    /// Differentiates between normal database images (input ImageObjects) and exported images (output ImageObjects).
    /// </summary>
    public enum ImageDBType
	{
        /// <summary>
        /// No image type is specified.
        /// </summary>
        None,
        /// <summary>
        /// A normal input image.
        /// </summary>
        Standard,
        /// <summary>
        /// A output image that has been exported.
        /// </summary>
        Export,
        /// <summary>
        /// A backup image
        /// </summary>
        Backup,
        /// <summary>
        /// The name callers use for Standard when creating a main database.
        /// </summary>
        Main = Standard
    }
}

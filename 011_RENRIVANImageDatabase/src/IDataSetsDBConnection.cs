namespace RENRIVAN.ImageDatabase
{
    /// <summary>
    /// A connection to the data set database (Experiments.db) of an older recording.
    /// </summary>
    public interface IDataSetsDBConnection
    {
        /// <summary>
        /// The camera pixel size, in micrometres, the recording was made with.
        /// </summary>
        double GetCameraPixelSizeUm();
    }
}

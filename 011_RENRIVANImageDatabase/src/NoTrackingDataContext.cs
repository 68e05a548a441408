namespace RENRIVAN.ImageDatabase
{
    using System.Data;

    /// <summary>
    /// A read-only <see cref="DataClassesDataContext"/>: object tracking is off, so rows read through
    /// it are not watched for changes and cannot be submitted back.
    /// </summary>
    public class NoTrackingDataContext : DataClassesDataContext
    {
        public NoTrackingDataContext(IDbConnection connection) :
            base(connection)
        {
            this.ObjectTrackingEnabled = false;
        }
    }
}

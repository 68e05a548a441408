namespace RENRIVAN.Common.Log
{
    /// <summary>
    /// A log that text is written to.
    /// </summary>
    public interface ILogWriter
    {
        void Write(string value);
        void WriteLine(string value);
    }
}

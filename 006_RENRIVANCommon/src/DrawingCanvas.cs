namespace RENRIVAN.Common
{
    /// <summary>
    /// The drawing canvas under the name the RENRIVAN.Common XAML uses.
    /// </summary>
    public class DrawingCanvas : BelleNex.DrawingCanvas
    {
    }
}

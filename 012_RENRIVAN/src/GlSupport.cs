namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace OpenGL
    {
      // Support class for OpenGL.
      public class GlSupport
      {
        /// <summary>
        /// Holds no state; the constructor does nothing.
        /// </summary>
        public GlSupport()
        {
        }
      }
    }
  }
}

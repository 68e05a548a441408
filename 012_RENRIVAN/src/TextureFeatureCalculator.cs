namespace RENRIVAN
{
  namespace ImageProcessing
  {
    public class TextureFeatureCalculator
    {
      public TextureFeatureCalculator()
      {
      }

      /// <summary>
      /// Values are fixed at 0 and 1, so stored or passed numbers keep their meaning.
      /// </summary>
      public enum GlcmDirections
      {
        GLCM_DIRECTIONS_ALL = 0,
        GLCM_DIRECTIONS_DIAGONAL_LR = 1
      }
    }
  }
}

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace MachineLearning
    {
      /// <summary>
      /// Has no state; the constructor does nothing.
      /// </summary>
      public class MachineLearningHelper
      {
        public MachineLearningHelper()
        {
        }
      }
    }
  }
}

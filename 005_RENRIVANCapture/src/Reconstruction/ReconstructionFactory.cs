/*
 * Implements IReconstructionFactory by creating a new HolographicReconstructor on every call.
 */
using RENRIVAN.Reconstruction;
using RENRIVAN.UIBase;

namespace RENRIVAN.Capture.Reconstruction
{
    public class ReconstructionFactory : IReconstructionFactory
    {
        public HolographicReconstructor NewReconstructor()
        {
            return new HolographicReconstructor();
        }
    }
}

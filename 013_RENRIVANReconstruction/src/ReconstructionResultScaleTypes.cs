/*
 * Lists the two scale types, LIN and LOG, that a request can choose for its result.
 */
namespace RENRIVAN.Reconstruction
{
    public enum ReconstructionResultScaleTypes { LIN, LOG }
}

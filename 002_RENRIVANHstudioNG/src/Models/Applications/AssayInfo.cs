/*
 * Maps each AssayType value to a new descriptor object and classifies types as in-depth or not.
 * FromType builds a fresh instance on every call, so two calls never share a descriptor. An enum
 * value without a case, such as an integer cast to AssayType, throws. IsInDepthAssay is a pure
 * check on three types.
 */
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public static class AssayInfo
    {
        public static IAssayInfo FromType(AssayType type)
        {
            // Each named value, Unknown included, has its own case and descriptor class instead of
            // falling through to default.
            switch (type)
            {
                case AssayType.Proliferation:
                    return new ProliferationAssayInfo();
                case AssayType.Motility:
                    return new MotilityAssayInfo();
                case AssayType.CellQC:
                    return new CellQCAssayInfo();
                case AssayType.CellCount:
                    return new CellCountAssayInfo();
                case AssayType.DoseResponse:
                    return new DoseResponseAssayInfo();
                case AssayType.ImmuneCellActivation:
                    return new ImmuneCellActivationAssayInfo();
                case AssayType.GeneralCapture:
                    return new GeneralCaptureAssayInfo();
                case AssayType.FluorescenceCapture:
                    return new FluorescenceCaptureAssayInfo();
                case AssayType.Tracking:
                    return new TrackingAssayInfo();
                case AssayType.Morphology:
                    return new MorphologyAssayInfo();
                case AssayType.WoundHealing:
                    return new WoundHealingAssayInfo();
                case AssayType.Unknown:
                    return new UnknownAssayInfo();
                default:
                    // This is reached for any value without a case, and the exception carries no
                    // message or parameter name.
                    throw new System.ArgumentException();
            }
        }

        public static bool IsInDepthAssay(AssayType type)
        {
            // True only for Tracking, Morphology and WoundHealing; every other type, Unknown
            // included, gives false.
            if (type == AssayType.Tracking || type == AssayType.Morphology || type == AssayType.WoundHealing)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
    }
}

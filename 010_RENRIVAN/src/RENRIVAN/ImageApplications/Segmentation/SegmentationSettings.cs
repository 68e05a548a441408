/*
 * Plain data holders for segmentation: parameter settings, a list of manual steps, threshold
 * method names and debug images. Copy gives a settings object whose step list and steps can be
 * changed without touching the original. Manual steps compare by value through their operators.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.ImageApplications.Segmentation
{
    public class SegmentationManualStep
    {
        public SegmentationManualStepType type;
        public List<ushort> pars;

        /// <summary>
        /// Builds a new parameter list, so edits to the copy do not reach the source step; a null
        /// step or list throws.
        /// </summary>
        public SegmentationManualStep(SegmentationManualStep s)
        {
            type = s.type;
            pars = new List<ushort>(s.pars.Count);
            for (int p = 0; p < s.pars.Count; p++)
                pars.Add(s.pars[p]);
        }

        /// <summary>
        /// Starts with an empty parameter list and the default step type.
        /// </summary>
        public SegmentationManualStep()
        {
            pars = new List<ushort>();
        }

        /// <summary>
        /// Value comparison by type and parameters in order; Equals and GetHashCode keep reference
        /// semantics, so collection lookups such as List.Contains do not use it.
        /// </summary>
        public static bool operator ==(SegmentationManualStep s1, SegmentationManualStep s2)
        {
            // Covers the same instance and two nulls.
            if (object.ReferenceEquals(s1, s2)) return true;
            if (object.ReferenceEquals(s1, null) || object.ReferenceEquals(s2, null)) return false;

            if (s1.type == s2.type && s1.pars.Count == s2.pars.Count)
            {
                int p;
                for (p = 0; p < s1.pars.Count; p++)
                    if (s1.pars[p] != s2.pars[p])
                        break;

                // True only if the loop found no mismatch; two empty lists with the same type are
                // equal.
                return p >= s1.pars.Count;
            }
            return false;
        }

        public static bool operator !=(SegmentationManualStep s1, SegmentationManualStep s2)
        {
            return !(s1 == s2);
        }
    }

    public class SegmentationThreshMethodName
    {
        string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        SegmentationThresholdMethod method;
        public SegmentationThresholdMethod Method
        {
            get { return method; }
            set { method = value; }
        }
    }
    public class SegmentationSettings
    {
        public int preSmoothKernelSize;
        public SegmentationThresholdMethod threshMethod;
        public byte threshold;
        public int threshAutoLevel;
        public int threshOtsuOffset, threshOtsuBlockSize, threshOtsuBlockRange;
        public int threshAdaptiveMeanBlockSize, threshAdaptiveGaussianBlockSize, threshAdaptiveMeanCorrection, threshAdaptiveGaussianCorrection;
        public int threshDoubleThresholdRange, threshSmoothingKernelSize;
        public int threshMorphOpenKernelSize;
        public int markersInitialSmoothSize;
        public int markersOpenSize;
        public int markersCloseMarkersSize;
        public bool wsUsePresmoothedImage = false;
        public int roughnessWavinessKernelSize;
        public int filterMinAreaPxls; // this is pixels
        public float filterMinRawHeight;
        public double filterMinRawSum;
        public double perimeterPolyFitEpsilon;
        public int hullConvexityMorphCloseSize;

        public List<SegmentationManualStep> manualSteps;

        public SegmentationSettings()
        {
            manualSteps = new List<SegmentationManualStep>();
        }

        public SegmentationSettings Copy()
        {
            // MemberwiseClone copies every value field but would share the step list, so the list
            // is rebuilt below.
            SegmentationSettings s = (SegmentationSettings)MemberwiseClone();
            s.manualSteps = new List<SegmentationManualStep>(manualSteps.Count);
            for (int ims = 0; ims < manualSteps.Count; ims++)
                s.manualSteps.Add(new SegmentationManualStep(manualSteps[ims]));

            return s;
        }
    }


    public class SegmentationDebugImage
    {
        string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        byte[] data;
        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        int width, height;
        public int Width
        {
            get { return width; }
            set { width = value; }
        }
        public int Height
        {
            get { return height; }
            set { height = value; }
        }
    }

}

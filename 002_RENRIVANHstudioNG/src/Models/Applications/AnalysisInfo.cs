/*
 * Creates a new descriptor object for a given analysis type, one fresh instance per call. Assay
 * uses the descriptor's NameShort to name a newly created analysis document.
 */
using System;
using System.Security.Cryptography;

using OpenTK.Graphics.OpenGL;
using System.Windows;
using System.Windows.Controls;

using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;

using RENRIVAN.ImageDatabase;

using RENRIVAN.HstudioNG.Models.Applications.Info;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public static class AnalysisInfo
    {
        /// <summary>
        /// Every listed enum member, Unknown included, maps to its own descriptor class. Nothing is
        /// cached, so two calls with the same type return separate objects.
        /// </summary>
        public static IAnalysisInfo FromType(Analysis.AnalysisType type)
        {
            switch (type)
            {
                case Analysis.AnalysisType.Proliferation:
                    return new ProliferationAnalysisInfo();
                case Analysis.AnalysisType.Motility:
                    return new MotilityAnalysisInfo();
                case Analysis.AnalysisType.CellQC:
                    return new CellQCAnalysisInfo();
                case Analysis.AnalysisType.CellCount:
                    return new CellCountAnalysisInfo();
                case Analysis.AnalysisType.DoseResponse:
                    return new DoseResponseAnalysisInfo();
                case Analysis.AnalysisType.SingleMorphology:
                    return new SingleMorphologyAnalysisInfo();
                case Analysis.AnalysisType.ImmuneCellActivation:
                    return new ImmuneCellActivationAnalysisInfo();
                case Analysis.AnalysisType.Unknown:
                    return new UnknownAnalysisInfo();
            }

            // Reached only for a value with no case above, such as an integer cast to the enum
            // outside its listed members.
            throw new ArgumentException();
        }
    }
}

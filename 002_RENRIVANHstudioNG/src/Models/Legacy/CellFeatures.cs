/*
 * Maps cell features to display names and units, and computes a single cell's value and the
 * minimum, maximum and average over a group of cells. The names table feeds Name and NameAndUnit,
 * and a feature missing from it falls back to its enum name. The statistics read each cell's
 * Features by indexer and return 0 for an empty sequence instead of letting the LINQ Min, Max or
 * Average throw.
 */
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// Display names, units and statistics of the cell features.
    /// </summary>
    public static class CellFeatures
    {
        /// <summary>
        /// Features measured along one image axis in pixels; multiplied by the frame's µm per
        /// pixel they give µm. AREAPXL is not among them, since an area scales by its square.
        /// </summary>
        public static readonly CellFeature[] PxlFeatures = new CellFeature[]
        {
            CellFeature.PEAKX,
            CellFeature.PEAKY,
            CellFeature.CENTROIDXPXL,
            CellFeature.CENTROIDYPXL,
            CellFeature.PERIMETERPXL,
            CellFeature.BOXEDCENTERX,
            CellFeature.BOXEDCENTERY,
            CellFeature.BOXEDLENGTHPXL,
            CellFeature.BOXEDBREADTHPXL
        };

        /// <summary>
        /// Each entry holds the display name at index 0 and the unit at index 1, and a null unit
        /// means the value has none. Pixel and µm variants share a name and differ only in unit:
        /// AREAPXL and AREAUM2 are both "Area".
        /// </summary>
        private static readonly Dictionary<CellFeature, string[]> mNames = new Dictionary<CellFeature, string[]>
        {
            { CellFeature.PHASESHIFTSUM, new[] { "Phase shift sum", null } },
            { CellFeature.PHASESHIFTMAX, new[] { "Phase shift max", null } },
            { CellFeature.PHASESHIFTMIN, new[] { "Phase shift min", null } },
            { CellFeature.PHASESHIFTAVG, new[] { "Phase shift avg", null } },
            { CellFeature.PHASESHIFTSTD, new[] { "Phase shift std", null } },
            { CellFeature.OPTICALPATHLENGTHMAXUM, new[] { "Optical path length max", "µm" } },
            { CellFeature.OPTICALPATHLENGTHAVGUM, new[] { "Optical path length avg", "µm" } },
            { CellFeature.THICKNESSMAXUM, new[] { "Optical thickness max", "µm" } },
            { CellFeature.THICKNESSAVUM, new[] { "Optical thickness avg", "µm" } },
            { CellFeature.VOLUMEUM3, new[] { "Optical volume", "µm³" } },
            { CellFeature.PEAKX, new[] { "Peak X", "pixels" } },
            { CellFeature.PEAKY, new[] { "Peak Y", "pixels" } },
            { CellFeature.CENTROIDXPXL, new[] { "Centroid X", "pixels" } },
            { CellFeature.CENTROIDYPXL, new[] { "Centroid Y", "pixels" } },
            { CellFeature.CENTROIDXUM, new[] { "Centroid X", "µm" } },
            { CellFeature.CENTROIDYUM, new[] { "Centroid Y", "µm" } },
            { CellFeature.AREAPXL, new[] { "Area", "pixels" } },
            { CellFeature.AREAUM2, new[] { "Area", "µm²" } },
            { CellFeature.PERIMETERPXL, new[] { "Perimeter", "pixels" } },
            { CellFeature.PERIMETERUM, new[] { "Perimeter", "µm" } },
            { CellFeature.BOXEDCENTERX, new[] { "Box center X", "pixels" } },
            { CellFeature.BOXEDCENTERY, new[] { "Box center Y", "pixels" } },
            { CellFeature.BOXEDLENGTHPXL, new[] { "Length", "pixels" } },
            { CellFeature.BOXEDBREADTHPXL, new[] { "Breadth", "pixels" } },
            { CellFeature.BOXEDLENGTHUM, new[] { "Length", "µm" } },
            { CellFeature.BOXEDBREADTHUM, new[] { "Breadth", "µm" } },
            { CellFeature.ECCENTRICITY, new[] { "Eccentricity", null } },
            { CellFeature.IRREGULARITY, new[] { "Irregularity", null } },
            { CellFeature.HULLCONVEXITY, new[] { "Hull convexity", null } },
            { CellFeature.SHAPECONVEXITY, new[] { "Shape convexity", null } },
            { CellFeature.ROUGHNESSAV, new[] { "Roughness avg", null } },
            { CellFeature.ROUGHNESSRMS, new[] { "Roughness RMS", null } },
            { CellFeature.ROUGHNESSSKEW, new[] { "Roughness skewness", null } },
            { CellFeature.ROUGHNESSKURT, new[] { "Roughness kurtosis", null } },
            { CellFeature.TEXTURECONTRAST, new[] { "Texture contrast", null } },
            { CellFeature.TEXTUREHOMOGENEITY, new[] { "Texture homogeneity", null } },
            { CellFeature.TEXTUREENTROPY, new[] { "Texture entropy", null } },
            { CellFeature.TEXTUREENERGY, new[] { "Texture energy", null } },
            { CellFeature.TEXTUREMAXPROB, new[] { "Texture max probability", null } },
            { CellFeature.TEXTURECLUSTERTENDENCY, new[] { "Texture cluster tendency", null } },
            { CellFeature.TEXTURECLUSTERSHADE, new[] { "Texture cluster shade", null } },
            { CellFeature.TEXTURECORRELATIONINFO1, new[] { "Texture correlation info 1", null } },
            { CellFeature.TEXTURECORRELATIONINFO2, new[] { "Texture correlation info 2", null } },
            { CellFeature.TEXTURECORRELATION, new[] { "Texture correlation", null } },
            { CellFeature.TRACKMOTILITYUM, new[] { "Motility", "µm" } },
            { CellFeature.TRACKMOTILITYSPEEDUMPERH, new[] { "Motility speed", "µm/h" } },
            { CellFeature.TRACKMIGRATIONUM, new[] { "Migration", "µm" } },
            { CellFeature.TRACKDIRECTNESS, new[] { "Migration directness", null } },
            { CellFeature.FLSAINTENSITYAVG, new[] { "Fluorescence intensity avg", null } },
            { CellFeature.FLSAINTENSITYMIN, new[] { "Fluorescence intensity min", null } },
            { CellFeature.FLSAINTENSITYMAX, new[] { "Fluorescence intensity max", null } },
            { CellFeature.FLSAINTENSITYSUM, new[] { "Fluorescence intensity sum", null } },
            { CellFeature.FLSAINTENSITYSTD, new[] { "Fluorescence intensity std", null } },
            { CellFeature.FLSAINTENSITYAREA, new[] { "Fluorescence area", "pixels" } },
        };

        /// <summary>
        /// The display name, without unit. The DEBUG features are named as the enum.
        /// </summary>
        public static string Name(this CellFeature feature)
        {
            // Receives the name and unit pair when the feature is listed.
            string[] name;
            // TryGetValue keeps an unlisted feature from throwing KeyNotFoundException.
            return mNames.TryGetValue(feature, out name) ? name[0] : feature.ToString();
        }

        /// <summary>
        /// The display name followed by the unit in brackets, e.g. "Area (µm²)". Features without a
        /// unit get the name only.
        /// </summary>
        public static string NameAndUnit(this CellFeature feature)
        {
            string[] name;
            // Both a table entry and a non-null unit are needed. ECCENTRICITY has a null unit and
            // yields "Eccentricity", and an unlisted feature also falls through.
            if (mNames.TryGetValue(feature, out name) && name[1] != null)
                return name[0] + " (" + name[1] + ")";
            // Name covers both the unitless and the unlisted case.
            return Name(feature);
        }

        public static double FeatureValue(ModelCell cell, CellFeature feature)
        {
            // Reads the value through the Features indexer with no fallback of its own. The
            // statistics below read values the same way.
            return cell.Features[feature];
        }

        /// <summary>
        /// 0 for no cells.
        /// </summary>
        public static double FeatureMin(IEnumerable<ModelCell> cells, CellFeature feature)
        {
            // The Any() check covers the empty case, where Enumerable.Min would throw
            // InvalidOperationException. The sequence is enumerated twice, once by Any and once by
            // Min, so a lazy query runs twice.
            return cells.Any() ? cells.Min(c => c.Features[feature]) : 0;
        }

        /// <summary>
        /// 0 for no cells.
        /// </summary>
        public static double FeatureMax(IEnumerable<ModelCell> cells, CellFeature feature)
        {
            // Same guard as FeatureMin: cells with values 3, 7 and 5 give 7, and no cells give 0.
            return cells.Any() ? cells.Max(c => c.Features[feature]) : 0;
        }

        /// <summary>
        /// 0 for no cells.
        /// </summary>
        public static double FeatureAverage(this IEnumerable<ModelCell> cells, CellFeature feature)
        {
            // The cast to double selects Average's double overload whatever type the stored values
            // have, so values 2, 3 and 7 average to 4. Unlike FeatureMin and FeatureMax this is an
            // extension method, callable as cells.FeatureAverage(feature).
            return cells.Any() ? cells.Average(c => (double)c.Features[feature]) : 0;
        }
    }
}

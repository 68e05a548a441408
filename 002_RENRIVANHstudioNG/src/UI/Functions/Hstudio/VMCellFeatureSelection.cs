/*
 * Wraps each offered cell feature in a check-box view model and reads the checked ones back in the
 * order offered.
 */
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// The cell features a view offers, each with its own check box.
    /// </summary>
    public class VMCellFeatureSelection : VMBase
    {
        public List<VMCellFeature> Features { get; }

        public VMCellFeatureSelection(IEnumerable<CellFeature> features, IEnumerable<CellFeature> selected = null)
        {
            // With no selected list every box starts unchecked; a selected feature that is not
            // offered is dropped.
            Features = features.Select(f => new VMCellFeature(f, selected != null && selected.Contains(f))).ToList();
        }

        public IEnumerable<CellFeature> SelectedFeatures()
        {
            // The query is deferred, so it reflects the boxes as they are when it is enumerated.
            return Features.Where(f => f.IsSelected).Select(f => f.Feature);
        }
    }
}

/*
 * Parent optics page that creates the alignment and surfaces pages over the same instrument
 * manager, registers both as child views, and forwards Dispose to them.
 */
using RENRIVAN.Capture.Instrument;
using RENRIVAN.UIBase;

namespace RENRIVAN.M4HardwareTool.UI.Optics
{
    public class VMOpticsPage : VMInstrumentViewPage
    {


        public VMOpticalAlignmentPage OpticalAlignmentPage { get; private set; }

        public VMOpticalSurfacesPage OpticalSurfacesPage { get; private set; }

        public VMOpticsPage(IUIServices uiServices, VMInstrumentManager instrumentManager)
            : base(uiServices, instrumentManager)
        {
            OpticalAlignmentPage = new VMOpticalAlignmentPage(uiServices,instrumentManager);
            OpticalSurfacesPage = new VMOpticalSurfacesPage(uiServices, instrumentManager);
            AddChildView(OpticalAlignmentPage);
            AddChildView(OpticalSurfacesPage);
            // Activates this page and then the alignment page.
            ActivateView();
            OpticalAlignmentPage.ActivateView();
        }

        public void Dispose()
        {
            OpticalAlignmentPage.Dispose();
            OpticalSurfacesPage.Dispose();
        }
    }
}

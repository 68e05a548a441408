/*
 * Builds the general page view model by enabling the page and creating a humidity handler and a
 * components handler that share the page's instrument manager. Dispose is passed on only to the
 * components handler.
 */
using RENRIVAN.M4HardwareTool.UI;
using RENRIVAN.UIBase;

namespace RENRIVAN.M4HardwareTool.UI
{
    public class VMGeneralPage : VMInstrumentViewPage
    {
        public VMComponentsHandler ComponentsHandler { get; }
        public VMHumiditySensorHandler HumidityHandler { get; }

        public VMGeneralPage(IUIServices uiServices, VMInstrumentManager instrumentManager)
            : base(uiServices, instrumentManager)
        {

            Page.IsEnabled = true;

            HumidityHandler = new VMHumiditySensorHandler(instrumentManager);
            ComponentsHandler = new VMComponentsHandler(instrumentManager);
        }

        public void Dispose()
        {
            ComponentsHandler.Dispose();
        }
    }
}

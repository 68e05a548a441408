/*
 * Builds the camera page view model on the shared instrument manager. It enables the page during
 * construction and attaches a camera storage handler created from the same manager.
 */
using RENRIVAN.UIBase;

namespace RENRIVAN.M4HardwareTool.UI
{
    public class VMCameraPage : VMInstrumentViewPage
    {
        public VMCameraStorageHandler StorageHandler { get; }

        public VMCameraPage(IUIServices uiServices, VMInstrumentManager instrumentManager)
            : base(uiServices, instrumentManager)
        {
            Page.IsEnabled = true;

            StorageHandler = new VMCameraStorageHandler(instrumentManager);
        }
        public void Dispose() { }
    }
}
